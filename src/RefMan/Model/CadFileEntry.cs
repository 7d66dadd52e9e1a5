/*
 * Holds one drawing's full path and works out its file name and folder from it, raising
 * PropertyChanged so bound views refresh. The path is set only in the constructor. FileName and
 * DirectoryName are computed on each read, so their change notices are sent together with
 * PathName's.
 */
using System.ComponentModel;
using System.IO;

namespace Brimeto.RefMan.Model
{
    class CadFileEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName) 
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public CadFileEntry(string PathName)
        {
            this.PathName = PathName;
        }

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string pathName;

        public string PathName 
        { 
            get => this.pathName;
            private set
            {
                // The ordinal compare skips the notices when the same path is set again. Because
                // pathName starts null, a non-null path given at construction raises all three.
                if (string.Equals(this.pathName, value, System.StringComparison.Ordinal)) return;

                this.pathName = value;

                this.OnPropertyChanged(nameof(this.FileName));
                this.OnPropertyChanged(nameof(this.DirectoryName));
                this.OnPropertyChanged(nameof(this.PathName));
            }
        }

        /// <summary>
        /// For C:\Dwg\Plan.dwg this gives Plan.dwg, and DirectoryName gives C:\Dwg.
        /// </summary>
        public string FileName 
        { 
            get 
            {
                if (this.PathName == null) return null;
                return Path.GetFileName(this.PathName);
            }
        }

        public string DirectoryName
        {
            get 
            {
                if (this.PathName == null) return null;
                return Path.GetDirectoryName(this.PathName);
            }
        }
    }
}
