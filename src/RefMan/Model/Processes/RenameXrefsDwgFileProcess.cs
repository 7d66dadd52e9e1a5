/*
 * Repoints raster images and drawing references to the new locations that XrefDataManager holds
 * for them, looked up by file name, and renames each one to its new file name without the
 * extension. Rasters are handled first and drawing references second, each in one transaction
 * committed at the end. An entry is changed only when its PathName differs from its NewPathName.
 * Failures in single steps are caught and ignored, so the remaining references are still processed
 * and whatever succeeded is committed.
 */
using System;
using System.Collections.Generic;

namespace Brimeto.RefMan.Model.Processes
{
    using Autodesk.AutoCAD.DatabaseServices;
    using System.IO;

    internal class RenameXrefsDwgFileProcess : DwgFileProcess
    {
        protected override int _ProcessDb(Database acDb, CadFileEntry CadFileEntry, CadFileProcessCfg cfg)
        {
            RenameXrefs_Raster(acDb, CadFileEntry, cfg.XrefDataManager);
            RenameXrefs_Xref(acDb, CadFileEntry, cfg.XrefDataManager);
            return 0;
        }

        private void RenameXrefs_Raster(Database acDb, CadFileEntry CadFileEntry, XrefDataManager XrefDataManager)
        {
            if (acDb == null) return;

            using (var tr = acDb.TransactionManager.StartTransaction())
            {
                var imageDict = RasterImageDef.GetImageDictionary(acDb);
                if (imageDict.IsErased == false && imageDict.IsNull == false && imageDict.IsValid)
                {
                    var d = tr.GetObject(imageDict, OpenMode.ForRead) as DBDictionary;
                    if (d != null && !d.IsErased)
                    {
                        // The entries are copied out first, so that SetName never renames entries
                        // of d while d itself is being enumerated.
                        var list = new Dictionary<string, ObjectId>();
                        foreach (DBDictionaryEntry item in d)
                        {
                            list.Add(item.Key, item.Value);
                        }

                        foreach (var item in list)
                        {
                            var r = tr.GetObject(item.Value, OpenMode.ForRead) as RasterImageDef;
                            if (r != null && !r.IsErased)
                            {
                                // The key is built the same way as in ReadXrefsDwgProcess, so the
                                // FileName lookup matches what was read.
                                var xrefEntryKey = new XrefEntry(CadFileEntry.DirectoryName, r.SourceFileName, item.Key, item.Key);

                                var xrefDataEntry = XrefDataManager.GetXrefEntryFromFileName(xrefEntryKey.FileName);

                                // If the target path is unchanged, nothing is touched for this
                                // image.
                                if (xrefDataEntry != null && xrefDataEntry.PathName != xrefDataEntry.NewPathName)
                                {
                                    r.UpgradeOpen();

                                    // If the stored path cannot be set, the old path is kept and
                                    // the rename and reload below are still attempted.
                                    try { r.SourceFileName = xrefDataEntry.NewPathName; } catch (Autodesk.AutoCAD.Runtime.Exception) { }

                                    // For example, a NewFileName of plan.png gives the dictionary
                                    // key plan.
                                    var newName = Path.GetFileNameWithoutExtension(xrefDataEntry.NewFileName);
                                    if (item.Key != newName)
                                    {
                                        try
                                        {
                                            // d is writable only for the rename and is downgraded
                                            // right after; if SetName throws, for example on a
                                            // name already in use, the catch downgrades it so
                                            // later entries find it in its read state again.
                                            d.UpgradeOpen();
                                            d.SetName(item.Key, newName);
                                            d.DowngradeOpen();
                                        }
                                        catch (Exception)
                                        {
                                            if (d.IsWriteEnabled) d.DowngradeOpen();
                                        }
                                    }

                                    try
                                    {
                                        // The image loads from ResultingPathName, which may differ
                                        // from the stored NewPathName; a failed load leaves the
                                        // image unloaded but keeps the path changes.
                                        r.ActiveFileName = xrefDataEntry.ResultingPathName;
                                        r.Load();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    // Returns r to read mode once this image is done.
                                    r.DowngradeOpen();
                                }
                            }
                        }
                    }
                }

                tr.Commit();
            }
        }

        private void RenameXrefs_Xref(Database acDb, CadFileEntry CadFileEntry, XrefDataManager XrefDataManager)
        {
            if (acDb == null) return;

            using (var tr = acDb.TransactionManager.StartTransaction())
            {
                // References are resolved before the graph is built, so the graph and its block
                // records reflect their current state.
                acDb.ResolveXrefs(false, true);
                XrefGraph graph = acDb.GetHostDwgXrefGraph(false);
                XrefGraphNode parent = graph.HostDrawing;
                for (int i = 0; i < parent.NumOut; i++)
                {
                    // Graph nodes that are not XrefGraphNode are skipped instead of throwing on a
                    // cast.
                    var node = parent.Out(i) as XrefGraphNode;
                    if (node == null)
                    {
                        continue;
                    }

                    var xrefName = node.Name;

                    XrefEntry xrefEntryKey;
                    using (BlockTableRecord btr = (BlockTableRecord)tr.GetObject(node.BlockTableRecordId, OpenMode.ForRead))
                    {
                        xrefEntryKey = new XrefEntry(CadFileEntry.DirectoryName, btr.PathName, xrefName, btr.Name);
                    }

                    var xrefDataEntry = XrefDataManager.GetXrefEntryFromFileName(xrefEntryKey.FileName);

                    if (xrefDataEntry != null && xrefDataEntry.PathName != xrefDataEntry.NewPathName)
                    {
                        using (BlockTableRecord btr = (BlockTableRecord)tr.GetObject(node.BlockTableRecordId, OpenMode.ForWrite))
                        {
                            // The path is set twice, first to a sibling and then to the target,
                            // e.g. C:\x\b.dwg first becomes C:\x\b.RefMan_Temporary.dwg and then
                            // C:\x\b.dwg again.
                            var temporaryPath = Path.ChangeExtension(xrefDataEntry.NewPathName, ".RefMan_Temporary.dwg");
                            btr.PathName = temporaryPath;
                            btr.PathName = xrefDataEntry.NewPathName;
                            var newName = Path.GetFileNameWithoutExtension(xrefDataEntry.NewFileName);

                            try
                            {
                                // The layer state helper is created with the old name before the
                                // block is renamed, and it is given the new name only after the
                                // reload.
                                var layerStateManager = new LayerStateManager(acDb, xrefName);

                                btr.Name = newName;

                                // Reloads only this definition, so it loads from its new path.
                                acDb.ReloadXrefs(new ObjectIdCollection { btr.Id });

                                layerStateManager.RenameXref(newName);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                tr.Commit();
            }
        }
    }
}
