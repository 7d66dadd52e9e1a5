using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using NLog;
using Brimeto.AuthAPI;
using System.Reflection;

namespace Brimeto.RefMan.Model
{
	class Model : System.ComponentModel.INotifyPropertyChanged
	{
		private static Lazy<Logger> _logger = new Lazy<Logger>(CMLLoggerManager.ClassLogger);
		public static Logger Logger { get { return _logger.Value; } }
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		CadFileDataManager cadFileDataManager = new CadFileDataManager();
		/// <summary>
		/// Replacing the manager also announces FilesToEdit, because that property reads the
		/// manager's Entries.
		/// </summary>
		CadFileDataManager CadFileDataManager
		{
			get => cadFileDataManager;
			set
			{
				if (object.Equals(cadFileDataManager, value))
					return;
				cadFileDataManager = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(FilesToEdit)));
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(CadFileDataManager)));
			}
		}
		/// <summary>
		/// The same Cfg is passed to every CadFileProcess created here, so the xrefs read from the
		/// files and the options used for writing live in one object; replacing it announces the
		/// two xref collections read through it.
		/// </summary>
		Processes.CadFileProcessCfg cfg = new Processes.CadFileProcessCfg(new XrefDataManager());
		public Processes.CadFileProcessCfg Cfg
		{
			get => cfg;
			private set
			{
				if (object.Equals(cfg, value))
					return;
				cfg = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(XrefEntries)));
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(XrefEntriesSimple)));
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(Cfg)));
			}
		}
		/// <summary>
		/// Starts at Authorising. The setter is private, and AuthorisationTaskFinished is the only
		/// place that moves it, to Ready or NotAuthorised; OperationsAvailable depends on it.
		/// </summary>
		RefManStatus status = RefManStatus.Authorising;
		public RefManStatus Status
		{
			get => status;
			private set
			{
				if (status == value)
					return;
				status = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(OperationsAvailable)));
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(Status)));
			}
		}
		LeaseManager appInfo;
		public LeaseManager AppInfo
		{
			get => appInfo;
			private set
			{
				if (object.Equals(appInfo, value))
					return;
				appInfo = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(AppInfo)));
			}
		}
		private void AuthorisationTaskFinished(object sender = null, EventArgs e = null)
		{
			if (AppInfo.LeaseState.MayUse) 
				Status = RefManStatus.Ready;
			else
				Status = RefManStatus.NotAuthorised;
		}
		/// <summary>
		/// Queue handlers are attached before AppInfo is created. The product settings record the
		/// running version and reset DocumentationShown to null on each construction.
		/// </summary>
		public Model()
		{
			Logger.Trace("Creating");
			ProcessQueue.PropertyChanged += ProcessQueue_PropertyChanged;
			ProcessQueue.ToDoQueue.CollectionChanged += ToDoQueue_CollectionChanged;
			ProcessQueue.DoneQueue.CollectionChanged += DoneQueue_CollectionChanged;
			AppInfo = UserStatus.Status.LeaseManagerFromAssembly("RefMan", Assembly.GetExecutingAssembly(), "{\"e\":\"AQAB\",\"kid\":\"product_YOUR-PRODUCT-ID\",\"kty\":\"RSA\",\"n\":\"m9NVgT0FPY57i83UKzAyyX0CB85ThQ3yWPpeWo7Zj5-fDBSl4nfx3mxnwDlsTnKnqE_gRKvZSsFRchEmwdH_aqG0saEFcpeibLYIOVVO45H3KV7d_RaIXZHQBLcs-Q1kUFqzKwFc6FB_cV7dMbw3cJRI61ah1NS5oX0-eco2LTwiVV62cSI9uyBjUC-cWYHhdkZXd6sygUhfqf4TTvTLZ6MUVA2FfKSL39GLEtMnhHtfjqck2FuAxJgtQOAAtccK_-ehI41OB3lTTIvjaBtp0tgII0ZX_fen5k4pdrEQxckiu-0m4Zvmwgwq089zRe2Gc4nx8VRoefZDZk4YCK1Udh2GSvD1RJ0uP2TbF1EywMuVyK5AEOIHnGLB5DFGfCo6-Y0N3j_pmKq2SwL6IG3GuwmdiCy5U-1hMnoPU28mUxQiIxeFyR75atM8dHdrhFwK2CGAV8QbJeMwRy435hk6QCuBgoaGREc9rvR6AmM-xYTapTnRXHguGvZARcizYv7hLeQlZrx1wTb8wn7aR5CqyI9MzL1XLyuFUe2YySfpXNLVMrcTePiZRMO-CHzy7QpJUJWsaZZKcokj3nd3DxPWM4y3vG2e0ttiuVTwjKkyEWt3oNjg9jMwT1JYESVypBfCPj0ryW-sgx7kWXlm5ZqVAent9OuiEhDNkI4pGuT1pzk\"}", true);
			AppInfo.PropertyChanged += AppInfo_PropertyChanged;
			var settings = AppInfo.Settings;
			settings.SetProductSetting("Version", AppInfo.Version);
			settings.SetProductSetting("DocumentationShown", null);
		}
		private void AppInfo_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// LeaseState changes raised before LicenseChecked is true are ignored, so Status stays
			// Authorising until a change arrives after the check.
			if(e.PropertyName == "LeaseState" && AppInfo.LicenseChecked)
			{
				AuthorisationTaskFinished();
			}
		}

		public void StartOverWithFiles()
		{
			Restart();
		}

		public RefManOperation SelectedOperation
		{
			get => selectedOperation;
			set
			{
				if (selectedOperation == value)
				{
					return;
				}

				RefManOperation oldValue = SelectedOperation;
				selectedOperation = value;
				RefManOperation newValue = SelectedOperation;
				OnSelectedOperationChanged(oldValue, newValue);
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(SelectedOperation)));
			}
		}

		/// <summary>
		/// Leaving Results for any other step triggers Restart. Restart sets None itself, which
		/// does not recurse, because the old value seen by that inner set is no longer Results.
		/// </summary>
		void OnSelectedOperationChanged(RefManOperation oldValue, RefManOperation newValue)
		{
			if (oldValue != newValue)
			{
				if (oldValue == RefManOperation.Results)
				{
					Restart();
				}
			}
		}

		public ObservableCollection<XrefEntry> XrefEntries { get => Cfg.XrefDataManager.XrefEntries; }
		public ObservableCollection<XrefEntry> XrefEntriesSimple { get => Cfg.XrefDataManager.XrefEntriesSimple; }
		RefManOperation selectedOperation = RefManOperation.AddFiles;
		private void ToDoQueue_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if (ProcessQueue.ToDoQueue.Count == 0)
			{
				if (SelectedOperation == RefManOperation.Waiting)
				{
					SelectedOperation = RefManOperation.Results;
					// For each conflicting process the file path is written, then one tab-indented
					// line per layer with the names it clashed with, e.g. a layer WALLS with A and
					// B gives "WALLS: A, B", and a blank line; the file is then opened through the
					// shell.
					List<CadFileProcess> bindInsertLayerConflicts = ProcessQueue.DoneQueue.Where(cfp => cfp.Result == CadFileProcess.OperationStatus.BindInsertLayerConflict).ToList();
					if (bindInsertLayerConflicts.Count > 0)
					{
						// write the layer conflicts to a text file and open it
						String logFile = System.IO.Path.GetTempFileName() + ".txt";
						System.IO.StreamWriter output = new System.IO.StreamWriter(logFile);
						foreach (var cfp in bindInsertLayerConflicts)
						{
							output.WriteLine(cfp.CadFileEntry.PathName);
							foreach (var conflictingLayer in cfp.DuplicatedLayers.Keys)
							{
								output.WriteLine(String.Format("\t{0}: {1}", conflictingLayer, String.Join(", ", cfp.DuplicatedLayers[conflictingLayer])));
							}
							output.WriteLine();
						}
						output.Close();
						var startInfo = new System.Diagnostics.ProcessStartInfo(logFile)
						{
							UseShellExecute = true
						};
						System.Diagnostics.Process.Start(startInfo);
					}
				}
			}
		}

		// Add the files again
		private void Restart()
		{
			Cfg.XrefDataManager.Clear();
			CadFileDataManager.Clear();
			ProcessQueue.ToDoQueue.Clear();
			List<String> toReProcess = new List<string>();
			foreach (CadFileProcess cfp in ProcessQueue.DoneQueue)
			{
				toReProcess.Add(cfp.CadFileEntry.PathName);
			}
			ProcessQueue.DoneQueue.Clear();
			SelectedOperation = RefManOperation.None;
			AddFiles(toReProcess.ToArray());
		}

		private void ProcessQueue_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Forwards ProcessQueue's Working changes as OperationsAvailable, because that
			// property reads ProcessQueue.Working.
			if (e.PropertyName == "Working")
			{
				PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("OperationsAvailable"));
			}
		}

		// Whenever a reading process finishes, collect the xrefs and the file entry it found
		private void DoneQueue_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Only if NEW items are added
			if(e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
			{
				// Only processes with the Read flag contribute, so write-pass results are ignored
				// here. An error is logged per process, and the remaining new items are still
				// handled; Remove and Clear actions are ignored.
				foreach(CadFileProcess cfp in e.NewItems)
				{
					// Take Xrefs from CadFileProcess
					if (cfp.Operations.HasFlag(CadFileOperations.Read))
					{
						try
						{
							foreach (XrefEntry xrefInFile in Cfg.PopReadXrefs(cfp.CadFileEntry))
							{
								Cfg.XrefDataManager.GetCreateXrefEntry(xrefInFile);
							}
							CadFileDataManager.GetCreateEntry(cfp.CadFileEntry);
						}
						catch(Exception ex)
						{
							Logger.Error(ex, "Issue processing collection change");
						}
					}
				}
			}
		}
		public ProcessQueue ProcessQueue
		{
			get => processQueue;
			private set
			{
				if (object.Equals(processQueue, value))
				{
					return;
				}

				processQueue = value;
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(OperationsAvailable)));
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(ProcessQueue)));
			}
		}

		/// <summary>
		/// Example: Status Ready with an idle queue gives true; during Authorising or while the
		/// queue works, it gives false.
		/// </summary>
		public bool OperationsAvailable => Status == RefManStatus.Ready && !ProcessQueue.Working;

		ProcessQueue processQueue = new ProcessQueue();

		public ObservableCollection<CadFileEntry> FilesToEdit => CadFileDataManager.Entries;
		/// <summary>
		/// The extension test ignores case, so a.DWG and a.dwg both pass and other files are
		/// dropped. Each file gets its own Read process sharing Cfg, and the first queued file
		/// moves the selection off AddFiles.
		/// </summary>
		public void AddFiles(String[] addedFiles)
		{
			IList<String> dwgFiles = new List<string>();
			foreach (var file in addedFiles)
			{
				if (System.IO.Path.GetExtension(file).ToUpperInvariant() == ".DWG")
					dwgFiles.Add(file);
			}
			foreach(var file in dwgFiles)
			{
				CadFileProcess cfp = new CadFileProcess(new CadFileEntry(file), CadFileOperations.Read, Cfg);
				ProcessQueue.ToDoQueue.Add(cfp);
				if(SelectedOperation == RefManOperation.AddFiles)
					SelectedOperation = RefManOperation.None;
			}
		}

		/// <summary>
		/// Does nothing unless OperationsAvailable. Read-only processes are removed from DoneQueue
		/// first, so when the pass ends it holds the write-pass results;
		/// DoneQueue_CollectionChanged ignores these removals.
		/// </summary>
		public void ProcessRefManOperation()
		{
			if (!OperationsAvailable) 
				return;
			List<CadFileProcess> removeFromDone = new List<CadFileProcess>();
			foreach(CadFileProcess cfp in ProcessQueue.DoneQueue)
			{
				if (cfp.Operations == CadFileOperations.Read) removeFromDone.Add(cfp);
			}
			foreach(var cfp in removeFromDone)
			{
				ProcessQueue.DoneQueue.Remove(cfp);
			}
			CadFileOperations operations = CadFileOperations.None;
			// Example: Bind with purging on gives BindXrefs | Purge | DeleteXrefs | Write, and any
			// other selection still deletes xrefs and writes. CadFileProcess runs the flags in
			// ascending order, whatever order they are set in here.
			if (SelectedOperation == RefManOperation.Bind)
				operations |= CadFileOperations.BindXrefs;
			else if (SelectedOperation == RefManOperation.Rename)
				operations |= CadFileOperations.RenameXrefs;
			if(Cfg.PurgeFiles)
				operations |= CadFileOperations.Purge;
			operations |= CadFileOperations.DeleteXrefs;
			operations |= CadFileOperations.Write;
			SelectedOperation = RefManOperation.Waiting;
			// FilesToEdit is copied before queueing. The usage counters grow by one execution and
			// by the number of files.
			List<CadFileEntry> toProcess = new List<CadFileEntry>(FilesToEdit);
			this.AppInfo.LocalExecutions += 1;
			this.AppInfo.LocalFilesProcessed += toProcess.Count;
			foreach (CadFileEntry cfe in toProcess)
			{
				CadFileProcess cfp = new CadFileProcess(cfe, operations, Cfg);
				ProcessQueue.ToDoQueue.Add(cfp);
			}
		}
		public void RetryProcess(CadFileProcess cfp)
		{
			// SetupRetry must run before queueing, so the process starts again from NotFinished
			// with DoneWorking cleared.
			cfp.SetupRetry();
			ProcessQueue.ToDoQueue.Add(cfp);
		}
		public void MakeXRefPathsRelative()
		{
			foreach (XrefEntry xe in Cfg.XrefDataManager.XrefEntries)
			{
				xe.MakePathRelative();
			}
		}
		public void SearchReplaceXrefPath(string searchReplaceOldText, string searchReplaceNewText)
		{
			// Both texts must be non-empty. The replacement is a plain, case-sensitive substring
			// replace on NewPathName of each entry.
			if (String.IsNullOrEmpty(searchReplaceOldText) || String.IsNullOrEmpty(searchReplaceNewText)) return;
			foreach(XrefEntry xe in Cfg.XrefDataManager.XrefEntries)
			{
				xe.NewPathName = xe.NewPathName.Replace(searchReplaceOldText, searchReplaceNewText);
			}
		}

		protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
		{
			PropertyChanged?.Invoke(this, eventArgs);
		}
	}
}
