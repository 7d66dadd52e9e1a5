/*
 * Keeps a registry of XrefEntry objects under two case-insensitive indexes: one by directory and
 * then path, and one by file name. GetCreateXrefEntry is the only method that adds entries, and it
 * updates the dictionaries and the observable collections together. Lookups never create entries,
 * and Clear empties all four stores at once.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Brimeto.RefMan.Model
{
    class XrefDataManager
    {
        /// <summary>
        /// Outer key is the upper-cased directory, inner key the upper-cased path; GetXrefEntry
        /// searches only this index.
        /// </summary>
        private IDictionary<string, IDictionary<string, XrefEntry>> XrefEntryData { get; set; }
        public ObservableCollection<XrefEntry> XrefEntriesSimple { get; private set; }

        /// <summary>
        /// Keyed by upper-cased FileName; holds only the first entry created for each file name,
        /// mirrored in XrefEntriesSimple.
        /// </summary>
        private IDictionary<string, XrefEntry> XrefEntryDataSimple { get; set; }
        public ObservableCollection<XrefEntry> XrefEntries { get; private set; }


        public XrefDataManager()
        {
            XrefEntriesSimple = new MTObservableCollection<XrefEntry>();
            XrefEntryDataSimple = new Dictionary<string, XrefEntry>();
            XrefEntries = new MTObservableCollection<XrefEntry>();
            XrefEntryData = new Dictionary<string, IDictionary<string, XrefEntry>>();
        }

        public XrefEntry GetXrefEntry(string DwgDirectory, string PathName)
        {
            return GetXrefEntry(DwgDirectory, PathName, "*undefined*","*undefined*");
        }

        public XrefEntry GetXrefEntry(XrefEntry XrefEntry)
        {
            return GetXrefEntry(XrefEntry.DwgDirectory, XrefEntry.PathName, XrefEntry.NodeName,XrefEntry.BlockTableRecordName);
        }

        /// <summary>
        /// Matches on directory and path only, ignoring case; NodeName and BlockTableRecordName
        /// play no part in the lookup. Returns null when either key is missing.
        /// </summary>
        public XrefEntry GetXrefEntry(string DwgDirectory, string PathName, string NodeName, string BlockTableRecordName)
        {
            XrefEntry ret = null;

            var sDir = DwgDirectory.ToUpperInvariant();
            var sPath = PathName.ToUpperInvariant();

            if (XrefEntryData.ContainsKey(sDir))
            {
                if (XrefEntryData[sDir].ContainsKey(sPath))
                {
                    ret = XrefEntryData[sDir][sPath];
                }
            }

            return ret;
        }


        public XrefEntry GetCreateXrefEntry(string DwgDirectory, string PathName)
        {
            return GetCreateXrefEntry(DwgDirectory, PathName, "*undefined*", "*undefined*");
        }

        public XrefEntry GetCreateXrefEntry(XrefEntry XrefEntry)
        {
            return GetCreateXrefEntry(XrefEntry.DwgDirectory, XrefEntry.PathName, XrefEntry.NodeName,XrefEntry.BlockTableRecordName);
        }
        /// <summary>
        /// Creates and registers an entry only when the directory plus path pair is unknown. The
        /// new entry keeps the caller's original casing, while the keys are upper-cased.
        /// </summary>
        public XrefEntry GetCreateXrefEntry(string DwgDirectory, string PathName, string NodeName, string BlockTableRecordName)
        {
            XrefEntry ret = GetXrefEntry(DwgDirectory, PathName, NodeName, BlockTableRecordName);

            if (ret == null)
            {
                var sDir = DwgDirectory.ToUpperInvariant();
                var sPath = PathName.ToUpperInvariant();

                if (!XrefEntryData.ContainsKey(sDir))
                    XrefEntryData.Add(sDir, new Dictionary<string, XrefEntry>());

                ret = new XrefEntry(DwgDirectory, PathName, NodeName, BlockTableRecordName);

                XrefEntryData[sDir].Add(sPath, ret);
                XrefEntries.Add(ret);


                var sFileName = ret.FileName.ToUpperInvariant();

                // A later entry with the same file name in another directory goes into XrefEntries
                // but not here, so GetXrefEntryFromFileName returns the first one created.
                if (!XrefEntryDataSimple.ContainsKey(sFileName))
                {
                    XrefEntryDataSimple.Add(sFileName, ret);
                    XrefEntriesSimple.Add(ret);
                }
            }


            return ret;
        }

        public XrefEntry GetXrefEntryFromFileName(string FileName) {

            var sFileName = FileName.ToUpperInvariant();

            if (XrefEntryDataSimple.ContainsKey(sFileName))
                return XrefEntryDataSimple[sFileName];            
            return null;
        }


        /// <summary>
        /// Clears the collections and dictionaries together so the indexes and the observable views
        /// stay in step.
        /// </summary>
        public void Clear()
        {
            XrefEntriesSimple.Clear();
            XrefEntryDataSimple.Clear();
            XrefEntries.Clear();
            XrefEntryData.Clear();
        }
    }
}
