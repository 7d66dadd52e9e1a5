using Autodesk.AutoCAD.Internal;

namespace Brimeto.RefMan.Model
{
    using Autodesk.AutoCAD.DatabaseServices;

    /// <summary>
    /// Reads and sets whether each property of the referenced layer Id is overridden.
    /// </summary>
    class XrefOverride
    {
        internal ObjectId Id { get; set; }

        /// <summary>
        /// The XrefProp value is passed as its integer code.
        /// </summary>
        bool O(XrefProp prop) => LayerUtilities.IsXrefLayerPropertyOverridden(Id, (int)prop);
        void S(XrefProp prop, bool v)
        {
            // True adds the override and false removes it, so assigning the current value has no
            // visible effect.
            if (v) LayerUtilities.addXRefLayerOverride(Id, (int)prop);
            else LayerUtilities.removeXRefLayerOverride(Id, (int)prop);
        }

        internal bool IsOnOverridden { get => O(XrefProp.On); set => S(XrefProp.On, value); }
        internal bool IsFrozenOverridden { get => O(XrefProp.Freeze); set => S(XrefProp.Freeze, value); }
        internal bool IsLockedOverridden { get => O(XrefProp.Lock); set => S(XrefProp.Lock, value); }
        internal bool IsPlottableOverridden { get => O(XrefProp.Plot); set => S(XrefProp.Plot, value); }
        internal bool IsColorOverridden { get => O(XrefProp.Color); set => S(XrefProp.Color, value); }
        internal bool IsLinetypeOverridden { get => O(XrefProp.Linetype); set => S(XrefProp.Linetype, value); }
        internal bool IsLineWeightOverridden { get => O(XrefProp.Lineweight); set => S(XrefProp.Lineweight, value); }
        internal bool IsTransparencyOverridden { get => O(XrefProp.Transparency); set => S(XrefProp.Transparency, value); }
        internal bool IsPlotStyleOverridden { get => O(XrefProp.PlotStyle); set => S(XrefProp.PlotStyle, value); }
        internal bool IsFrozenNewVPOverridden { get => O(XrefProp.NewVPFreeze); set => S(XrefProp.NewVPFreeze, value); }
        internal bool IsDescriptionOverridden { get => O(XrefProp.Description); set => S(XrefProp.Description, value); }
    }
}
