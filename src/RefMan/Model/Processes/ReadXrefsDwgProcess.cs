/*
 * Reads a drawing's raster image definitions and its directly attached drawing references into one
 * list of XrefEntry, with the rasters first. The list is stored in the shared cfg under the file's
 * entry, where PopReadXrefs can later collect it. Each kind of reference is read in its own
 * transaction, and nothing in the drawing is modified.
 */
using System.Collections.Generic;

namespace Brimeto.RefMan.Model.Processes
{
    using Autodesk.AutoCAD.DatabaseServices;

    internal class ReadXrefsDwgProcess : DwgFileProcess
    {
        protected override int _ProcessDb(Database acDb, CadFileEntry CadFileEntry, CadFileProcessCfg Cfg)
        {
            var readXrefs = ReadDwg_Raster(acDb, CadFileEntry);
            readXrefs.AddRange(ReadDwg_Xref(acDb, CadFileEntry));

            // AddReadXrefs throws if this entry was read before and its list has not been popped
            // yet.
            Cfg.AddReadXrefs(CadFileEntry, readXrefs);
            return 0;
        }

        /// <summary>
        /// Reads the reference data of the raster images.
        /// </summary>
        private List<XrefEntry> ReadDwg_Raster(Database acDb, CadFileEntry CadFileEntry)
        {
            if (acDb == null) return null;
            var xrefEntries = new List<XrefEntry>();

            using (var tr = acDb.TransactionManager.StartTransaction())
            {
                // The image dictionary ID is checked before it is opened, since a drawing without
                // images may have no usable dictionary.
                var imageDict = RasterImageDef.GetImageDictionary(acDb);
                if (imageDict.IsErased == false && imageDict.IsNull == false && imageDict.IsValid)
                {
                    var d = tr.GetObject(imageDict, OpenMode.ForRead) as DBDictionary;
                    if (d != null && !d.IsErased)
                    {
                        foreach (DBDictionaryEntry e in d)
                        {
                            var item = tr.GetObject(e.Value, OpenMode.ForRead) as RasterImageDef;
                            if (item != null && !item.IsErased)
                            {
                                // A raster has no separate block name, so its dictionary key fills
                                // both name fields of the XrefEntry.
                                xrefEntries.Add(new XrefEntry(CadFileEntry.DirectoryName, item.SourceFileName, e.Key, e.Key));
                            }
                        }
                    }
                }

                tr.Commit();
            }

            return xrefEntries;
        }

        /// <summary>
        /// Reads the reference data of the drawing references.
        /// </summary>
        private List<XrefEntry> ReadDwg_Xref(Database acDb, CadFileEntry CadFileEntry)
        {
            if (acDb == null) return null;
            var xrefEntries = new List<XrefEntry>();

            using (var tr = acDb.TransactionManager.StartTransaction())
            {
                XrefGraph graph = acDb.GetHostDwgXrefGraph(false);
                XrefGraphNode parent = graph.HostDrawing;
                // Only direct children of the host drawing are listed; nested references are not
                // included.
                for (int i = 0; i < parent.NumOut; i++)
                {
                    XrefGraphNode node = (XrefGraphNode)(parent.Out(i));
                    var xrefName = node.Name;

                    XrefEntry xrefEntry;
                    using (BlockTableRecord btr = (BlockTableRecord)tr.GetObject(node.BlockTableRecordId, OpenMode.ForRead))
                    {
                        // The graph node name and the block definition name are both recorded,
                        // along with the stored path that is resolved against the drawing's
                        // folder.
                        xrefEntry = new XrefEntry(CadFileEntry.DirectoryName, btr.PathName, xrefName, btr.Name);
                    }

                    xrefEntries.Add(xrefEntry);
                }

                tr.Commit();
            }

            return xrefEntries;
        }
    }
}
