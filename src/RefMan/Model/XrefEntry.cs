using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace Brimeto.RefMan.Model
{
    /// <summary>
    /// One external reference of the drawing, with its current path and the new name and directory
    /// it will get after processing.
    /// </summary>
    internal class XrefEntry : INotifyPropertyChanged
    {

        private string _NewDirectoryName;
        private string _NewFileName;
        private string _DwgDirectory;
        private string _NodeName;
        private string _PathName;
        private string _BlockTableRecordName;
        private bool _Delete;
        private bool _Bind;

        /// <summary>
        /// Notification about update of public properties
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged is not null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The directory to which to rename the file. Can be an absolute path or a relative one.
        /// </summary>
        public string NewDirectoryName
        {
            get
            {
                return _NewDirectoryName;
            }
            set
            {
                // Every derived property is notified, since NewPathName, Found and the Resulting
                // paths all depend on this value.
                if (!string.Equals(_NewDirectoryName, value))
                {
                    _NewDirectoryName = value;
                    OnPropertyChanged(nameof(NewDirectoryName));
                    OnPropertyChanged(nameof(NewPathName));
                    OnPropertyChanged(nameof(Found));
                    OnPropertyChanged(nameof(ResultingDirectoryName));
                    OnPropertyChanged(nameof(ResultingPathName));
                }
            }
        }

        /// <summary>
        /// The file name to which to rename the file. Can be just a filename, or a filename with extension.
        /// </summary>
        public string NewFileName
        {
            get
            {
                return _NewFileName;
            }
            set
            {
                if (!string.Equals(_NewFileName, value))
                {
                    _NewFileName = value;
                    OnPropertyChanged(nameof(NewFileName));
                    OnPropertyChanged(nameof(NewPathName));
                    OnPropertyChanged(nameof(Found));
                    OnPropertyChanged(nameof(ResultingDirectoryName));
                    OnPropertyChanged(nameof(ResultingPathName));
                }
            }
        }

        /// <summary>
        /// The new filename to rename the Xref to.
        /// Can be an absolute path or a relative one.
        /// </summary>
        public string NewPathName
        {
            get
            {
                // Example: NewDirectoryName "..\x" and NewFileName "a.dwg" give "..\x\a.dwg".
                // Path.Combine throws if either part is null.
                return Path.Combine(NewDirectoryName, NewFileName);
            }
            set
            {
                if (!string.Equals(NewPathName, value))
                {
                    // The backing fields are written directly, so one set of notifications covers
                    // both parts instead of two rounds through the other setters.
                    _NewFileName = Path.GetFileName(value);
                    // For a bare file name this yields an empty directory, which
                    // ResultingDirectoryName then resolves against DwgDirectory.
                    _NewDirectoryName = Path.GetDirectoryName(value);
                    OnPropertyChanged(nameof(NewDirectoryName));
                    OnPropertyChanged(nameof(NewFileName));
                    OnPropertyChanged(nameof(NewPathName));
                    OnPropertyChanged(nameof(Found));
                    OnPropertyChanged(nameof(ResultingDirectoryName));
                    OnPropertyChanged(nameof(ResultingPathName));
                }
            }
        }

        /// <summary>
        /// The directory where the drawing file is
        /// </summary>
        public string DwgDirectory
        {
            get
            {
                return _DwgDirectory;
            }
            private set
            {
                if (!string.Equals(_DwgDirectory, value))
                {
                    _DwgDirectory = value;
                    OnPropertyChanged(nameof(ResultingDirectoryName));
                    OnPropertyChanged(nameof(ResultingPathName));
                    OnPropertyChanged(nameof(Found));
                    OnPropertyChanged(nameof(ExplorerPath));
                    OnPropertyChanged(nameof(DwgDirectory));
                }
            }
        }

        /// <summary>
        /// The layer in AutoCAD's Object Browser under which to display this reference
        /// </summary>
        public string NodeName
        {
            get
            {
                return _NodeName;
            }
            private set
            {
                if (!string.Equals(_NodeName, value))
                {
                    _NodeName = value;
                    OnPropertyChanged(nameof(NodeName));
                }
            }
        }

        /// <summary>
        /// The original file path as retrieved from AutoCAD. -- this is the "current" path to reference
        /// </summary>
        public string PathName
        {
            get
            {
                return _PathName;
            }
            private set
            {
                if (!string.Equals(_PathName, value))
                {
                    _PathName = value;
                    OnPropertyChanged(nameof(FileName));
                    OnPropertyChanged(nameof(DirectoryName));
                    OnPropertyChanged(nameof(ExplorerPath));
                    OnPropertyChanged(nameof(PathName));
                }
            }
        }

        /// <summary>
        /// The name of the Block table record - the name of the Xref as found in the base drawing
        /// </summary>
        public string BlockTableRecordName
        {
            get
            {
                return _BlockTableRecordName;
            }
            private set
            {
                if (!string.Equals(_BlockTableRecordName, value))
                {
                    _BlockTableRecordName = value;
                    OnPropertyChanged(nameof(BlockTableRecordName));
                }
            }
        }

        /// <summary>
        /// Mark the reference as deleted - e.g. no longer used in the processing
        /// </summary>
        public bool Delete
        {
            get
            {
                return _Delete;
            }
            set
            {
                if (_Delete != value)
                {
                    _Delete = value;
                    OnPropertyChanged(nameof(Delete));
                }
            }
        }

        /// <summary>
        /// Mark the reference as to be inserted after processing - e.g. the Xref will be bound into the current drawing
        /// </summary>
        public bool Bind
        {
            get
            {
                return _Bind;
            }
            set
            {
                if (_Bind != value)
                {
                    _Bind = value;
                    OnPropertyChanged(nameof(Bind));
                }
            }
        }

        /// <summary>
        /// Make Found update it's value
        /// </summary>
        public void CheckFound()
        {
            OnPropertyChanged(nameof(Found));
        }

        /// <summary>
        /// The file name that AutoCAD will provide
        /// </summary>
        public string FileName
        {
            get
            {
                return Path.GetFileName(PathName);
            }
        }

        /// <summary>
        /// The directory name AutoCAD will provide
        /// </summary>
        public string DirectoryName
        {
            get
            {
                return Path.GetDirectoryName(PathName);
            }
        }

        /// <summary>
        /// The directory name that will result after processing
        /// </summary>
        public string ResultingDirectoryName
        {
            get
            {
                // A relative NewDirectoryName is resolved against the drawing's folder. Example:
                // DwgDirectory "C:\p\dwg" with "..\ref" gives "C:\p\ref".
                if (Path.IsPathRooted(NewDirectoryName)) return NewDirectoryName;
                else return Path.GetFullPath(Path.Combine(DwgDirectory, NewDirectoryName));
            }
        }

        /// <summary>
        /// The pathname that will result after processing
        /// </summary>
        public string ResultingPathName
        {
            get
            {
                return Path.Combine(ResultingDirectoryName, NewFileName);
            }
        }

        /// <summary>
        /// True if the file this entry refers to is found (by calculating <see cref="XrefEntry.ResultingPathName"/> and checking if that file exists
        /// </summary>
        public bool Found
        {
            get
            {
                // Touches the file system on every read; CheckFound re-raises the notification so
                // bindings read the value again.
                return File.Exists(ResultingPathName);
            }
        }

        public string ExplorerPath // Explorer could work with not existing PathName with "/Select" but couldn't start without
        {
            get
            {
                // Falls back to the drawing's folder when the reference's folder does not exist,
                // so Explorer always gets a directory it can open.
                var path = this.DirectoryName;
                if (!Path.IsPathRooted(path)) path = Path.GetFullPath(Path.Combine(DwgDirectory, path)); // simplify
                if (!Directory.Exists(path)) path = DwgDirectory;
                return path;
            }
        }

        /// <summary>
        /// The parameters shadow the properties, so "this." is needed. DwgDirectory and PathName
        /// are set first because the New* values are copied from the derived FileName and
        /// DirectoryName.
        /// </summary>
        internal XrefEntry(string DwgDirectory, string PathName, string NodeName, string BlockTableRecordName)
        {
            this.DwgDirectory = DwgDirectory;
            this.NodeName = NodeName;
            this.PathName = PathName;
            this.BlockTableRecordName = BlockTableRecordName;
            this.Delete = false;
            // New references default to being bound.
            this.Bind = true;
            this.NewFileName = FileName;
            this.NewDirectoryName = DirectoryName;
        }

        /// <summary>
        /// Returns the path of <paramref name="toPath"/> relative to <paramref name="fromPath"/>.
        /// </summary>
        /// <remarks>If the file <paramref name="fromPath"/> is located in a directory deeper than the file toPath, the returned path will have ../../ patterns to move up the folder hierarchy.
        /// If both paths have different schemes, <paramref name="toPath"/> is returned unchanged.
        /// </remarks>
        /// <param name="fromPath">The path of the file to resolve the relative path from</param>
        /// <param name="toPath">The path of the file to be referenced</param>
        /// <returns>A path to reference toPath from the location of fromPath</returns>
        private static string ManagedPathRelativeTo(string fromPath, string toPath)
        {
            // Without a base path nothing can be made relative, so the target is kept as given.
            if (string.IsNullOrWhiteSpace(fromPath))
            {
                return toPath;
            }
            if (string.IsNullOrWhiteSpace(toPath))
            {
                return ".";
            }

            // Both paths must be absolute, since a relative string makes the Uri constructor
            // throw.
            var fromUri = new Uri(fromPath);
            var toUri = new Uri(toPath);
            if (fromUri.Scheme != toUri.Scheme)
            {
                // path can't be made relative.
                return toPath;
            }

            // A trailing separator on fromPath makes it count as a directory. Example: "C:\p\dwg\"
            // to "C:\p\ref\" gives "../ref/".
            var relativeUri = fromUri.MakeRelativeUri(toUri);
            string relativePath;
            if (relativeUri.IsAbsoluteUri)
                relativePath = relativeUri.LocalPath + Uri.UnescapeDataString(relativeUri.Fragment);
            else
                relativePath = Uri.UnescapeDataString(relativeUri.ToString());
            // Uri output uses '/', so file paths are converted back to the platform separator.
            if (toUri.Scheme.ToUpperInvariant() == "FILE")
            {
                relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }
            return relativePath;
        }

        public void MakePathRelative()
        {
            // construct a 'from path' from the DwgDirectory as a directory
            string fromPath = $"{DwgDirectory}{Path.DirectorySeparatorChar}";
            // Both sides end in a separator so the result is directory-to-directory; a file name
            // here would drop its last segment from the relative path.
            string toPath = $"{ResultingDirectoryName}{Path.DirectorySeparatorChar}";
            var relativeDir = ManagedPathRelativeTo(fromPath, toPath);
            // reset ResultingPath
            NewPathName = Path.Combine(relativeDir, NewFileName);
        }
    }
}
