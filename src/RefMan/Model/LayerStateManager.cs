/*
 * Captures the layer overrides that the host drawing holds for the layers of one external
 * reference, both model-wide and per viewport, and writes them back after the reference is renamed
 * or bound. The constructor takes a snapshot through LayerOverrides and SpecificLayerOverrides of
 * each overridden layer named XREF|LAYER. RenameXref or BindXref then maps each saved layer name
 * to its new name and stops applying entries whose target layer cannot be found. The remaining
 * values are written inside nested transactions. The snapshot is taken once, filtered by the old
 * prefix, and changed in place by each remap, so the manager has to be built while the layers
 * still carry the old prefix.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimeto.RefMan.Model
{
    public class LayerStateManager
    {
        public Database acDb { get; private set; }
        public string XrefName { get; private set; }

        /// <summary>
        /// Snapshot taken in the constructor: the model-wide entry first, then one entry per live
        /// viewport. It is null when the database was null, in which case RenameXref and BindXref
        /// return before touching it.
        /// </summary>
        private IList<LayerOverrides> SavedOverrides { get; set; }

        public LayerStateManager(Database acDb, string XrefName)
        {
            this.acDb = acDb;
            // Stored upper-cased, while the snapshot gets the string as passed.
            // LayerIsValidAndInXref upper-cases both sides itself, so case does not affect which
            // layers are captured.
            this.XrefName = XrefName.ToUpperInvariant();
            this.SavedOverrides = GetLayerOverrides(acDb, XrefName);

        }

        /// <summary>
        /// True only for an open, non-erased layer whose name splits on '|' into exactly two
        /// non-empty parts and whose first part equals XrefName ignoring case. Example:
        /// "arch|WALLS" matches "ARCH", and because of RemoveEmptyEntries so does "ARCH||WALLS".
        /// "ARCH|SUB|WALLS" (three parts) and plain "WALLS" (one part) do not match.
        /// </summary>
        internal static bool LayerIsValidAndInXref(LayerTableRecord acLay, string XrefName)
        {

            if (acLay != null && !acLay.IsDisposed && !acLay.IsErased)
            {
                var strParts = acLay.Name.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                if (strParts.Count() == 2)
                {
                    var nameXref = strParts[0];

                    if (string.Equals(nameXref.ToUpperInvariant(), XrefName.ToUpperInvariant()))
                        return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Returns null for a null database. Reads the model-wide overrides and each viewport's
        /// overrides in one transaction. Nothing is modified, so the commit only ends it.
        /// </summary>
        private static IList<LayerOverrides> GetLayerOverrides(Database acDb, string XrefName)
        {
            if (acDb == null)
                return null;

            List<LayerOverrides> overrides = new List<LayerOverrides>();

            using (Transaction acTrans = acDb.TransactionManager.StartTransaction())
            {

                overrides.Add(LayerOverrides.GetModelOverrides(acDb, acTrans, XrefName));
                // Viewports that are null after the cast, disposed or erased are skipped, so the
                // list can hold fewer entries than the ids returned.
                foreach (ObjectId vpId in acDb.GetViewports(true))
                {
                    var vp = acTrans.GetObject(vpId, OpenMode.ForRead) as Viewport;
                    if (vp != null && !vp.IsDisposed && !vp.IsErased)
                    {
                        overrides.Add(LayerOverrides.GetVPOverrides(acTrans, vp, XrefName));
                    }
                }

                acTrans.Commit();

            }

            return overrides;
        }




        /// <summary>
        /// Swaps the prefix of a two-part layer name: "OLD|WALLS" with "NEW" gives "NEW|WALLS". Any
        /// other part count yields null, which RenameOverrides treats as "do not apply".
        /// </summary>
        internal static string GetRenamedXrefLayerName(string FullLayerName, string NewXrefName)
        {
            var strParts = FullLayerName.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            if (strParts.Count() != 2)
                return null;

            var LayerName = strParts[1];



            return string.Format("{0}|{1}", NewXrefName, LayerName);
        }

        /// <summary>
        /// Remaps every saved layer name to the new prefix, then writes the snapshot back.
        /// SetLayerOverrides opens its own transaction nested in this one, so its writes are kept
        /// only once this outer transaction also commits. A second call starts from the names left
        /// by the previous one, because the snapshot is mutated.
        /// </summary>
        public void RenameXref(string NewXrefName)
        {
            if (acDb == null)
                return ;

            using (var acTrans = acDb.TransactionManager.StartTransaction())
            {
                using (var acLayTbl = (LayerTable)acTrans.GetObject(acDb.LayerTableId, OpenMode.ForRead))
                {
                    foreach (var ovrd in SavedOverrides)
                        ovrd.RenameOverrides(acLayTbl, (ln) => GetRenamedXrefLayerName(ln, NewXrefName));
                    SetLayerOverrides(acDb, SavedOverrides);
                    acTrans.Commit();
                }
            }
        }


        /// <summary>
        /// Maps "XREF|LAYER" to its name after binding. With BindInsertMode true the result is just
        /// "LAYER"; otherwise it is "XREF$0$LAYER", so "ARCH|WALLS" gives "ARCH$0$WALLS". Returns
        /// null when the name does not have two parts or the bound layer is not in the layer table,
        /// so an override carries over only if that layer already exists.
        /// </summary>
        private string GetBindedXrefLayerName(string layName, bool BindInsertMode)
        {
            if (acDb == null)
                return null;

            using (var acTrans = acDb.TransactionManager.StartTransaction())
            {
                using (var acLayTbl = (LayerTable)acTrans.GetObject(acDb.LayerTableId, OpenMode.ForRead))
                {

                    var strParts = layName.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    if (strParts.Count() != 2)
                        return null;

                    var xrefName = strParts[0];
                    var LayerName = strParts[1];



                    var boundLayName = string.Format(BindInsertMode ? "{1}" : "{0}$0${1}", xrefName, LayerName);

                    if (acLayTbl.Has(boundLayName))
                        return boundLayName;
                    return null;
                }
            }


        }


        /// <summary>
        /// Same flow as RenameXref but with the bind-name mapping. Entries whose bound layer cannot
        /// be found get ApplyOverrides cleared and are skipped when writing.
        /// </summary>
        public void BindXref(bool BindInsertMode)
        {
            if (acDb == null)
                return;

            using (var acTrans = acDb.TransactionManager.StartTransaction())
            {
                using (var acLayTbl = (LayerTable)acTrans.GetObject(acDb.LayerTableId, OpenMode.ForRead))
                {
                    foreach (var ovrd in SavedOverrides)
                        ovrd.RenameOverrides(acLayTbl, (ln) => GetBindedXrefLayerName(ln, BindInsertMode));
                    SetLayerOverrides(acDb, SavedOverrides);
                    acTrans.Commit();
                }
            }
        }

        /// <summary>
        /// Applies the entries in list order, model entry first. Entries whose viewport is gone or
        /// whose layers are missing are skipped inside SetOverrides.
        /// </summary>
        static void SetLayerOverrides(Database acDb, IList<LayerOverrides> overrides)
        {
            if (acDb == null)
                return ;

            using (var acTrans = acDb.TransactionManager.StartTransaction())
            {
                LayerTable lt = (LayerTable)acTrans.GetObject(acDb.LayerTableId, OpenMode.ForRead);

                foreach (var ovrd in overrides)
                {
                    ovrd.SetOverrides(acTrans, lt);
                }


                acTrans.Commit();

            }

        }



    }

    /// <summary>
    /// One scope of overrides: model-wide when ViewPortId is null, otherwise a single viewport. It
    /// holds only layers that had at least one override flag set when captured.
    /// </summary>
    internal class LayerOverrides
    {
        internal List<SpecificLayerOverrides> Overrides { get; private set; } = new List<SpecificLayerOverrides>();
        private LayerOverrides() { }

        internal ObjectId ViewPortId { get; set; }


        public bool IsModelOverride { get { return ViewPortId.IsNull; } }


        /// <summary>
        /// Walks every layer record, keeps those belonging to XrefName, and stores a
        /// SpecificLayerOverrides for each one that reports HasOverrides. A null vp reads
        /// model-wide values; otherwise values are read for that viewport. ViewPortId stays null
        /// only in the model case, which is what IsModelOverride tests.
        /// </summary>
        private static LayerOverrides GetOverrides(Database acDb, Transaction acTrans, Viewport vp, string XrefName)
        {
            LayerOverrides ret = new LayerOverrides();

            if (vp != null)
                ret.ViewPortId = vp.ObjectId;


            using (var acLyrTbl =
                      (LayerTable)acTrans.GetObject(acDb.LayerTableId,
                                                    OpenMode.ForRead))
            {
                foreach (ObjectId acObjId in acLyrTbl)
                {
                    var acLay = (LayerTableRecord)acTrans.GetObject(acObjId,
                                              OpenMode.ForRead);

                    if (LayerStateManager.LayerIsValidAndInXref(acLay, XrefName))
                    {
                        SpecificLayerOverrides ovrd;
                        if (vp == null)
                            ovrd = SpecificLayerOverrides.GetLayerModelOverrides(acLay);
                        else
                            ovrd = SpecificLayerOverrides.GetLayerVPOverrides(vp, acLay);
                        if (ovrd!=null && ovrd.HasOverrides)
                        {
                            ret.Overrides.Add(ovrd);
                        }
                    }

                }

            }
            return ret;

        }


        internal static LayerOverrides  GetVPOverrides(Transaction acTrans, Viewport vp,string XrefName) 
        {
            return GetOverrides(vp.Database, acTrans, vp, XrefName);
        }

        internal static LayerOverrides GetModelOverrides(Database acDb,Transaction acTrans, string XrefName)
        {
            return GetOverrides(acDb,acTrans, null, XrefName);
        }

        /// <summary>
        /// Rewrites LayerName in place for each entry using renameFunction. A null or blank result
        /// clears ApplyOverrides. A new name found in the layer table replaces the old one. If the
        /// new name is absent, the old name is kept when that layer still exists; otherwise
        /// ApplyOverrides is cleared. Nothing here sets ApplyOverrides back to true.
        /// </summary>
        internal void RenameOverrides(LayerTable acLayTbl, Func<string, string> renameFunction)
        {
            foreach (var ovr in Overrides)
            {
                var newName = renameFunction.Invoke(ovr.LayerName);
                if (string.IsNullOrWhiteSpace(newName))
                {
                    ovr.ApplyOverrides = false;
                }
                else if (acLayTbl.Has(newName))
                    ovr.LayerName = newName;
                else
                {
                    if (!acLayTbl.Has(ovr.LayerName))
                    {
                        ovr.ApplyOverrides = false;
                    }
                }

            }
        }       


        internal void SetOverrides(Transaction acTrans, LayerTable lt)
        {
            if (IsModelOverride)
                SetModelOverrides(acTrans, lt);
            else
                SetVPOverrides(acTrans, lt);
        }

        /// <summary>
        /// Returns without change when the viewport id is null, invalid or erased. The viewport is
        /// upgraded for write before the per-layer values and the freeze list are applied.
        /// </summary>
        private void SetVPOverrides(Transaction acTrans, LayerTable lt)
        {
            if (ViewPortId.IsNull || !ViewPortId.IsValid || ViewPortId.IsErased)
                return;

            using (var vp = (Viewport)acTrans.GetObject(ViewPortId, OpenMode.ForRead))
            {
                if (vp != null && !vp.IsDisposed && !vp.IsErased)
                {
                    vp.UpgradeOpen();

                    // Freezing is not part of HasVisualOverrides; it is handled below in a single
                    // call for all frozen layers.
                    foreach (var ovr in Overrides.Where(lo => lo.ApplyOverrides && lo.HasVisualOverrides))
                    {
                        if (lt.Has(ovr.LayerName))
                            ovr.SetVPVisualOverrides(acTrans, lt[ovr.LayerName]);
                    }

                    // Collects the ids of layers to freeze that still exist.
                    // FreezeLayersInViewport is called only when at least one is found.
                    var idsLayer = Overrides.Where(lo => lo.ApplyOverrides && lo.IsFrozen && lt.Has(lo.LayerName)).Select(lo => lt[lo.LayerName]).ToList();
                    if (idsLayer.Count > 0)
                        vp.FreezeLayersInViewport(idsLayer.GetEnumerator());
                }

            }
        }

        /// <summary>
        /// Model scope filters on HasOverrides, so an entry whose only override is freezing is
        /// still written here.
        /// </summary>
        private void SetModelOverrides(Transaction acTrans, LayerTable lt)
        {
            foreach (var ovr in Overrides.Where(lo => lo.ApplyOverrides && lo.HasOverrides))
            {
                if (lt.Has(ovr.LayerName))
                    ovr.SetModelVisualOverrides(acTrans, lt[ovr.LayerName]);
            }
        }

    }

    /// <summary>
    /// Values plus a per-property override flag for one layer in one scope; a property is written
    /// back only when its flag is set.
    /// </summary>
    internal class SpecificLayerOverrides
    {
        #region private constructor
        private SpecificLayerOverrides()
        {

        }
        #endregion


        /// <summary>
        /// Cleared by RenameOverrides when the target layer cannot be found; SetVPOverrides and
        /// SetModelOverrides skip entries where it is false.
        /// </summary>
        public bool ApplyOverrides { get; set; } = true;


        /// <summary>
        /// Copies the layer's per-viewport values and their flags. IsFrozen and IsFrozenOverridden
        /// both take the viewport freeze state, so a layer frozen in vp counts as overridden even
        /// with no other flag set.
        /// </summary>
        internal static SpecificLayerOverrides GetLayerVPOverrides(Viewport vp, LayerTableRecord ltr)
        {
            var ovrd = ltr.GetViewportOverrides(vp.ObjectId);



            return new SpecificLayerOverrides
            {
                LayerName = ltr.Name,
                ViewPortId = vp.ObjectId,

                Color = ovrd.Color,
                IsColorOverridden = ovrd.IsColorOverridden,

                Transparency = ovrd.Transparency,
                IsTransparencyOverridden = ovrd.IsTransparencyOverridden,

                PlotStyleNameId = ovrd.PlotStyleNameId,
                IsPlotStyleOverridden = ovrd.IsPlotStyleOverridden,

                LineWeight = ovrd.LineWeight,
                IsLineWeightOverridden = ovrd.IsLineWeightOverridden,

                LinetypeObjectId = ovrd.LinetypeObjectId,
                IsLinetypeOverridden = ovrd.IsLinetypeOverridden,

                IsFrozen = vp.IsLayerFrozenInViewport(ltr.ObjectId),
                IsFrozenOverridden = vp.IsLayerFrozenInViewport(ltr.ObjectId),
            };
        }

        /// <summary>
        /// Opens the layer for write and copies each value whose flag is set onto the override
        /// object for ViewPortId. Unflagged properties are left untouched.
        /// </summary>
        internal void SetVPVisualOverrides(Transaction acTrans, ObjectId layerId)
        {
            var ltr = (LayerTableRecord)acTrans.GetObject(layerId, OpenMode.ForWrite);

            var curOverrides = ltr.GetViewportOverrides(ViewPortId);

            if (IsColorOverridden)
                curOverrides.Color = Color;
            if (IsTransparencyOverridden)
                curOverrides.Transparency = Transparency;
            if (IsPlotStyleOverridden)
                curOverrides.PlotStyleNameId = PlotStyleNameId;
            if (IsLinetypeOverridden)
                curOverrides.LinetypeObjectId = LinetypeObjectId;
            if (IsLineWeightOverridden)
                curOverrides.LineWeight = LineWeight;
        }


        /// <summary>
        /// Reads the layer's own values and takes each flag from an XrefOverride built on the layer
        /// id. ViewPortId stays null, so IsModelOverride is true. IsOn is stored as the negation of
        /// IsOff, and IsFrozenNewVP holds ViewportVisibilityDefault.
        /// </summary>
        internal static SpecificLayerOverrides GetLayerModelOverrides(LayerTableRecord ltr)
        {

            var xrefOverride = new XrefOverride { Id = ltr.Id };

            return new SpecificLayerOverrides
            {
                LayerName = ltr.Name,

                Color = ltr.Color,
                IsColorOverridden = xrefOverride.IsColorOverridden,

                Transparency = ltr.Transparency,
                IsTransparencyOverridden = xrefOverride.IsTransparencyOverridden,

                PlotStyleNameId = ltr.PlotStyleNameId,
                IsPlotStyleOverridden = xrefOverride.IsPlotStyleOverridden,

                LineWeight = ltr.LineWeight,
                IsLineWeightOverridden = xrefOverride.IsLineWeightOverridden,

                LinetypeObjectId = ltr.LinetypeObjectId,
                IsLinetypeOverridden = xrefOverride.IsLinetypeOverridden,

                IsFrozen = ltr.IsFrozen,
                IsFrozenOverridden = xrefOverride.IsFrozenOverridden,

                IsOn = !ltr.IsOff,
                IsOnOverridden = xrefOverride.IsOnOverridden,

                IsLocked = ltr.IsLocked,
                IsLockedOverridden = xrefOverride.IsLockedOverridden,

                IsPlottable = ltr.IsPlottable,
                IsPlottableOverridden = xrefOverride.IsPlottableOverridden,

                IsFrozenNewVP = ltr.ViewportVisibilityDefault,
                IsFrozenNewVPOverridden = xrefOverride.IsFrozenNewVPOverridden,

                Description = ltr.Description,

                IsDescriptionOverridden = xrefOverride.IsDescriptionOverridden,

            };
        }

        /// <summary>
        /// For each set flag, writes the saved value to the layer record and sets the matching flag
        /// on an XrefOverride for the same layer id. Unflagged properties keep the layer's current
        /// value.
        /// </summary>
        internal void SetModelVisualOverrides(Transaction acTrans, ObjectId layerId)
        {
            var ltr = (LayerTableRecord)acTrans.GetObject(layerId, OpenMode.ForWrite);

            var xrefOverride = new XrefOverride { Id = ltr.Id };


            if (IsColorOverridden) { ltr.Color = Color; xrefOverride.IsColorOverridden = IsColorOverridden; }
            if (IsTransparencyOverridden) { ltr.Transparency = Transparency; xrefOverride.IsTransparencyOverridden = IsTransparencyOverridden; }
            if (IsPlotStyleOverridden) { ltr.PlotStyleNameId = PlotStyleNameId; xrefOverride.IsPlotStyleOverridden = IsPlotStyleOverridden; }
            if (IsLinetypeOverridden) { ltr.LinetypeObjectId = LinetypeObjectId; xrefOverride.IsLinetypeOverridden = IsLinetypeOverridden; }
            if (IsLineWeightOverridden) { ltr.LineWeight = LineWeight; xrefOverride.IsLineWeightOverridden = IsLineWeightOverridden; }
            // IsOn holds the inverse of IsOff, so it is negated back here.
            if (IsOnOverridden) { ltr.IsOff = !IsOn; xrefOverride.IsOnOverridden = IsOnOverridden; }
            if (IsFrozenOverridden) { ltr.IsFrozen = IsFrozen; xrefOverride.IsFrozenOverridden = IsFrozenOverridden; }
            if (IsLockedOverridden) { ltr.IsLocked = IsLocked; xrefOverride.IsLockedOverridden = IsLockedOverridden; }
            if (IsPlottableOverridden) { ltr.IsPlottable = IsPlottable; xrefOverride.IsPlottableOverridden = IsPlottableOverridden; }
            if (IsFrozenNewVPOverridden) { ltr.ViewportVisibilityDefault = IsFrozenNewVP; xrefOverride.IsFrozenNewVPOverridden = IsFrozenNewVPOverridden; }
            if (IsDescriptionOverridden) { ltr.Description = Description; xrefOverride.IsDescriptionOverridden = IsDescriptionOverridden; }
        }



        #region Generic overrides
        public string LayerName { get; set; }

        public ObjectId ViewPortId { get; set; }
        public bool IsModelOverride { get { return ViewPortId.IsNull; } }

        #endregion




        #region Visual overrides
        public bool IsColorOverridden { get; set; }
        public Autodesk.AutoCAD.Colors.Color Color { get; set; }


        public bool IsTransparencyOverridden { get; set; }
        public Autodesk.AutoCAD.Colors.Transparency Transparency { get; set; }


        public bool IsPlotStyleOverridden { get; set; }
        public ObjectId PlotStyleNameId { get; set; }


        public bool IsLinetypeOverridden { get; set; }
        public ObjectId LinetypeObjectId { get; set; }


        public bool IsLineWeightOverridden { get; set; }
        public LineWeight LineWeight { get; set; }
        #endregion



        #region Physical and VisibleOverrides
        public bool IsFrozen { get; set; }
        public bool IsFrozenOverridden { get; set; }


        public bool IsOn { get; set; }
        public bool IsOnOverridden { get; set; }

        public bool IsLocked { get; set; }
        public bool IsLockedOverridden { get; set; }

        public bool IsPlottable { get; set; }
        public bool IsPlottableOverridden { get; set; }

        public bool IsFrozenNewVP { get; set; }
        public bool IsFrozenNewVPOverridden { get; set; }
        #endregion



        #region nonvisible properties
        public string Description { get; set; }
        public bool IsDescriptionOverridden { get; set; }


        #endregion



        #region Derived flags

        /// <summary>
        /// Every flag except IsFrozenOverridden, because the viewport path handles freezing
        /// separately through FreezeLayersInViewport.
        /// </summary>
        public bool HasVisualOverrides { get => IsColorOverridden | IsTransparencyOverridden | IsPlotStyleOverridden | IsLinetypeOverridden | IsLineWeightOverridden | IsOnOverridden | IsLockedOverridden | IsPlottableOverridden | IsFrozenNewVPOverridden | IsDescriptionOverridden; }
        /// <summary>
        /// True when any flag is set, freezing included; this decides which layers are captured and
        /// which model entries are written.
        /// </summary>
        public bool HasOverrides { get => (HasVisualOverrides | IsFrozenOverridden); }

        #endregion
    }





}
