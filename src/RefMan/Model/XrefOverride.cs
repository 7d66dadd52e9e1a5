/*
 * Reads and toggles the per-property overrides on the xref layer named by Id, through AutoCAD's
 * LayerUtilities. Each of the eleven bool properties maps one XrefProp value to a query on get and
 * to an add or remove on set. Nothing is cached, so every read asks AutoCAD again.
 */
using Autodesk.AutoCAD.Internal;

namespace Brimeto.RefMan.Model
{
    using Autodesk.AutoCAD.DatabaseServices;

    class XrefOverride
    {
        /// <summary>
        /// Set this before using any property, since every call passes it straight to
        /// LayerUtilities.
        /// </summary>
        internal ObjectId Id { get; set; }

        /// <summary>
        /// The enum is cast to int because LayerUtilities takes the property code as an int.
        /// </summary>
        bool IsOverridden(XrefProp prop) => LayerUtilities.IsXrefLayerPropertyOverridden(Id, (int)prop);
        /// <summary>
        /// True adds the override and false removes it. Every property setter goes through here.
        /// </summary>
        void SetOverridden(XrefProp prop, bool overridden)
        {
            if (overridden) LayerUtilities.addXRefLayerOverride(Id, (int)prop);
            else LayerUtilities.removeXRefLayerOverride(Id, (int)prop);
        }

        internal bool IsOnOverridden { get => IsOverridden(XrefProp.On); set => SetOverridden(XrefProp.On, value); }
        internal bool IsFrozenOverridden { get => IsOverridden(XrefProp.Freeze); set => SetOverridden(XrefProp.Freeze, value); }
        internal bool IsLockedOverridden { get => IsOverridden(XrefProp.Lock); set => SetOverridden(XrefProp.Lock, value); }
        internal bool IsPlottableOverridden { get => IsOverridden(XrefProp.Plot); set => SetOverridden(XrefProp.Plot, value); }
        internal bool IsColorOverridden { get => IsOverridden(XrefProp.Color); set => SetOverridden(XrefProp.Color, value); }
        internal bool IsLinetypeOverridden { get => IsOverridden(XrefProp.Linetype); set => SetOverridden(XrefProp.Linetype, value); }
        internal bool IsLineWeightOverridden { get => IsOverridden(XrefProp.Lineweight); set => SetOverridden(XrefProp.Lineweight, value); }
        internal bool IsTransparencyOverridden { get => IsOverridden(XrefProp.Transparency); set => SetOverridden(XrefProp.Transparency, value); }
        internal bool IsPlotStyleOverridden { get => IsOverridden(XrefProp.PlotStyle); set => SetOverridden(XrefProp.PlotStyle, value); }
        internal bool IsFrozenNewVPOverridden { get => IsOverridden(XrefProp.NewVPFreeze); set => SetOverridden(XrefProp.NewVPFreeze, value); }
        internal bool IsDescriptionOverridden { get => IsOverridden(XrefProp.Description); set => SetOverridden(XrefProp.Description, value); }
    }
}
