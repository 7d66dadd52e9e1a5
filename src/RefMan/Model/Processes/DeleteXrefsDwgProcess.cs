/*
 * Erases from a drawing the directly attached drawing references that XrefDataManager flags with
 * Delete, matching each by its file name. It walks the host's children in the xref graph, builds
 * an XrefEntry key from each block definition's path, and looks that key up. For a flagged
 * reference it erases every block reference that inserts it, then the definition itself. All of
 * this happens in one transaction that is committed only at the end, so an exception thrown part
 * way leaves the drawing unchanged.
 */
namespace Brimeto.RefMan.Model.Processes
{
    using Autodesk.AutoCAD.DatabaseServices;

    internal class DeleteXrefsDwgProcess : DwgFileProcess
    {
        protected override int _ProcessDb(Database acDb, CadFileEntry CadFileEntry, CadFileProcessCfg cfg)
        {
            DeleteXrefs(acDb, CadFileEntry, cfg.XrefDataManager);
            // The result is 0 whether or not anything was deleted.
            return 0;
        }

        private void DeleteXrefs(Database acDb, CadFileEntry CadFileEntry, XrefDataManager XrefDataManager)
        {
            if (acDb == null)
                return;

            using (var tr = acDb.TransactionManager.StartTransaction())
            {
                XrefGraph graph = acDb.GetHostDwgXrefGraph(false);
                XrefGraphNode parent = graph.HostDrawing;
                // Only the host's outgoing edges are visited, so nested references inside other
                // references are not touched.
                for (int i = 0; i < parent.NumOut; i++)
                {
                    XrefGraphNode node = (XrefGraphNode)(parent.Out(i));
                    var xrefName = node.Name;

                    XrefEntry xrefEntryKey;
                    using (BlockTableRecord btr = (BlockTableRecord)tr.GetObject(node.BlockTableRecordId, OpenMode.ForRead))
                    {
                        // The key is built exactly as ReadXrefsDwgProcess builds it, so FileName
                        // lookups agree between reading and deleting.
                        xrefEntryKey = new XrefEntry(CadFileEntry.DirectoryName, btr.PathName, xrefName, btr.Name);
                    }

                    var xrefDataEntry = XrefDataManager.GetXrefEntryFromFileName(xrefEntryKey.FileName);

                    if (xrefDataEntry != null && xrefDataEntry.Delete == true)
                    {
                        using (BlockTableRecord btr = (BlockTableRecord)tr.GetObject(node.BlockTableRecordId, OpenMode.ForRead))
                        {
                            var ids = btr.GetBlockReferenceIds(false, false);
                            foreach (ObjectId id in ids)
                            {
                                using (BlockReference entity = (BlockReference)tr.GetObject(id, OpenMode.ForWrite))
                                {
                                    // Skips references that are already erased, which can happen
                                    // when the same entity is reached twice.
                                    if (entity != null && !entity.IsDisposed && !entity.IsErased)
                                    {
                                        bool frozen = false;
                                        bool locked = false;

                                        ObjectId layerId = entity.LayerId;
                                        using (LayerTableRecord layer = (LayerTableRecord)tr.GetObject(layerId, OpenMode.ForRead))
                                        {
                                            // Erasing an entity on a locked layer fails, so the
                                            // layer is opened for write only when one of its flags
                                            // must change.
                                            if (layer.IsFrozen || layer.IsLocked)
                                                layer.UpgradeOpen();

                                            if (layer.IsFrozen)
                                            {
                                                frozen = true;
                                                layer.IsFrozen = false;
                                            }

                                            if (layer.IsLocked)
                                            {
                                                locked = true;
                                                layer.IsLocked = false;
                                            }

                                            // The erase runs while the layer is temporarily thawed
                                            // and unlocked.
                                            entity.Erase();

                                            // Restores the layer's state so it ends frozen or
                                            // locked exactly as before.
                                            if (frozen) layer.IsFrozen = true;
                                            if (locked) layer.IsLocked = true;
                                        }
                                    }
                                }
                            }

                            // The definition is erased only after its references are gone; the
                            // IsErased check avoids erasing it twice.
                            if (btr.IsErased == false)
                            {
                                btr.UpgradeOpen();
                                btr.Erase();
                            }
                        }
                    }
                }
                tr.Commit();
            }
        }
    }
}
