/*
 * Runs one AutoCAD drawing through a set of flag operations on a background task, and reports
 * progress and outcome through property-change notifications. Process starts ProcessWithoutTask on
 * a pool thread. That method loads the drawing once through LoadDwg, then ChangeToNextState steps
 * CurrentOperation through the requested flags in ascending order, handing the same Database to
 * one helper per step, with Write saving it through WriteDwg. A failure is recorded in Result and
 * Exception, which makes the next ChangeToNextState end the run. SetupRetry resets the state so
 * Process can run again, and Result drives MayBeRetried and MaySendReport.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using NLog;
using Autodesk.AutoCAD.DatabaseServices;
using Brimeto.AuthAPI;

namespace Brimeto.RefMan.Model
{
	/// <summary>
	/// Derives from DispatcherObject so WriteDwg can marshal the save onto the dispatcher of the
	/// thread that constructed the instance.
	/// </summary>
	internal class CadFileProcess : DispatcherObject, INotifyPropertyChanged
	{
		public XrefDataManager XrefDataManager = null;
		/// <summary>
		/// NotFinished is 0; it is both the starting value and the value SetupRetry restores. The
		/// other members are outcomes written by LoadDwg, WriteDwg or ProcessWithoutTask.
		/// </summary>
		public enum OperationStatus
		{
			NotFinished = 0,
			Success,
			DwgDoesNotExist,
			DwgIsReadOnly,
			DwgIsOpen,
			DwgIsNotReadable,
			CouldNotWriteDwg,
			CouldNotCreateBak,
			CouldNotCreateDir,
			BindInsertLayerConflict,
			UnknownError
		}
		OperationStatus result = OperationStatus.NotFinished;
		Exception _Exception = null;
		// All statuses which may not be retried
		static OperationStatus[] NotRetriableStatuses = new[] { OperationStatus.Success, OperationStatus.NotFinished, OperationStatus.BindInsertLayerConflict };
		/// <summary>
		/// Only these two statuses make MaySendReport true.
		/// </summary>
		static OperationStatus[] ReportableStatuses = new[] { 
			OperationStatus.UnknownError,
			OperationStatus.DwgIsNotReadable,
		};
		public event PropertyChangedEventHandler PropertyChanged;
		private static Lazy<Logger> _logger = new Lazy<Logger>(CMLLoggerManager.ClassLogger);
		private Processes.CadFileProcessCfg _Cfg;
		public static Logger Logger { get { return _logger.Value; } }
		public CadFileProcess(CadFileEntry CadFileEntry, CadFileOperations Operations, Processes.CadFileProcessCfg Cfg)
		{
			this.CadFileEntry = CadFileEntry;
			this.Operations = Operations;
			_Cfg = Cfg;
		}
		public Processes.CadFileProcessCfg Cfg { get => _Cfg; }
		
		public OperationStatus Result
		{
			get => result;
			private set
			{
				// An unchanged value returns early, so no notifications fire. A new value also
				// announces MayBeRetried and MaySendReport, because both are computed from Result.
				if (result == value) return;
				result = value;
				OnPropertyChanged(nameof(MayBeRetried));
				OnPropertyChanged(nameof(MaySendReport));
				OnPropertyChanged(nameof(Result));
			}
		}
		/// <summary>
		/// Example: DwgIsOpen is not in NotRetriableStatuses, so it gives true; Success,
		/// NotFinished and BindInsertLayerConflict give false.
		/// </summary>
		public bool MayBeRetried => !NotRetriableStatuses.Contains(Result);
		public bool MaySendReport => ReportableStatuses.Contains(Result);
		public Exception Exception 
		{
			get => _Exception;
			private set 
			{ 
				if(Object.Equals(_Exception, value)) return;
				_Exception = value;
				OnPropertyChanged(nameof(Exception));
			}
		}

		CadFileEntry cadFileEntry;
		public CadFileEntry CadFileEntry
		{
			get => cadFileEntry;
			private set
			{
				if (Object.Equals(cadFileEntry, value)) 
					return;
				cadFileEntry = value;
				OnPropertyChanged(nameof(CadFileEntry));
			}
		}
		CadFileOperations operations;
		public CadFileOperations Operations
		{
			get => operations;
			private set
			{
				if (operations == value)
					return;
				operations = value;
				OnPropertyChanged(nameof(Operations));
			}
		}
		CadFileOperations currentOperation = CadFileOperations.None;
		public CadFileOperations CurrentOperation
		{
			get => currentOperation;
			private set
			{
				if (currentOperation == value)
					return;
				currentOperation = value;
				OnPropertyChanged(nameof(CurrentOperation));
			}
		}

		public bool Working
		{
			get => working;
			private set 
			{ 
				if(working == value)
					return;
				working = value;
				OnPropertyChanged(nameof(Working));
			}
		}

		bool working;
		/// <summary>
		/// A call made while Working is true returns the existing task rather than starting another
		/// pass; ProcessWithoutTask clears Working on each of its exit paths.
		/// </summary>
		public Task Process()
		{
			if (Working) return ProcessTask;
			Working = true;
			ProcessTask = Task.Factory.StartNew(() =>
			{
				ProcessWithoutTask();
			});
			return ProcessTask;
		}
		/// <summary>
		/// Resets all per-run state, including DoneWorking. Left true, DoneWorking would make the
		/// next ProcessWithoutTask return at once; left at a failure, Result would make
		/// ChangeToNextState end the run at once.
		/// </summary>
		public void SetupRetry()
		{
			Working = false;
			CurrentOperation = CadFileOperations.None;
			DoneWorking = false;
			ProcessTask = null;
			Exception = null;
			Result = OperationStatus.NotFinished;
		}

		/// <summary>
		/// Moves CurrentOperation to the next requested flag. The run is marked done instead when
		/// no operations were requested, a failure has been recorded, or no requested flag up to
		/// Write remains.
		/// </summary>
		private void ChangeToNextState()
		{
			if (DoneWorking) 
				return;
			if(Operations == CadFileOperations.None)
			{
				CurrentOperation = CadFileOperations.None;
				DoneWorking = true;
			}
			else if(Exception==null && Result==OperationStatus.NotFinished)
			{
				// Walks the flag bits upward from the current one, so operations always run in
				// ascending flag order; 0 starts at 1, and bits above Write are never reached.
				int i = (int)CurrentOperation;
				while (i < (int)CadFileOperations.Write)
				{
					// Example: from None, i becomes 1, then 2, 4 and so on, each value testing one
					// bit; the first bit present in Operations becomes CurrentOperation. Once i
					// equals Write the loop stops, so the call after Write marks the run done.
					if (i == 0) i = 1;
					else i = i * 2;
					if(Operations.HasFlag((CadFileOperations)i))
					{
						CurrentOperation = (CadFileOperations)i;
						return;
					}
				}
				CurrentOperation = CadFileOperations.None;
				DoneWorking = true;
			}
			else
			{
				CurrentOperation = CadFileOperations.None;
				DoneWorking = true;
			}
		}

		Task ProcessTask = null;
		bool DoneWorking = false;
		/// <summary>
		/// Kept as a field so its DuplicatedLayers can be read after the pass, both to choose
		/// BindInsertLayerConflict and to expose the conflicts through DuplicatedLayers.
		/// </summary>
		Processes.BindDwgProcess BindDwgProcess = new Processes.BindDwgProcess();
		public Dictionary<string, List<string>> DuplicatedLayers => BindDwgProcess.DuplicatedLayers;
		Processes.DeleteXrefsDwgProcess DeleteXrefsDwgProcess = new Processes.DeleteXrefsDwgProcess();
		Processes.PurgeDwgProcess PurgeDwgProcess = new Processes.PurgeDwgProcess();
		Processes.ReadXrefsDwgProcess ReadXrefsDwgProcess = new Processes.ReadXrefsDwgProcess();
		Processes.RenameXrefsDwgFileProcess RenameXrefsDwgFileProcess = new Processes.RenameXrefsDwgFileProcess();
		private static System.Threading.SynchronizationContext Context = new System.Threading.SynchronizationContext();
		/// <summary>
		/// Synchronous/Blocking procedure to enact on CadFileProcess ( remember to run from a thread pool )
		/// </summary>
		private void ProcessWithoutTask()
		{
			// The first call picks the first requested operation; if none is requested, the pass
			// ends without loading the drawing.
			ChangeToNextState();
			if (DoneWorking)
			{
				Working = false;
				return;
			}
			try
			{
				Logger.Debug("Before loading dwg");

				// The drawing is opened for write whenever Write is among the requested flags,
				// even while the current step only reads. It is disposed when the block exits,
				// including on an exception.
				using (Database dwg = LoadDwg(Operations.HasFlag(CadFileOperations.Write)))
				{
					// LoadDwg has already set Result and Exception.
					if (dwg == null)
					{
						Working = false;
						return;
					}
					// These checks follow the same ascending order that ChangeToNextState walks,
					// and each step's ChangeToNextState sets CurrentOperation for the blocks
					// below, so one pass through them performs every requested step.
					if (CurrentOperation == CadFileOperations.Read)
					{
						ReadXrefsDwgProcess.ProcessDb(dwg, CadFileEntry, Cfg);
						ChangeToNextState();
					}
					if (CurrentOperation == CadFileOperations.DeleteXrefs)
					{
						Logger.Debug("Deleting!");
						DeleteXrefsDwgProcess.ProcessDb(dwg, CadFileEntry, Cfg);
						ChangeToNextState();
					}
					if (CurrentOperation == CadFileOperations.RenameXrefs)
					{
						RenameXrefsDwgFileProcess.ProcessDb(dwg, CadFileEntry, Cfg);
						ChangeToNextState();
					}
					if (CurrentOperation == CadFileOperations.BindXrefs)
					{
						Logger.Debug("Binding!");
						BindDwgProcess.ProcessDb(dwg, CadFileEntry, Cfg);
						ChangeToNextState();
					}
					if (CurrentOperation == CadFileOperations.Purge)
					{
						Logger.Debug("Purging!");
						PurgeDwgProcess.ProcessDb(dwg, CadFileEntry, Cfg);
						ChangeToNextState();
					}
					if (CurrentOperation == CadFileOperations.Write)
					{
						Logger.Debug("Writing");
						WriteDwg(dwg);
						ChangeToNextState();
					}
					Logger.Debug("Releasing");
				}
			}
			catch(Exception ex)
			{
				// Any exception from loading or from a step helper ends the run as UnknownError,
				// one of the reportable statuses.
				Logger.Error(ex, "[Unknown Exception]");
				this.Exception = ex;
				Result = OperationStatus.UnknownError;
				Working = false;
				return;
			}
			// A failure that WriteDwg set during the pass stays the Result.
			if (Result != OperationStatus.NotFinished)
				Logger.Debug("Done with " + Result);
			else if (BindDwgProcess.DuplicatedLayers.Keys.Count == 0)
			{
				// Success needs both no recorded status and no layer conflicts from the bind
				// helper; conflicts give BindInsertLayerConflict, which MayBeRetried treats as
				// final.
				Result = OperationStatus.Success;
				Logger.Debug("Done");
			}
			else
			{
				Result = OperationStatus.BindInsertLayerConflict;
				Logger.Debug("Done with potential Bind Insert Layer Conflicts.");
			}
			Working = false;
		}

		/// <summary>
		/// Returns a Database whose input is closed, or null after setting Result and Exception.
		/// The checks run in order: file missing, read-only when writing, backup failure, then open
		/// failure.
		/// </summary>
		private Database LoadDwg(bool forWrite)
		{
			// Uses the same bind-or-save path choice as WriteDwg; here it only detects whether the
			// save would overwrite the source.
			string savePath = Operations.HasFlag(CadFileOperations.BindXrefs) ? Cfg.GetBindPath(CadFileEntry) : Cfg.GetSavePath(CadFileEntry) ;
			if (!System.IO.File.Exists(CadFileEntry.PathName))
			{
				Result = OperationStatus.DwgDoesNotExist;
				Exception = new System.IO.FileNotFoundException("DwgDoesNotExist", CadFileEntry.PathName);
				Logger.Error(Exception, "[LoadDwg Exception]: " + CadFileEntry.PathName);
				return null;
			}
			if(forWrite && System.IO.File.GetAttributes(CadFileEntry.PathName).HasFlag(System.IO.FileAttributes.ReadOnly))
			{
				Result = OperationStatus.DwgIsReadOnly;
				Exception = new System.IO.IOException("DwgIsReadOnly");
				Logger.Error(Exception, "[LoadDwg Exception]: " + CadFileEntry.PathName);
				return null;
			}
			Database dwg = new Database(false, true);
			if (forWrite)
			{
				// Before an in-place save the source is copied beside itself, replacing any
				// earlier copy: plan.dwg becomes plan.RefManBak. If the copy fails, the drawing is
				// never opened.
				if (savePath == CadFileEntry.PathName)
				{
					try
					{
						System.IO.File.Copy(savePath, System.IO.Path.ChangeExtension(CadFileEntry.PathName, ".RefManBak"), true);
					}
					catch (System.IO.IOException ex) 
					{
						Result = OperationStatus.CouldNotCreateBak;
						Exception = ex;
						Logger.Error(Exception, $"[CreateBak Exception] {CadFileEntry.PathName}");
						dwg.Dispose();
						return null;
					}
				}
				try
				{
					// Any AutoCAD exception from this exclusive, no-share open is reported as
					// DwgIsOpen.
					dwg.ReadDwgFile(CadFileEntry.PathName, FileOpenMode.OpenForReadAndWriteNoShare, false, null);
				}
				catch (Autodesk.AutoCAD.Runtime.Exception ex)
				{
					Result = OperationStatus.DwgIsOpen;
					Exception = ex;
					Logger.Error(Exception, "[LoadDwg Exception]: " + CadFileEntry.PathName);
					dwg.Dispose();
					return null;
				}
			}
			else
			{
				try
				{
					// Read-only runs open with all sharing allowed, and any AutoCAD exception here
					// is reported as DwgIsNotReadable.
					dwg.ReadDwgFile(CadFileEntry.PathName, FileOpenMode.OpenForReadAndAllShare, false, null);
				}
				catch (Autodesk.AutoCAD.Runtime.Exception ex)
				{
					Result = OperationStatus.DwgIsNotReadable;
					Exception = ex;
					Logger.Error(Exception, "[LoadDwg Exception]: " + CadFileEntry.PathName);
					dwg.Dispose();
					return null;
				}
			}
			// CloseInput(true) loads the whole drawing and releases the source file, which lets
			// the later SaveAs target the same path.
			dwg.CloseInput(true);
			return dwg;
		}
		private void WriteDwg(Database acDb)
		{
			// Saves in the drawing's original DWG version when the config says to read it from the
			// file; otherwise it uses the configured version.
			WriteDwg(acDb, Cfg.AutoCadVersion.ReadFromDwg ? acDb.OriginalFileVersion : Cfg.AutoCadVersion.DwgVersion);
		}
		private void WriteDwg(Database acDb, DwgVersion version)
		{
			if (acDb == null)
				return;
			string savePath = Operations.HasFlag(CadFileOperations.BindXrefs) ? Cfg.GetBindPath(CadFileEntry) : Cfg.GetSavePath(CadFileEntry);
			// A missing target directory is created first; if that fails, Result becomes
			// CouldNotCreateDir and nothing is saved.
			if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(savePath)))
			{
				try
				{ 
					System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(savePath));
				}
				catch(Exception ex)
				{
					Result = OperationStatus.CouldNotCreateDir;
					Exception = ex;
					Logger.Error(Exception, $"[SaveAs CreateDir] { CadFileEntry.PathName} { savePath}");
					return;
				}
			}
			// Off the owning thread, the method re-enters itself through Dispatcher.Invoke at Send
			// priority, which blocks the worker until the save ends. On re-entry the directory
			// check passes because the directory now exists.
			if (!Dispatcher.CheckAccess())
			{
				Logger.Debug("Dispatching write");
				Dispatcher.Invoke(DispatcherPriority.Send, new Action(() => { WriteDwg(acDb, version); }));
			}
			else
			{
				Logger.Debug("About to write");
				try
				{
					acDb.SaveAs(savePath, version);
				}
				catch (Autodesk.AutoCAD.Runtime.Exception ex)
				{
					// Only AutoCAD exceptions are mapped here; any other exception propagates to
					// ProcessWithoutTask and becomes UnknownError.
					Result = OperationStatus.CouldNotWriteDwg;
					Exception = ex;
					Logger.Error(Exception, "[SaveAs Exception]: " + CadFileEntry.PathName + ", " + savePath);
				}
			}
		}

		/// <summary>
		/// Raised on whichever thread changed the property, which during Process is the pool
		/// thread.
		/// </summary>
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
