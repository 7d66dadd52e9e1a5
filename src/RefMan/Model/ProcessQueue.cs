using Brimeto.AuthAPI;
using NLog;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace Brimeto.RefMan.Model
{
    /// <summary>
    /// Manages the asynchronous processing of files
    /// </summary>
    internal class ProcessQueue : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Lazy so the logger is only created on first use, not when the type loads.
        /// </summary>
        private static Lazy<NLog.Logger> _logger = new Lazy<NLog.Logger>(CMLLoggerManager.ClassLogger);

        private ObservableCollection<CadFileProcess> toDoQueue;
        private ObservableCollection<CadFileProcess> doneQueue;
        private CadFileProcess currentProcess = null;

        /// <summary>
        /// Logger
        /// </summary>
        public static NLog.Logger Logger { get { return _logger.Value; } }

        public ProcessQueue()
        {
            // Thread-aware collections are needed because DoneProcessing runs on a task
            // continuation thread and changes both queues there.
            ToDoQueue = new MTObservableCollection<CadFileProcess>();
            DoneQueue = new MTObservableCollection<CadFileProcess>();
            ToDoQueue.CollectionChanged += ToDoQueue_CollectionChanged;
            DoneQueue.CollectionChanged += DoneQueue_CollectionChanged;
        }

        /// <summary>
        /// Notifications about property changes
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A queue of operations to be carried out on files
        /// </summary>
        public ObservableCollection<CadFileProcess> ToDoQueue
        {
            get => toDoQueue;
            private set
            {
                if (object.Equals(toDoQueue, value)) return;
                toDoQueue = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ToDoQueue)));
            }
        }

        /// <summary>
        /// A queue of operations that have been carried out on files
        /// </summary>
        public ObservableCollection<CadFileProcess> DoneQueue
        {
            get => doneQueue;
            private set
            {
                if (object.Equals(doneQueue, value)) return;
                doneQueue = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DoneQueue)));
            }
        }

        /// <summary>
        /// The process currently being executed or null if none
        /// </summary>
        public CadFileProcess CurrentProcess
        {
            get => currentProcess;
            private set
            {
                if (object.Equals(currentProcess, value)) return;
                currentProcess = value;
                // Working and CurrentOperation are derived from CurrentProcess, so their change is
                // raised together with it.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Working)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CurrentOperation)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(CurrentProcess)));
            }
        }

        /// <summary>
        /// True if a process has been started, but not yet 'DoneProcessing'
        /// </summary>
        public bool Working => CurrentProcess != null;

        public CadFileOperations CurrentOperation => CurrentProcess == null ? CadFileOperations.None : CurrentProcess.CurrentOperation;

        /// <summary>
        /// Re-raises DoneQueue as changed so bindings to the property notice a new or removed item.
        /// </summary>
        private void DoneQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DoneQueue)));
        }

        /// <summary>
        /// Every change tries to start the next process, and DoneProcessing tries again once the
        /// finished one is no longer current, so the queue drains one item at a time without a loop.
        /// </summary>
        private void ToDoQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ProcessNext();
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ToDoQueue)));
        }

        /// <summary>
        /// Forwards the running process's notifications, so a change to CurrentOperation on the
        /// process reaches bindings on this queue.
        /// </summary>
        private void CurrentProcess_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        private void ProcessNext()
        {
            // At most one process runs; further additions only wait until the current one is
            // removed.
            if (!Working && ToDoQueue.Count > 0)
            {
                // start the next process
                CadFileProcess process = ToDoQueue.FirstOrDefault();
                // Set before Process is called, so a reentrant CollectionChanged during startup
                // sees Working and does not start a second process.
                CurrentProcess = process;
                if (process is not null)
                {
                    process.PropertyChanged += CurrentProcess_PropertyChanged;
                    Task task = process.Process();
                    // The continuation runs whether the task succeeds, faults or is cancelled.
                    task.ContinueWith(t => DoneProcessing(t));
                }
            }
        }

        private void DoneProcessing(Task t)
        {
            if (Working && t.IsCompleted)
            {
                // de-anchor the process from the CurrentProcess
                var process = CurrentProcess;
                // Unsubscribed so a finished process no longer forwards notifications as if it
                // were current.
                process.PropertyChanged -= CurrentProcess_PropertyChanged;
                // log errors
                if (t.IsCanceled || t.IsFaulted)
                    Logger.Error(t.Exception, $"File process '{process.CadFileEntry.FileName}' failed");
                // place in DoneQueue; a retried process already there is added again, so its
                // results are collected again
                DoneQueue.Remove(process);
                DoneQueue.Add(process);
                // remove the process from the ToDoQueue while it is still current, so that no
                // process start in between picks it up again
                if (ToDoQueue.Contains(process))
                    ToDoQueue.Remove(process);
                CurrentProcess = null;
                // proceed with next process
                ProcessNext();
            }
        }
    }
}
