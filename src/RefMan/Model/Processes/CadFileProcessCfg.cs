/*
 * Holds the settings and scratch data that the drawing processes share: bind options whose
 * defaults come from Restart, a free-form string key/value store, and per-file reference lists.
 * ReadXrefsDwgProcess stores each drawing's list with AddReadXrefs, and PopReadXrefs hands that
 * list back once and drops it. GetBindPath works out where a bound copy of a drawing is written,
 * from BindTargetPath and the drawing's own location.
 */
using PropertyChanged;
using System.Collections.Generic;
using System.IO;

namespace Brimeto.RefMan.Model.Processes
{
    [AddINotifyPropertyChangedInterface]
    internal class CadFileProcessCfg
    {
        public XrefDataManager XrefDataManager { get; set; }

        private Dictionary<string, string> _data = new Dictionary<string, string>();

        #region Xref
        /// <summary>
        /// One list per file entry; Dictionary.Add throws if the same entry is added again before
        /// PopReadXrefs has removed it.
        /// </summary>
        private Dictionary<CadFileEntry, IEnumerable<XrefEntry>> _ReadXrefsData = new Dictionary<CadFileEntry, IEnumerable<XrefEntry>>();

        #endregion Xref
        public CadFileProcessCfg(XrefDataManager XrefDataManager)
        {
            this.XrefDataManager = XrefDataManager;

            // Calling Restart here gives every new instance the same defaults that a later Restart
            // would restore.
            Restart();
        }

        #region Bind

        public string BindTargetPath { get; set; }
        public bool BindInsertMode { get; set; }
        public bool PurgeFiles { get; set; }

        #endregion Bind

        public AutoCadVersion AutoCadVersion { get; set; }

        public void Restart()
        {
            // Relative default, so GetBindPath resolves it under each drawing's own folder.
            BindTargetPath = @".\_RefMan_bind";
            BindInsertMode = true;
            PurgeFiles = true;
            AutoCadVersion = AutoCadVersion.AsInDwg;
        }

        public void Set(string key, string value)
        {
            // Removing first lets a repeated key overwrite its value, where Dictionary.Add alone
            // would throw.
            if (_data.ContainsKey(key))
                _data.Remove(key);

            _data.Add(key, value);
        }

        public string Get(string key)
        {
            // Throws KeyNotFoundException for an unknown key; the two-argument overload relies on
            // that.
            return _data[key];
        }

        /// <summary>
        /// The second argument is the fallback returned when the key is missing.
        /// </summary>
        public string Get(string key, string value)
        {
            try
            {
                return Get(key);
            }
            catch (KeyNotFoundException)
            {
                return value;
            }
        }

        public string this[string key]
        {
            get { return Get(key); }
            set { Set(key, value); }
        }

        #region Xref
        /// <summary>
        /// Stores in Cfg the list of references read from an opened drawing.
        /// </summary>
        public void AddReadXrefs(CadFileEntry CadFileEntry, IEnumerable<XrefEntry> ReadXrefs)
        {
            _ReadXrefsData.Add(CadFileEntry, ReadXrefs);
        }

        public IEnumerable<XrefEntry> PopReadXrefs(CadFileEntry CadFileEntry)
        {
            // Throws KeyNotFoundException if nothing was stored for this entry; after removal the
            // same entry can be added again.
            IEnumerable<XrefEntry> readXrefs = _ReadXrefsData[CadFileEntry];
            _ReadXrefsData.Remove(CadFileEntry);
            return readXrefs;
        }

        #endregion Xref
        public string GetSavePath(CadFileEntry CadFileEntry)
        {
            return CadFileEntry.PathName;
        }

        public string GetBindPath(CadFileEntry CadFileEntry)
        {
            if (System.IO.Path.IsPathRooted(BindTargetPath))
            {
                var bindPath = Path.Combine(BindTargetPath, CadFileEntry.FileName);
                // When the combined path is the source, in any letter case or spelling, the
                // extension is changed so the bind never overwrites the original, e.g. C:\a\x.dwg
                // becomes C:\a\x.RefMan.Bind.dwg.
                if (string.Equals(Path.GetFullPath(bindPath), Path.GetFullPath(CadFileEntry.PathName), System.StringComparison.OrdinalIgnoreCase))
                {
                    bindPath = Path.ChangeExtension(bindPath, ".RefMan.Bind.dwg");
                }

                return bindPath;
            }
            else
            {
                // Relative target, e.g. DirectoryName C:\p, BindTargetPath .\_RefMan_bind and
                // FileName x.dwg give C:\p\.\_RefMan_bind\x.dwg; no clash check is made here.
                return Path.Combine(CadFileEntry.DirectoryName, BindTargetPath, CadFileEntry.FileName);
            }
        }
    }
}
