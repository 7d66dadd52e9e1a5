/*
 * Keeps one CadFileEntry per path name and holds each entry in two places: a dictionary keyed by
 * path for lookup, and an observable collection for binding. GetCreateEntry is the only method
 * that adds entries, and it adds to both stores together, so they stay in step. Clear empties
 * both.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Brimeto.RefMan.Model
{
    class CadFileDataManager
    {
        private IDictionary<string, CadFileEntry> CadFileEntryData { get; set; }
        public ObservableCollection<CadFileEntry> Entries { get; private set; }

        public CadFileDataManager()
        {
            this.CadFileEntryData = new Dictionary<string, CadFileEntry>();
            this.Entries = new MTObservableCollection<CadFileEntry>();
        }

        public CadFileEntry GetEntry(CadFileEntry CadFileEntry) => GetEntry(CadFileEntry.PathName);

        public CadFileEntry GetEntry(string PathName)
        {
            // Dictionary keys use the default string comparer, so lookup is case-sensitive:
            // "A.dwg" and "a.dwg" become separate entries. A null path makes ContainsKey throw.
            if (CadFileEntryData.ContainsKey(PathName)) return CadFileEntryData[PathName];
            else return null;
        }

        public CadFileEntry GetCreateEntry(CadFileEntry CadFileEntry) => GetCreateEntry(CadFileEntry.PathName);

        public CadFileEntry GetCreateEntry(string PathName)
        {
            CadFileEntry CadFileEntry = GetEntry(PathName);

            if (CadFileEntry == null)
            {
                CadFileEntry = new CadFileEntry(PathName);
                // This runs only when GetEntry returned null, so Add never meets a duplicate key.
                CadFileEntryData.Add(PathName, CadFileEntry);
                Entries.Add(CadFileEntry);
            }

            return CadFileEntry;
        }

        public void Clear()
        {
            CadFileEntryData.Clear();
            Entries.Clear();
        }
    }
}
