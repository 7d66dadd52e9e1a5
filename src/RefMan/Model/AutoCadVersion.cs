using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Brimeto.RefMan.Model
{
    /// <summary>
    /// Encapsulates a version specification for an AutoCAD drawing file.
    /// </summary>
    public sealed class AutoCadVersion
    {
        /// <summary>
        /// Target file format for saving; only meaningful when ReadFromDwg is false.
        /// </summary>
        public DwgVersion DwgVersion
        {
            get
            {
                // AsInDwg carries no format of its own, so callers must check ReadFromDwg before
                // reading this.
                if (ReadFromDwg) throw new InvalidOperationException("AsInDwg cannot be converted to DwgVersion.");
                return _DwgVersion;
            }
            private set
            {
                _DwgVersion = value;
            }
        }
        private DwgVersion _DwgVersion;

        /// <summary>
        /// True only for AsInDwg, which keeps each drawing's own format.
        /// </summary>
        public bool ReadFromDwg { get; private set; }

        // This constructor is only used for generating the static AsInDwg 
        // class field below; all instances are generated here because they use a 
        // private constructor, preventing them from being constructed any other way.
        private AutoCadVersion()
        {
            this.ReadFromDwg = true;
        }

        private AutoCadVersion(DwgVersion DwgVersion)
        {
            this.ReadFromDwg = false;
            this.DwgVersion = DwgVersion;
        }

        // Field descriptions appear once, with their primary assignment.
        // Subsequent assignments use references to the XML documentation.

        /// <summary>Reads the version from the Dwg</summary>
        public static readonly AutoCadVersion AsInDwg = new AutoCadVersion();

        /// <see cref="AsInDwg"/>
        /// <summary><para>
        /// Saves in AC1015 file format.
        /// </para></summary>
        public static readonly AutoCadVersion AutoCad2000 = new AutoCadVersion(DwgVersion.AC1015);

        /// <see cref="AsInDwg"/>
        /// <summary><para>
        /// Saves in AC1018 file format.
        /// </para></summary>
        public static readonly AutoCadVersion AutoCad2004 = new AutoCadVersion(DwgVersion.AC1018);

        /// <see cref="AsInDwg"/>
        /// <summary><para>
        /// Saves in AC1021 file format.
        /// </para></summary>
        public static readonly AutoCadVersion AutoCad2007 = new AutoCadVersion(DwgVersion.AC1021);

        /// <see cref="AsInDwg"/>
        /// <summary><para>
        /// Saves in AC1024 file format.
        /// </para></summary>
        public static readonly AutoCadVersion AutoCad2010 = new AutoCadVersion(DwgVersion.AC1024);

        /// <see cref="AsInDwg"/>
        /// <summary><para>
        /// Saves in AC1027 file format.
        /// </para></summary>
        public static readonly AutoCadVersion AutoCad2013 = new AutoCadVersion(DwgVersion.AC1027);

        /// <see cref="AsInDwg"/>
        /// <summary><para>
        /// Saves in AC1032 file format.
        /// </para></summary>
        public static readonly AutoCadVersion AutoCad2018 = new AutoCadVersion(DwgVersion.AC1032);

        /// <summary>Converts "2000", "2004", "2007", "2010", "2013" or "2018" into an instance of this <see cref="AutoCadVersion"/>; any other value gives <see cref="AsInDwg"/>.</summary>
        /// <param name="version">The file format version in question.</param>
        /// <returns>An instance of this <see cref="AutoCadVersion"/> corresponding to the supplied <paramref name="version"/>.</returns>
        public static AutoCadVersion FromString(string version)
        {
                 // Exact, case-sensitive match, so "2018 " or null fall through to AsInDwg.
                 if (string.Equals(version, "2000")) return AutoCad2000;
            else if (string.Equals(version, "2004")) return AutoCad2004;
            else if (string.Equals(version, "2007")) return AutoCad2007;
            else if (string.Equals(version, "2010")) return AutoCad2010;
            else if (string.Equals(version, "2013")) return AutoCad2013;
            else if (string.Equals(version, "2018")) return AutoCad2018;
            else                                     return AsInDwg;
        }
    }
}
