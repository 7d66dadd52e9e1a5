/*
 * Serves as the WPF view model for the reference manager window: it owns one Model instance and
 * exposes its state and a set of commands to bindings. Screen visibility strings are derived from
 * the model's SelectedOperation and Status, and ModelPropertyChanged re-raises notifications for
 * those derived values when the model reports a relevant change. Commands are built once in the
 * constructor; most forward to Model methods or open file and folder dialogs that edit the
 * selected XrefEntry items in place. A two-second DispatcherTimer polls the cross-reference
 * entries while the bind or rename screen is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Brimeto.AuthAPI;
using Brimeto.AuthAPI.View;
using Brimeto.RefMan.Model;

namespace Brimeto.RefMan.ModelView
{
    /// <summary>
    /// Bindings see this object only through its PropertyChanged event, so every derived property
    /// must be announced by name whenever one of its inputs changes, either here or in
    /// ModelPropertyChanged.
    /// </summary>
    internal class DataEntry : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region DispatcherTimer

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private DispatcherTimer _timer;

        /// <summary>
        /// Polling timer created and started in the constructor; its Tick runs on the dispatcher
        /// thread, so the entries it touches can be read and updated without marshalling.
        /// </summary>
        private DispatcherTimer timer
        {
            get => _timer;
            set
            {
                if (Equals(_timer, value))
                    return;

                _timer = value;
                OnPropertyChanged(nameof(timer));
            }
        }

        /// <summary>
        /// Runs every two seconds, but does work only when the bind or rename screen is visible,
        /// because those are the screens that list the cross-reference entries. CheckFound is
        /// called on every item of both XrefEntries and XrefEntriesSimple; with any other screen
        /// shown, each tick returns without touching the entries.
        /// </summary>
        private void timer_tick(object sender, EventArgs e)
        {
            // Compares against the exact strings produced by BoolToVisibility, so this test
            // depends on that helper returning "Visible".
            if (BindOperationScreenVisibility == "Visible" || RenameOperationScreenVisibility == "Visible")
            {
                foreach (var item in Model.XrefEntries)
                    item.CheckFound();
                foreach (var item in Model.XrefEntriesSimple)
                    item.CheckFound();
            }
        }

        #endregion
        #region ProcessQueue

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ProcessQueue _processQueue;

        /// <summary>
        /// Wrapper built in the constructor around Model.ProcessQueue; the view binds to this
        /// wrapper rather than to the model's queue directly.
        /// </summary>
        public ProcessQueue ProcessQueue
        {
            get => _processQueue;
            private set
            {
                if (Equals(_processQueue, value))
                    return;

                _processQueue = value;
                OnPropertyChanged(nameof(ProcessQueue));
            }
        }

        /// <summary>
        /// Any property change inside the wrapped queue is forwarded as a change of the whole
        /// ProcessQueue property, whatever property name the queue reported, so bindings whose path
        /// starts at ProcessQueue re-read it.
        /// </summary>
        private void ProcessQueue_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProcessQueue"));
        }

        #endregion
        #region DataEntry.Search/Replace
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _searchReplaceNewText;

        /// <summary>
        /// Replacement text for the path search/replace; the SearchReplaceXrefPath command reads it
        /// at execution time, not when the command is built.
        /// </summary>
        public string SearchReplaceNewText
        {
            get => _searchReplaceNewText;
            set
            {
                // Ordinal comparison, so a change that only alters letter case still counts as a
                // change and is announced.
                if (string.Equals(_searchReplaceNewText, value, StringComparison.Ordinal))
                    return;
                _searchReplaceNewText = value;
                OnPropertyChanged(nameof(SearchReplaceNewText));
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _searchReplaceOldText;

        /// <summary>
        /// Text to look for in the cross-reference paths; passed as the first argument to
        /// Model.SearchReplaceXrefPath together with SearchReplaceNewText.
        /// </summary>
        public string SearchReplaceOldText
        {
            get => _searchReplaceOldText;
            set
            {
                if (string.Equals(_searchReplaceOldText, value, StringComparison.Ordinal))
                    return;
                _searchReplaceOldText = value;
                OnPropertyChanged(nameof(SearchReplaceOldText));
            }
        }

        #endregion
        #region DataEntry.SelectedDwgVersion

        /// <summary>
        /// Maps between the version setting in Model.Cfg and an entry of DwgVersions, whose first
        /// entry stands for keeping the version found in the drawing. DwgVersions is filled at the
        /// end of the constructor, so this property can only be read after construction.
        /// </summary>
        public string SelectedDwgVersion
        {
            get
            {
                // When the setting says to read the version from the drawing, the first list entry
                // is shown; otherwise the first entry whose parsed version equals the configured
                // one is chosen, and null comes back if none matches.
                if (Model.Cfg.AutoCadVersion.ReadFromDwg)
                    return DwgVersions.First();
                else
                    return DwgVersions.FirstOrDefault(v => AutoCadVersion.FromString(v) == Model.Cfg.AutoCadVersion);
            }
            // The first list entry is stored as AutoCadVersion.AsInDwg and any other entry is
            // parsed, e.g. selecting "2013" stores AutoCadVersion.FromString("2013"). No equality
            // check is made, so reselecting the same value writes the setting and notifies again.
            set
            {
                //store in settings
                if (String.Equals(value, DwgVersions.First()))
                    Model.Cfg.AutoCadVersion = AutoCadVersion.AsInDwg;
                else
                    Model.Cfg.AutoCadVersion = AutoCadVersion.FromString(value);

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDwgVersion)));
                OnPropertyChanged(nameof(SelectedDwgVersion));
            }
        }

        #endregion
        #region Automatic Centralized CanExecute Logic
        /// <summary>
        /// Bridges the model's change notifications to this view model's derived properties; it is
        /// subscribed to the model in the constructor.
        /// </summary>
        private void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change of SelectedOperation or Status can flip any of the seven screen
            // visibilities, so all of them are announced together rather than working out which
            // ones actually changed.
            if (new string[] { nameof(Model.SelectedOperation), nameof(Model.Status) }.Contains(e.PropertyName))
            {
                foreach (var item in new string[] { nameof(SelectOperationScreenVisibility), nameof(BindOperationScreenVisibility), nameof(RenameOperationScreenVisibility), nameof(UpdateScreenVisibility), nameof(AddFilesScreenVisibility), nameof(WaitingScreenVisibility), nameof(ResultsScreenVisibility) })
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(item));
                }
            }
            // Status and OperationsAvailable have pass-through properties of the same name here,
            // so the model's property name can be reused as is.
            if (new string[] { nameof(Model.Status), nameof(Model.OperationsAvailable) }.Contains(e.PropertyName))
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName));
            // Runs for every model change, whatever its name, so OperationsAvailable is re-read
            // even when the model reports an unrelated property.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Model.OperationsAvailable)));
        }

        /// <summary>
        /// Returns the strings the views bind to for visibility, "Visible" for true and "Collapsed"
        /// for anything else.
        /// </summary>
        private string BoolToVisibility(bool value)
        {
            if (value == true)
                return "Visible";
            else
                return "Collapsed";
        }

        /// <summary>
        /// Hides the operation screens while updates are available or work is running. Example:
        /// SelectedOperation is Bind and Status is Working, so true becomes false and the bind
        /// screen collapses.
        /// </summary>
        private bool OperationFilter(bool value)
        {
            return value && Model.Status != RefManStatus.UpdatesAvailable && Model.Status != RefManStatus.Working;
        }

        /// <summary>
        /// Shown when no operation is chosen yet, subject to OperationFilter like the add-files,
        /// bind and rename screens.
        /// </summary>
        public string SelectOperationScreenVisibility
        {
            get
            {
                var value = Model.SelectedOperation == RefManOperation.None;
                value = OperationFilter(value);
                return BoolToVisibility(value);
            }
        }

        public string AddFilesScreenVisibility
        {
            get
            {
                var value = Model.SelectedOperation == RefManOperation.AddFiles;
                value = OperationFilter(value);
                return BoolToVisibility(value);
            }
        }

        public string BindOperationScreenVisibility
        {
            get
            {
                var value = Model.SelectedOperation == RefManOperation.Bind;
                value = OperationFilter(value);
                return BoolToVisibility(value);
            }
        }

        public string RenameOperationScreenVisibility
        {
            get
            {
                var value = Model.SelectedOperation == RefManOperation.Rename;
                value = OperationFilter(value);
                return BoolToVisibility(value);
            }
        }

        /// <summary>
        /// Depends only on Status and skips OperationFilter, so it can show while an operation
        /// screen is hidden for UpdatesAvailable.
        /// </summary>
        public string UpdateScreenVisibility
        {
            get
            {
                var value = Model.Status == RefManStatus.UpdatesAvailable;
                return BoolToVisibility(value);
            }
        }

        /// <summary>
        /// Like ResultsScreenVisibility, this depends only on SelectedOperation and skips
        /// OperationFilter, so it stays visible while Status is Working.
        /// </summary>
        public string WaitingScreenVisibility
        {
            get
            {
                var value = Model.SelectedOperation == RefManOperation.Waiting;
                return BoolToVisibility(value);
            }
        }

        public string ResultsScreenVisibility
        {
            get
            {
                var value = Model.SelectedOperation == RefManOperation.Results;
                return BoolToVisibility(value);
            }
        }

        #endregion
        /// <summary>
        /// The field initializer has already created the Model before this body runs, so the
        /// lambdas and the subscriptions below can use Model directly.
        /// </summary>
        public DataEntry()
        {
            Logger.Trace("Creating");
            timer = new DispatcherTimer();
            timer.Tick += new EventHandler(timer_tick);
            // Two seconds between polls; the timer is started here and is never stopped anywhere
            // in this class.
            timer.Interval = new TimeSpan(0, 0, 2);
            timer.Start();

            AddFilesButtonCommand = new SimpleRelayCommand(ShowAddFilesDialog);
            MakePathsRelative = new SimpleRelayCommand((obj) => Model.MakeXRefPathsRelative());
            StartOverWithFilesButtonCommand = new SimpleRelayCommand(StartOverWithFiles);
            // The lambda reads SearchReplaceOldText and SearchReplaceNewText when the command
            // runs, so the values typed by then are the ones passed to the model.
            SearchReplaceXrefPath = new SimpleRelayCommand((obj) => Model.SearchReplaceXrefPath(SearchReplaceOldText, SearchReplaceNewText));
            SelectXrefPath = new SimpleRelayCommand(SelectXrefPathCommand);
            SelectXrefDir = new SimpleRelayCommand(SelectXrefDirCommand);
            OpenExplorer = new SimpleRelayCommand(OpenExplorerCommand);
            RetryCadFileProcess = new SimpleRelayCommand(RetryCadFileProcessCommand);
            SendCadFileProcessException = new SimpleRelayCommand(SendCadFileProcessExceptionCommand);
            CopyXrefsToClipboard = new SimpleRelayCommand((obj) =>
            {
                throw new Exception("This is a test, copy is still not implemented.");
            });

            // These two commands only change the model's SelectedOperation; the screen switch
            // follows from the notifications raised in ModelPropertyChanged.
            SelectBindButtonCommand = new SimpleRelayCommand(obj => Model.SelectedOperation = RefManOperation.Bind);
            SelectRenameButtonCommand = new SimpleRelayCommand(obj => Model.SelectedOperation = RefManOperation.Rename);
            // Unlike the other commands, this one is built with a reference to this view model
            // besides its action, which calls Model.ProcessRefManOperation.
            ProcessRefManOperation = new RefManProcessCommand(this, obj => Model.ProcessRefManOperation());

            // Subscribing before the rest of setup means model changes raised from here on reach
            // ModelPropertyChanged.
            Model.PropertyChanged += ModelPropertyChanged;
            ProcessQueue = new ProcessQueue(Model.ProcessQueue);
            ProcessQueue.PropertyChanged += ProcessQueue_PropertyChanged;
            // The first entry is the one SelectedDwgVersion treats as keeping the drawing's own
            // version; the remaining entries are parsed with AutoCadVersion.FromString.
            DwgVersions = new ObservableCollection<string>(){"Como en DWG", "2018", "2013", "2010", "2007", "2004", "2000"};
        }
        #region Model
        /// <summary>
        /// Model
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Brimeto.RefMan.Model.Model _model = new Brimeto.RefMan.Model.Model();

        /// <summary>
        /// Gets the Model property.
        /// </summary>
        public Brimeto.RefMan.Model.Model Model
        {
            // Initialised inline with a new Model, so reads through Model find an instance from
            // the start.
            get => _model;
            private set
            {
                if (Equals(_model, value))
                    return;

                // Every property computed from the model is announced, so bindings re-read them
                // against the new instance instead of keeping values from the old one.
                _model = value;
                OnPropertyChanged(nameof(AppInfo));
                OnPropertyChanged(nameof(SelectedDwgVersion));
                OnPropertyChanged(nameof(SelectOperationScreenVisibility));
                OnPropertyChanged(nameof(AddFilesScreenVisibility));
                OnPropertyChanged(nameof(BindOperationScreenVisibility));
                OnPropertyChanged(nameof(RenameOperationScreenVisibility));
                OnPropertyChanged(nameof(UpdateScreenVisibility));
                OnPropertyChanged(nameof(WaitingScreenVisibility));
                OnPropertyChanged(nameof(ResultsScreenVisibility));
                OnPropertyChanged(nameof(AddFilesDropCommand));
                OnPropertyChanged(nameof(Model));
            }
        }

        /// <summary>
        /// Gets the AppInfo property.
        /// </summary>
        public LeaseManager AppInfo => Model.AppInfo;

        /// <summary>
        /// Announced from ModelPropertyChanged after every model change.
        /// </summary>
        public bool OperationsAvailable => Model.OperationsAvailable;

        /// <summary>
        /// Announced from ModelPropertyChanged when the model reports Status.
        /// </summary>
        public RefManStatus Status => Model.Status;

        #endregion

        #region public commands
        #region AddFilesButtonCommand
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _addFilesButtonCommand;

        /// <summary>
        /// Sets and gets the AddFilesButtonCommand property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand AddFilesButtonCommand
        {
            get => _addFilesButtonCommand;
            private set
            {
                if (Equals(_addFilesButtonCommand, value))
                    return;

                _addFilesButtonCommand = value;
                OnPropertyChanged(nameof(AddFilesButtonCommand));
            }
        }

        #endregion
        #region AddFilesDropCommand
        private ICommand _AddFilesDropCommand;

        public ICommand AddFilesDropCommand
        {
            get
            {
                // Created on first read and cached in the field, so every binding that reads it
                // gets the same command unless the setter replaces it.
                return _AddFilesDropCommand ?? (_AddFilesDropCommand = new SimpleRelayCommand(HandleAddFilesDrop));
            }
            set
            {
                if (Equals(_AddFilesDropCommand, value))
                    return;

                _AddFilesDropCommand = value;
                OnPropertyChanged(nameof(AddFilesDropCommand));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AddFilesDropCommand)));
            }
        }

        /// <summary>
        /// Receives the drag-and-drop data object from the view, keeps only the dropped paths with
        /// a .dwg extension and hands them to the model in one call.
        /// </summary>
        private void HandleAddFilesDrop(object inObject)
        {
            var dataObject = inObject as IDataObject;
            if (dataObject.GetDataPresent(DataFormats.FileDrop))
            {
                var paths = (string[])dataObject.GetData(DataFormats.FileDrop);
                IList<string> newFileList = new List<string>();
                foreach (var i in paths)
                {
                    // The extension is upper-cased with invariant culture, so "plan.Dwg" is kept
                    // while "plan.dxf" and dropped folders, which have no extension, are skipped.
                    if (Path.GetExtension(i).ToUpperInvariant() == ".DWG")
                        newFileList.Add(i);
                }
                // The model is not called when nothing qualifies, e.g. a drop made only of .dxf
                // files.
                if (newFileList.Count > 0)
                {
                    Model.AddFiles(newFileList.ToArray());
                }
            }
        }
        #endregion
        #region SelectBindButtonCommand

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _selectBindButtonCommand;

        /// <summary>
        /// Sets and gets the SelectBindButtonCommand property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand SelectBindButtonCommand
        {
            get => _selectBindButtonCommand;
            private set
            {
                if (Equals(_selectBindButtonCommand, value))
                    return;

                _selectBindButtonCommand = value;
                OnPropertyChanged(nameof(SelectBindButtonCommand));
            }
        }

        #endregion
        #region SelectRenameButtonCommand

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _selectRenameButtonCommand;

        /// <summary>
        /// Sets and gets the SelectRenameButtonCommand property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand SelectRenameButtonCommand
        {
            get => _selectRenameButtonCommand;
            private set
            {
                if (Equals(_selectRenameButtonCommand, value))
                    return;

                _selectRenameButtonCommand = value;
                OnPropertyChanged(nameof(SelectRenameButtonCommand));
            }
        }

        #endregion
        #region SelectVariousButtonCommand

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _selectVariousButtonCommand;

        /// <summary>
        /// Sets and gets the SelectVariousButtonCommand property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand SelectVariousButtonCommand
        {
            get => _selectVariousButtonCommand;
            private set
            {
                if (Equals(_selectVariousButtonCommand, value))
                    return;

                _selectVariousButtonCommand = value;
                OnPropertyChanged(nameof(SelectVariousButtonCommand));
            }
        }

        #endregion
        #region StartOverWithFilesButtonCommand


        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _startOverWithFilesButtonCommand;

        /// <summary>
        /// Sets and gets the StartOverWithFilesButtonCommand property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand StartOverWithFilesButtonCommand
        {
            get => _startOverWithFilesButtonCommand;
            private set
            {
                if (Equals(_startOverWithFilesButtonCommand, value))
                    return;

                _startOverWithFilesButtonCommand = value;
                OnPropertyChanged(nameof(StartOverWithFilesButtonCommand));
            }
        }

        /// <summary>
        /// Delegates to the model; any resulting screen change arrives through the model's
        /// notifications.
        /// </summary>
        private void StartOverWithFiles(object obj)
        {
            Model.StartOverWithFiles();
        }

        #endregion
        #region ProcessRefManOperation

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _processRefManOperation;

        /// <summary>
        /// Sets and gets the ProcessRefManOperation property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand ProcessRefManOperation
        {
            get => _processRefManOperation;
            private set
            {
                if (Equals(_processRefManOperation, value))
                    return;

                _processRefManOperation = value;
                OnPropertyChanged(nameof(ProcessRefManOperation));
            }
        }

        #endregion
        #region MakePathsRelative

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _makePathsRelative;

        /// <summary>
        /// Sets and gets the MakePathsRelative property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand MakePathsRelative
        {
            get => _makePathsRelative;
            private set
            {
                if (Equals(_makePathsRelative, value))
                    return;

                _makePathsRelative = value;
                OnPropertyChanged(nameof(MakePathsRelative));
            }
        }

        #endregion
        #region SearchReplaceXrefPath

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _searchReplaceXrefPath;

        /// <summary>
        /// Sets and gets the SearchReplaceXrefPath property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand SearchReplaceXrefPath
        {
            get => _searchReplaceXrefPath;
            private set
            {
                if (Equals(_searchReplaceXrefPath, value))
                    return;

                _searchReplaceXrefPath = value;
                OnPropertyChanged(nameof(SearchReplaceXrefPath));
            }
        }

        #endregion
        #region SelectXrefPath

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _selectXrefPath;

        /// <summary>
        /// Sets and gets the SelectXrefPath property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand SelectXrefPath
        {
            get => _selectXrefPath;
            private set
            {
                if (Equals(_selectXrefPath, value))
                    return;

                _selectXrefPath = value;
                OnPropertyChanged(nameof(SelectXrefPath));
            }
        }
        #endregion
        #region SelectXrefDir

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _selectXrefDir;

        /// <summary>
        /// Sets and gets the SelectXrefDir property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand SelectXrefDir
        {
            get => _selectXrefDir;
            private set
            {
                if (Equals(_selectXrefDir, value))
                    return;

                _selectXrefDir = value;
                OnPropertyChanged(nameof(SelectXrefDir));
            }
        }
        #endregion
        #region OpenExplorer

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _openExplorer;

        /// <summary>
        /// Sets and gets the OpenExplorer property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand OpenExplorer
        {
            get => _openExplorer;
            private set
            {
                if (Equals(_openExplorer, value))
                    return;

                _openExplorer = value;
                OnPropertyChanged(nameof(OpenExplorer));
            }
        }
        #endregion
        #region RetryCadFileProcess

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _retryCadFileProcess;

        /// <summary>
        /// Sets and gets the RetryCadFileProcess property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand RetryCadFileProcess
        {
            get => _retryCadFileProcess;
            private set
            {
                if (Equals(_retryCadFileProcess, value))
                    return;

                _retryCadFileProcess = value;
                OnPropertyChanged(nameof(RetryCadFileProcess));
            }
        }
        #endregion
        #region SendCadFileProcessException

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _sendCadFileProcessException;

        /// <summary>
        /// Sets and gets the SendCadFileProcessException property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand SendCadFileProcessException
        {
            get => _sendCadFileProcessException;
            private set
            {
                if (Equals(_sendCadFileProcessException, value))
                    return;

                _sendCadFileProcessException = value;
                OnPropertyChanged(nameof(SendCadFileProcessException));
            }
        }

        #endregion
        #region CopyXrefsToClipboard

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ICommand _copyXrefsToClipboard;

        /// <summary>
        /// Sets and gets the CopyXrefsToClipboard property.
        /// Changes to that property's value raise the PropertyChanged event.
        /// </summary>
        public ICommand CopyXrefsToClipboard
        {
            get => _copyXrefsToClipboard;
            private set
            {
                if (Equals(_copyXrefsToClipboard, value))
                    return;

                _copyXrefsToClipboard = value;
                OnPropertyChanged(nameof(CopyXrefsToClipboard));
            }
        }
        #endregion
        #endregion

        #region DwgVersions
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ObservableCollection<string> _dwgVersions;

        /// <summary>
        /// Gets the DwgVersions property.
        /// </summary>
        public ObservableCollection<string> DwgVersions
        {
            get => _dwgVersions;
            private set
            {
                if (Equals(_dwgVersions, value))
                    return;

                _dwgVersions = value;
                OnPropertyChanged(nameof(SelectedDwgVersion));
                OnPropertyChanged(nameof(DwgVersions));
            }
        }
        
        #endregion

        #region Commands
        /// <summary>
        /// Opens a multi-select DWG file dialog and passes all chosen paths to the model in one
        /// call.
        /// </summary>
        public void ShowAddFilesDialog(object obj)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".dwg";
            dlg.Filter = "DWG Files (*.dwg)|*.dwg";
            dlg.Multiselect = true;
            var result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool; only true (OK) adds files, while false or null
            // on cancel leaves the model as it is.
            if (result == true)
            {
                string[] filenames = dlg.FileNames;
                Model.AddFiles(filenames);
            }
        }

        /// <summary>
        /// Accepts only a CadFileProcess that has finished without success; a process still running
        /// or one that succeeded is ignored, as is any other object.
        /// </summary>
        public void RetryCadFileProcessCommand(object obj)
        {
            if (obj is CadFileProcess cadFileProcess && 
                cadFileProcess.Result != CadFileProcess.OperationStatus.NotFinished &&
                cadFileProcess.Result != CadFileProcess.OperationStatus.Success
                )
            {
                Model.RetryProcess(cadFileProcess);
            }
        }
        
        /// <summary>
        /// Same finished-and-failed test as the retry command, plus a non-null Exception, so the
        /// reporter dialog only opens when there is an exception to send.
        /// </summary>
        public void SendCadFileProcessExceptionCommand(object obj)
        {
            if (obj is CadFileProcess cadFileProcess && 
                cadFileProcess.Exception != null &&
                cadFileProcess.Result != CadFileProcess.OperationStatus.NotFinished &&
                cadFileProcess.Result != CadFileProcess.OperationStatus.Success 
                )
            {
                ReporterDialog.ReportException(cadFileProcess.Exception, null);
            }
        }

        /// <summary>
        /// Only a string naming a directory that exists is opened; any other argument does nothing.
        /// </summary>
        public void OpenExplorerCommand(object obj)
        {
            if (obj is string dirName && Directory.Exists(dirName))
            {
                // UseShellExecute lets the shell open the folder with its associated handler; a
                // directory path is not an executable that can be started directly.
                var startInfo = new ProcessStartInfo(dirName) { UseShellExecute = true };
                Process.Start(startInfo);
            }
        }

        /// <summary>
        /// Lets the user pick one DWG file and assigns it as the new path of every selected
        /// cross-reference entry.
        /// </summary>
        public void SelectXrefPathCommand(object obj)
        {
            var list = obj as IList;
            // Cast is deferred, so this query is enumerated again by Count, First and the loop
            // below, each time over the same list passed in from the view.
            var selected = list?.Cast<XrefEntry>();
            if (selected == null || selected.Count() == 0)
            {
                MessageBox.Show("Selecciona primero algunas referencias", "Comando sin selección");
                return;
            }
            //get the initial directory of the first item
            string dirName = selected.First().NewDirectoryName;
            if (!Directory.Exists(dirName))
                dirName = selected.First().DirectoryName;
            if (!Directory.Exists(dirName))
                dirName = selected.First().DwgDirectory;

            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.InitialDirectory = dirName;
            dlg.DefaultExt = ".dwg";
            dlg.Filter = "DWG Files (*.dwg)|*.dwg";
            dlg.Multiselect = false;
            var result = dlg.ShowDialog();
            if (result == true)
            {
                string fileName = dlg.FileName;
                foreach (var item in selected)
                {
                    // The rooted test is made on the old path before it is overwritten, because
                    // the dialog returns an absolute path; an entry that was relative, e.g.
                    // "..\\xref\\a.dwg", gets the new absolute path and MakePathRelative then
                    // makes it relative again.
                    if(Path.IsPathRooted(item.NewPathName))
                        item.NewPathName = fileName;
                    else
                    {
                        item.NewPathName = fileName;
                        item.MakePathRelative();
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as SelectXrefPathCommand, but with a Windows Forms folder dialog, and only the
        /// directory of each selected entry is replaced, keeping its file name.
        /// </summary>
        public void SelectXrefDirCommand(object obj)
        {
            var list = obj as IList;
            var selected = list?.Cast<XrefEntry>();
            if (selected == null || selected.Count() == 0)
            {
                MessageBox.Show("Selecciona primero algunas referencias", "Comando sin selección");
                return;
            }
            //get the initial directory of the first item
            string dirName = selected.First().NewDirectoryName;
            if (!Directory.Exists(dirName))
                dirName = selected.First().DirectoryName;
            if (!Directory.Exists(dirName))
                dirName = selected.First().DwgDirectory;

            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = dirName;
            var result = dlg.ShowDialog();
            // The Windows Forms dialog reports DialogResult rather than a nullable bool, so only
            // OK applies the chosen folder.
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                string selectedDirName = dlg.SelectedPath;
                foreach (var item in selected)
                {
                    // As with the file picker, the rooted check must precede the assignment so
                    // entries that had relative paths are turned relative again after receiving
                    // the absolute folder.
                    if (Path.IsPathRooted(item.NewPathName))
                        item.NewDirectoryName = selectedDirName;
                    else
                    {
                        item.NewDirectoryName = selectedDirName;
                        item.MakePathRelative();
                    }
                }
            }
        }
        #endregion

        #region property helpers
        /// <summary>
        /// Central helper that raises PropertyChanged with the given name; it does nothing when no
        /// handler is attached.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        /// <summary>
        /// The NLog logger is created on first use of Logger, which the constructor triggers
        /// through its first trace call.
        /// </summary>
        private static readonly Lazy<NLog.Logger> _logger = new(CMLLoggerManager.ClassLogger);

        public static NLog.Logger Logger
        {
            get
            {
                return _logger.Value;
            }
        }
    }
}
