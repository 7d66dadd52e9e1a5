/*
 * Purges unused symbol table records from a drawing. Each round collects every record from eight
 * symbol tables, lets Database.Purge narrow that collection to the records nothing references, and
 * erases those records in a nested transaction. Rounds repeat because erasing one record can leave
 * others unused, such as a linetype that only an erased layer used. The loop stops at the first
 * empty round or after 100 rounds.
 */
namespace Brimeto.RefMan.Model.Processes
{
    using Autodesk.AutoCAD.DatabaseServices;

    internal class PurgeDwgProcess : DwgFileProcess
    {
        protected override int _ProcessDb(Database acDb, CadFileEntry CadFileEntry, CadFileProcessCfg cfg)
        {
            PurgeDwg(acDb);
            return 0;
        }

        private void PurgeDwg(Database acDb)
        {
            if (acDb == null) return;

            using (var tr = acDb.TransactionManager.StartTransaction())
            {
                var iter = 0;
                // The cap of 100 ends the loop even if rounds keep finding records.
                while (iter < 100)
                {
                    ++iter;
                    var idsToPurge = GetPurgableObjects(acDb);
                    if (idsToPurge.Count == 0)
                    {
                        break;
                    }
                    // Erasing happens inside PurgeDwg's outer transaction, so it becomes final
                    // only when that transaction commits.
                    PurgeObjects(acDb, idsToPurge);
                }
                tr.Commit();
            }
        }

        private void PurgeObjects(Database acDb, ObjectIdCollection idsToPurge)
        {
            using (Transaction tr = acDb.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in idsToPurge)
                {
                    using (DBObject obj = tr.GetObject(id, OpenMode.ForWrite))
                    {
                        obj.Erase();
                    }
                }
                tr.Commit();
            }
        }

        private ObjectIdCollection GetPurgableObjects(Database acDb)
        {
            var purgableObjs = GetPurgableTypeObjects(acDb);

            using (Transaction tr = acDb.TransactionManager.StartTransaction())
            {
                // Purge removes from purgableObjs, in place, every ID that is still referenced, so
                // the same collection is returned holding only erasable IDs.
                acDb.Purge(purgableObjs);
                tr.Commit();
            }

            return purgableObjs;
        }

        private ObjectIdCollection GetPurgableTypeObjects(Database acDb)
        {
            var result = new ObjectIdCollection();

            using (Transaction tr = acDb.TransactionManager.StartTransaction())
            {
                // Only these eight tables are scanned; records from any other table are never
                // purged here.
                var tableIds = new ObjectIdCollection
                {
                    acDb.BlockTableId,
                    acDb.DimStyleTableId,
                    acDb.LayerTableId,
                    acDb.LinetypeTableId,
                    acDb.RegAppTableId,
                    acDb.TextStyleTableId,
                    acDb.UcsTableId,
                    acDb.ViewTableId,
                };

                foreach (ObjectId tableId in tableIds)
                {
                    using (var table = (SymbolTable)tr.GetObject(tableId, OpenMode.ForRead))
                    {
                        // Every record is added, including records in use; filtering them is left
                        // to Purge.
                        foreach (ObjectId recordId in table)
                        {
                            result.Add(recordId);
                        }
                    }
                }
                tr.Commit();
            }

            return result;
        }
    }
}
