/*
 * Binds chosen external references into a drawing database, then copies the raster images and
 * shape files the drawing uses into the folder of the bind target. _ProcessDb binds xrefs first.
 * That step returns a map from each image-dictionary key that appeared during a bind to the file
 * name of the xref bound at that moment. The raster step uses this map to find images whose
 * relative paths pointed into the nested xref's folder. The DuplicatedLayers field is rebuilt on
 * every bind pass and read by callers afterwards. Each helper opens its own transactions on the
 * same database, one after another or nested.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimeto.RefMan.Model.Processes
{
    class BindDwgProcess : DwgFileProcess
    {
        /// <summary>
        /// The logger is created on first access through the Logger property, not when the class
        /// loads.
        /// </summary>
        private static Lazy<NLog.Logger> _logger = new Lazy<NLog.Logger>(Brimeto.AuthAPI.CMLLoggerManager.ClassLogger);
        public static NLog.Logger Logger
        {
            get { return _logger.Value; }
        }

        /// <summary>
        /// The order matters: xrefs are bound before rasters so that images brought in by a bound
        /// xref are already in the image dictionary when they are relocated. The result is 0
        /// whatever happens in the steps.
        /// </summary>
        protected override int _ProcessDb(Database acDb, CadFileEntry CadFileEntry, CadFileProcessCfg Cfg)
        {
            // This is null when acDb is null; BindXrefs_Raster checks acDb first and returns
            // before reading the map.
            var nestedRasters = BindXrefs_Xref(acDb, CadFileEntry, Cfg);
            BindXrefs_Raster(acDb, CadFileEntry, Cfg, nestedRasters);

            CopyShapeFiles(acDb, CadFileEntry, Cfg);

            return 0;
        }

        /// <summary>
        /// Each text style that is a shape file is looked up through the host's file search and
        /// copied into the directory of the bind path, overwriting any file already there. The
        /// transaction only reads.
        /// </summary>
        private void CopyShapeFiles(Database acDb, CadFileEntry CadFileEntry, CadFileProcessCfg Cfg)
        {
            var bindPath = Cfg.GetBindPath(CadFileEntry);

            using (Transaction tr = acDb.TransactionManager.StartTransaction())
            {
                using (TextStyleTable tstAcDb = (TextStyleTable)tr.GetObject(acDb.TextStyleTableId, OpenMode.ForRead))
                {
                    foreach (ObjectId objIdTextStyle in tstAcDb)
                    {
                        using (TextStyleTableRecord tstr = (TextStyleTableRecord)tr.GetObject(objIdTextStyle, OpenMode.ForRead))
                        {
                            if (tstr.IsShapeFile)
                            {
                                string fn = null;
                                // A Runtime exception from the lookup counts as not found, so that
                                // style is skipped.
                                try { fn = HostApplicationServices.Current.FindFile(tstr.FileName, acDb, FindFileHint.Default); }
                                catch (Autodesk.AutoCAD.Runtime.Exception) { fn = null; }
                                if (fn != null && System.IO.File.Exists(fn))
                                {
                                    // Only the file name is kept: a found C:\fonts\symbols.shx
                                    // with bind path D:\out\plan.dwg goes to D:\out\symbols.shx.
                                    var shapeFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(bindPath), System.IO.Path.GetFileName(fn));
                                    if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(bindPath)))
                                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(bindPath));
                                    System.IO.File.Copy(fn, shapeFilePath, true);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each image definition is copied and repointed if its file name is marked Bind in the
        /// xref data, or if its key appears in NestedRasters. The source path is chosen by a chain
        /// of fallbacks, and each later candidate is tried only while the current one doesn't exist
        /// on disk.
        /// </summary>
        private void BindXrefs_Raster(Database acDb, CadFileEntry CadFileEntry, CadFileProcessCfg Cfg, Dictionary<string, string> NestedRasters)
        {
            if (acDb == null)
                return;

            var xrefDataMng = Cfg.XrefDataManager;
            var bindPath = Cfg.GetBindPath(CadFileEntry);

            using (Transaction tr = acDb.TransactionManager.StartTransaction())
            {
                var dictId = RasterImageDef.GetImageDictionary(acDb);
                // A drawing with no images may have no usable dictionary id, and then there is
                // nothing to do.
                if (dictId.IsErased || dictId.IsNull || !dictId.IsValid)
                    return;

                var dict = tr.GetObject(dictId, OpenMode.ForRead) as DBDictionary;
                if (dict == null || dict.IsErased)
                    return;

                foreach (var dictEntry in dict) {

                    var rasterImgDef = tr.GetObject(dictEntry.Value, OpenMode.ForRead) as RasterImageDef;
                    if (rasterImgDef == null || rasterImgDef.IsErased) {
                        // Sanity check.
                        continue;
                    }

                    // Only this object's FileName, PathName and DwgDirectory are read, as the
                    // lookup key and the stored path.
                    var xrefEntryKey = new XrefEntry(
                        CadFileEntry.DirectoryName,
                        rasterImgDef.SourceFileName,
                        dictEntry.Key, dictEntry.Key);

                    var xrefEntry = xrefDataMng.GetXrefEntryFromFileName(xrefEntryKey.FileName);
                    // && binds tighter than ||, so this reads (entry exists and is marked Bind) or
                    // (key came in with a bound xref).
                    if (xrefEntry != null && xrefEntry.Bind || NestedRasters.ContainsKey(dictEntry.Key)) {

                        var sourceRasterFullPath = xrefEntryKey.PathName;
                        // A relative stored path is first resolved against the directory of the
                        // host drawing.
                        if (!System.IO.Path.IsPathRooted(sourceRasterFullPath))
                        {
                            sourceRasterFullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(xrefEntryKey.DwgDirectory, sourceRasterFullPath));

                            // For example, an image stored as images\a.png inside a bound xref in
                            // D:\xr is not under the host folder, so it is retried under
                            // D:\xr\images\a.png.
                            if (!System.IO.File.Exists(sourceRasterFullPath) && NestedRasters.ContainsKey(dictEntry.Key))
                            {
                                var nestedXrefEntry = xrefDataMng.GetXrefEntryFromFileName(NestedRasters[dictEntry.Key]);
                                sourceRasterFullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(nestedXrefEntry.DirectoryName, xrefEntryKey.PathName));
                            }
                        }

                        // Next fallback: the bare file name in the host drawing's directory.
                        if (!System.IO.File.Exists(sourceRasterFullPath))
                        {
                            sourceRasterFullPath = System.IO.Path.Combine(CadFileEntry.DirectoryName, xrefEntryKey.FileName);
                        }

                        // Next fallback: the bare file name in the directory of the xref that
                        // brought the image in.
                        if (!System.IO.File.Exists(sourceRasterFullPath) && NestedRasters.ContainsKey(dictEntry.Key)) {
                            var nestedXrefEntry = xrefDataMng.GetXrefEntryFromFileName(NestedRasters[dictEntry.Key]);
                            sourceRasterFullPath = System.IO.Path.Combine(nestedXrefEntry.DirectoryName, xrefEntryKey.FileName);
                        }

                        // Last fallback: the path AutoCAD currently resolves for the definition.
                        if (!System.IO.File.Exists(sourceRasterFullPath)) {
                            sourceRasterFullPath = rasterImgDef.ActiveFileName;
                        }

                        if (System.IO.File.Exists(sourceRasterFullPath)) {
                            // The target is the bind folder plus the image's file name, so images
                            // with the same file name from different folders overwrite one another
                            // there.
                            var targetRasterFullPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(bindPath), xrefEntryKey.FileName);

                            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(bindPath)))
                                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(bindPath));

                            try
                            {
                                System.IO.File.Copy(sourceRasterFullPath, targetRasterFullPath, true);
                            }
                            catch (Exception ex) { Logger.Error(ex, "Couldn't copy raster ref."); continue; }

                            // The definition is repointed only once the copy is there; a failed
                            // Load is only logged, leaving the path set to the target.
                            rasterImgDef.UpgradeOpen();
                            try
                            {
                                rasterImgDef.ActiveFileName = targetRasterFullPath;
                                rasterImgDef.Load();
                            }
                            catch (Exception ex) { Logger.Error(ex, "Couldn't load raster ref."); }
                            // The definition goes back to read mode so that the loop continues
                            // with read-only objects.
                            rasterImgDef.DowngradeOpen();
                        } else {
                            Logger.Debug("Reference {raster_dict_entry_key} in {cad_file_name}, not found.", dictEntry.Key, CadFileEntry.FileName);
                        }
                    }
                }
                // The commit keeps the repointed ActiveFileName values.
                tr.Commit();
            }
        }

        /// <summary>
        /// Takes a read-only snapshot of the image dictionary keys. It returns an empty list when
        /// the database or the dictionary is missing. It is called before and after each bind to
        /// see which keys the bind added.
        /// </summary>
        private List<string> GetRasterDictEntryKeys(Database acDb) {
            var ret = new List<string>();
            if (acDb == null)
                return ret;

            using (Transaction tr = acDb.TransactionManager.StartTransaction()) {
                var dictId = RasterImageDef.GetImageDictionary(acDb);
                if (dictId.IsErased || dictId.IsNull || !dictId.IsValid)
                    return ret;

                var dict = tr.GetObject(dictId, OpenMode.ForRead) as DBDictionary;
                if (dict == null || dict.IsErased)
                    return ret;

                foreach (var dictEntry in dict) {
                    ret.Add(dictEntry.Key);
                }
            }

            return ret;
        }

        /// <summary>
        /// Maps a layer name, with any xref prefix stripped, to its sources; "" stands for the host
        /// drawing and other entries are xref file names. After BindXrefs_Xref only names with more
        /// than one source remain, and layer "0" never does.
        /// </summary>
        public Dictionary<string, List<string>> DuplicatedLayers = new Dictionary<string, List<string>>();
        /// <summary>
        /// Binds the xrefs one at a time and returns the new-image-key-to-xref map. It returns null
        /// when acDb is null.
        /// </summary>
        private Dictionary<string, string> BindXrefs_Xref(Database acDb, CadFileEntry CadFileEntry, CadFileProcessCfg Cfg)
        {
            if (acDb == null)
                return null;

            var nestedRasters = new Dictionary<string, string>();

            var xrefGraphNodesToBind = GetXrefsToBind(acDb, CadFileEntry, Cfg);
            DuplicatedLayers = new Dictionary<string, List<string>>();
            // In insert mode, host layers without a "|" are seeded with the "" marker so that a
            // clash with an xref layer of the same name shows up as two sources.
            if (Cfg.BindInsertMode)
            {
                using (Transaction tAcDb = acDb.TransactionManager.StartTransaction())
                {
                    LayerTable lstAcDb = (LayerTable)tAcDb.GetObject(acDb.LayerTableId, OpenMode.ForRead);
                    foreach (ObjectId ltrId in lstAcDb)
                    {
                        var ltr = (LayerTableRecord)tAcDb.GetObject(ltrId, OpenMode.ForRead);
                        if (!ltr.Name.Contains("|"))
                            DuplicatedLayers.Add(ltr.Name, new List<string> { "" });
                    }
                }
            }

            // Each key is the xref's file name, mapped to its block table record id.
            foreach(var xrefKey in xrefGraphNodesToBind.Keys)
            {
                // Xref layers are prefixed with the block name, which may differ from the file name.
                string xrefNameLayerFilter;
                using (var tr = acDb.TransactionManager.StartTransaction())
                    xrefNameLayerFilter = ((BlockTableRecord)tr.GetObject(xrefGraphNodesToBind[xrefKey], OpenMode.ForRead)).Name;
                // The manager is built before the bind, and its BindXref is called only after the
                // bind and the image bookkeeping are done.
                var layStateManager = new LayerStateManager(acDb, xrefNameLayerFilter);
                // A snapshot taken before the bind, compared with the one taken afterwards.
                var prevRastersKeys = GetRasterDictEntryKeys(acDb);

                Logger.Debug("Binding {xref_file_name} in {cad_file_name}.", xrefKey, CadFileEntry.FileName);
                using (var tAcDb = acDb.TransactionManager.StartTransaction())
                {
                    List<LightLayer> layersData = null;
                    if (Cfg.BindInsertMode)
                    {
                        // In insert mode the xref's layer properties are captured under their
                        // unprefixed names so they can be applied to the layers of those names
                        // after the bind.
                        layersData = GetLayerData(acDb, xrefNameLayerFilter);
                        foreach (var ld in layersData)
                        {
                            if (!DuplicatedLayers.ContainsKey(ld.Name))
                                DuplicatedLayers.Add(ld.Name, new List<string>());
                            DuplicatedLayers[ld.Name].Add(xrefKey);
                        }
                    }

                    // Binding a single xref per call lets the layer data and new image keys be
                    // tied to that xref.
                    acDb.BindXrefs(new ObjectIdCollection(new ObjectId[] { xrefGraphNodesToBind[xrefKey] }), Cfg.BindInsertMode);

                    if (Cfg.BindInsertMode)
                    {
                        RestoreLayerData(acDb, layersData);
                    }
                    tAcDb.Commit();
                }
                var postRastersKeys = GetRasterDictEntryKeys(acDb);
                // Only the counts are compared, so a bind that adds and removes the same number of
                // keys records nothing.
                if (prevRastersKeys.Count != postRastersKeys.Count)
                {
                    foreach (var prk in postRastersKeys)
                    {
                        if (!prevRastersKeys.Contains(prk))
                        {
                            // If two binds bring the same key, the later xref wins.
                            if (nestedRasters.ContainsKey(prk))
                                nestedRasters.Remove(prk);
                            // The value is the xref's file name, later looked up in the xref data.
                            nestedRasters.Add(prk, xrefKey);
                        }
                    }
                }
                layStateManager.BindXref(Cfg.BindInsertMode);
            }

            // The loop runs over a copy because removing from a Dictionary while enumerating its
            // own keys throws.
            foreach (var k in new Dictionary<string, List<string>>(DuplicatedLayers).Keys)
            {
                // With one source the name is unique: [""] means host only and ["a.dwg"] means one
                // xref. Lists such as ["", "a.dwg"] or ["a.dwg", "b.dwg"] are kept.
                if (DuplicatedLayers[k].Count == 1 || k.Equals("0"))
                {
                    DuplicatedLayers.Remove(k);
                }
            }
            return nestedRasters;
        }

        /// <summary>
        /// Collects the layers that LayerStateManager.LayerIsValidAndInXref accepts for XrefName.
        /// Names are stored with "XrefName|" removed.
        /// </summary>
        private List<LightLayer> GetLayerData(Database acDb, String XrefName)
        {
            var llays = new List<LightLayer>();
            using (Transaction tAcDb = acDb.TransactionManager.StartTransaction())
            {
                using (LayerTable lstAcDb = (LayerTable)tAcDb.GetObject(acDb.LayerTableId, OpenMode.ForRead))
                {
                    foreach (ObjectId ltrId in lstAcDb)
                    {
                        var isLayerValid = false;
                        using (LayerTableRecord ltr = (LayerTableRecord)tAcDb.GetObject(ltrId, OpenMode.ForRead))
                        {
                            // The record is disposed before LightLayer opens the same layer again
                            // in a nested transaction of its own.
                            isLayerValid = LayerStateManager.LayerIsValidAndInXref(ltr, XrefName);
                        }
                        if (isLayerValid)
                        {
                            var ll = new LightLayer(acDb, ltrId, XrefName);
                            llays.Add(ll);
                        }
                    }
                }
                tAcDb.Commit();
            }
            return llays;
        }

        /// <summary>
        /// Each captured layer is looked up by name in the current layer table. Names that are not
        /// there are skipped.
        /// </summary>
        private void RestoreLayerData(Database acDb, List<LightLayer> LayerData)
        {
            using (Transaction tAcDb = acDb.TransactionManager.StartTransaction())
            {
                foreach (LightLayer ld in LayerData)
                {
                    ObjectId layId = ObjectId.Null;
                    using (LayerTable lstAcDb = (LayerTable)tAcDb.GetObject(acDb.LayerTableId, OpenMode.ForRead))
                    {
                        // The indexer throws for an absent name; the empty catch leaves layId
                        // null, so CopyTo is not called.
                        try { layId = lstAcDb[ld.Name]; } catch { }
                    }
                    if (!layId.IsNull)
                        ld.CopyTo(acDb, layId);
                }
                tAcDb.Commit();
            }
        }

        /// <summary>
        /// Returns file name to block table record id for the host's direct xref children whose
        /// entry is marked Bind and which are resolved. Unresolved ones are only logged.
        /// </summary>
        private IDictionary<string, ObjectId> GetXrefsToBind(Database acDb, CadFileEntry CadFileEntry, CadFileProcessCfg Cfg)
        {
            var xrefDataMng = Cfg.XrefDataManager;
            IDictionary<string, ObjectId> ret = new Dictionary<string, ObjectId>();
            using (var tAcDb = acDb.TransactionManager.StartTransaction())
            {
                // Xrefs are resolved before the graph is read so that the XrefStatus values
                // checked below are current.
                acDb.ResolveXrefs(false, true);

                XrefGraph xrGraph = acDb.GetHostDwgXrefGraph(false);
                XrefGraphNode rootNode = xrGraph.HostDrawing;

                // Only the outgoing edges of the host node are visited, so nested xrefs are not
                // listed here.
                for (int i = 0; i < rootNode.NumOut; i++)
                {
                    var childNode = (XrefGraphNode)rootNode.Out(i);
                    string childNodeName = childNode.Name;

                    //grab the BTR
                    string refPath;
                    string blockName;
                    using (BlockTableRecord btr = (BlockTableRecord)tAcDb.GetObject(childNode.BlockTableRecordId, OpenMode.ForRead))
                    {
                        refPath = btr.PathName;
                        blockName = btr.Name;
                    }
                    var xrefEntryKey = new XrefEntry(CadFileEntry.DirectoryName, refPath, childNodeName, blockName);

                    var xrefEntry = xrefDataMng.GetXrefEntryFromFileName(xrefEntryKey.FileName);

                    if (xrefEntry != null && xrefEntry.Bind)
                    {
                        if (childNode.XrefStatus == XrefStatus.Resolved)
                        {
                            // When two children map to the same file name, the first one found is
                            // kept.
                            if (!ret.ContainsKey(xrefEntry.FileName))
                            {
                                ret.Add(xrefEntry.FileName, childNode.BlockTableRecordId);
                            }
                        }
                        else
                        {
                            Logger.Debug("Reference {child_node_name} in {cad_file_name}, status: {child_node_xref-status}",
                                childNode.Name, CadFileEntry.FileName, childNode.XrefStatus);
                        }
                    }
                }
                tAcDb.Commit();
            }
            return ret;
        } 
        /// <summary>
        /// Holds a snapshot of a layer's properties, with the linetype, text style, plot style and
        /// material kept by name. This lets the snapshot be applied to whichever layer record has
        /// that name after a bind.
        /// </summary>
        private class LightLayer
        {
            public string Name;
            public Autodesk.AutoCAD.Colors.Color Color;
            public string Description;
            public bool IsFrozen, IsHidden, IsLocked, IsOff, IsPlottable;
            public LineWeight LineWeight;
            public Autodesk.AutoCAD.Colors.Transparency Transparency;
            public bool ViewportVisibilityDefault;
            public string PlotStyleName;
            public List<string> LinetypeShapeStyleName;
            public List<ObjectId> LinetypeShapeStyleObjectId;
            public string Linetype;
            public string MaterialName;

            /// <summary>
            /// Without a filter, every name is kept as it is.
            /// </summary>
            public LightLayer(Database acDb, ObjectId ltrId) : this(acDb, ltrId, null) { }

            public LightLayer(Database acDb, ObjectId ltrId, string XrefFilter)
            {
                using (Transaction tAcDb = acDb.TransactionManager.StartTransaction())
                {
                    using (LayerTableRecord ltr = (LayerTableRecord)tAcDb.GetObject(ltrId, OpenMode.ForRead))
                    {
                        this.Name = this.FilterString(ltr.Name, XrefFilter);
                        this.Color = ltr.Color;
                        this.Description = ltr.Description;
                        this.IsFrozen = ltr.IsFrozen;
                        this.IsHidden = ltr.IsHidden;
                        this.IsLocked = ltr.IsLocked;
                        this.IsOff = ltr.IsOff;
                        this.IsPlottable = ltr.IsPlottable;
                        this.LineWeight = ltr.LineWeight;
                        this.Transparency = ltr.Transparency;
                        this.ViewportVisibilityDefault = ltr.ViewportVisibilityDefault;
                        this.PlotStyleName = this.FilterString(ltr.PlotStyleName, XrefFilter);

                        using (LinetypeTableRecord linerec = (LinetypeTableRecord)tAcDb.GetObject(ltr.LinetypeObjectId, OpenMode.ForRead))
                        {
                            this.Linetype = FilterString(linerec.Name, XrefFilter);
                            LinetypeShapeStyleName = new List<string>();
                            LinetypeShapeStyleObjectId = new List <ObjectId>();
                            // One entry is added per dash, null or ObjectId.Null when the dash has
                            // no shape, so the list indexes stay lined up with the dash indexes in
                            // CopyTo.
                            for (int i = 0; i < linerec.NumDashes; i++)
                            {
                                var objId = linerec.ShapeStyleAt(i);
                                if (!objId.IsNull)
                                {
                                    var tstr = (TextStyleTableRecord)tAcDb.GetObject(objId, OpenMode.ForRead);
                                    LinetypeShapeStyleName.Add(FilterString(tstr.Name, XrefFilter));
                                    LinetypeShapeStyleObjectId.Add(objId);
                                }
                                else
                                {
                                    LinetypeShapeStyleName.Add(null);
                                    LinetypeShapeStyleObjectId.Add(ObjectId.Null);
                                }
                            }
                        }
                        using (Material mat = (Material)tAcDb.GetObject(ltr.MaterialId, OpenMode.ForRead))
                        {
                            MaterialName = mat != null ? FilterString(mat.Name, XrefFilter) : null;
                        }

                    }
                    tAcDb.Commit();
                }
            }

            /// <summary>
            /// Removes every occurrence of filter plus "|", not only a leading one: with filter
            /// "site", "site|WALLS" gives "WALLS". A null filter returns the text unchanged.
            /// </summary>
            private string FilterString(string text, string filter)
            {
                if(filter !=  null)
                    return text.Replace(filter + "|", "");
                return text;
            }

            /// <summary>
            /// Writes the snapshot onto the layer layId. The linetype and material are looked up by
            /// their stored names in acDb.
            /// </summary>
            public void CopyTo(Database acDb, ObjectId layId)
            {
                using (Transaction tAcDb = acDb.TransactionManager.StartTransaction())
                {
                    var ltr = (LayerTableRecord)tAcDb.GetObject(layId, OpenMode.ForWrite);
                    ltr.Color = Color;
                    ltr.Description = Description;
                    ltr.IsFrozen = IsFrozen;
                    ltr.IsHidden = IsHidden;
                    ltr.IsLocked = IsLocked;
                    ltr.IsOff = IsOff;
                    ltr.IsPlottable = IsPlottable;
                    ltr.LineWeight = LineWeight;
                    ltr.Transparency = Transparency;
                    ltr.ViewportVisibilityDefault = ViewportVisibilityDefault;

                    // The plot style name is applied only when PlotStyleMode is false; a true
                    // value means color-dependent plot styles.
                    if(!acDb.PlotStyleMode)
                        ltr.PlotStyleName = PlotStyleName;

                    using (LinetypeTable linTable = (LinetypeTable)tAcDb.GetObject(acDb.LinetypeTableId, OpenMode.ForRead))
                    {
                        var linerec = (LinetypeTableRecord)tAcDb.GetObject(linTable[Linetype], OpenMode.ForWrite);
                        // Only the dashes the stored linetype had are set; an existing linetype of
                        // the same name may have more.
                        for (int i = 0; i < linerec.NumDashes && i < LinetypeShapeStyleName.Count; i++)
                        {
                            var objId = linerec.ShapeStyleAt(i);
                            ObjectId tstrId;
                            // A text style with the stored name in this database is preferred;
                            // otherwise the original id is reused.
                            if (LinetypeShapeStyleName[i]!=null)
                            {
                                using (TextStyleTable tstrTable = (TextStyleTable)tAcDb.GetObject(acDb.TextStyleTableId, OpenMode.ForRead))
                                {
                                    if (tstrTable.Has(LinetypeShapeStyleName[i]))
                                        tstrId = tstrTable[LinetypeShapeStyleName[i]];
                                    else
                                        tstrId = LinetypeShapeStyleObjectId[i];
                                }
                            }
                            else
                                tstrId = ObjectId.Null;
                            linerec.SetShapeStyleAt(i, tstrId);
                        }
                        // The layer is pointed at the linetype only after that linetype's shape
                        // styles have been set.
                        ltr.LinetypeObjectId = linTable[Linetype];
                    }
                    if(MaterialName!=null)
                    {
                        using (DBDictionary dict = (DBDictionary)tAcDb.GetObject(acDb.MaterialDictionaryId, OpenMode.ForRead))
                        {
                            // A material name that was captured is looked up again in the material
                            // dictionary of this database.
                            ltr.MaterialId = dict[MaterialName];
                        }
                    }
                    tAcDb.Commit();
                }
            }
        }
    }
}
