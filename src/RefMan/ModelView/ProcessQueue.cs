/*
 * Adapts a Model.ProcessQueue for data binding. The constructor stores the model queue and
 * subscribes to its PropertyChanged. Model notifications are then re-raised under this class's own
 * property names: done and pending counts and their total, the current file name, a Spanish status
 * label and a visibility string. Every getter reads the model live, so no value is cached and only
 * the notifications are translated.
 */
using Brimeto.RefMan.Model;
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace Brimeto.RefMan.ModelView
{
    class ProcessQueue : INotifyPropertyChanged
    {
        Model.ProcessQueue ModelQueue;

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public ProcessQueue(Model.ProcessQueue ModelQueue)
            : base()
        {
            this.ModelQueue = ModelQueue;
            ModelQueue.PropertyChanged += ModelQueue_PropertyChanged;
        }

        public Boolean Working { get { return ModelQueue.Working; } }
        public ObservableCollection<CadFileProcess> DoneQueue { get { return ModelQueue.DoneQueue; } }
        /// <summary>
        /// Returns the text "Visible" or "Hidden", which a WPF binding can convert to Visibility;
        /// "Hidden" keeps the progress element's layout space.
        /// </summary>
        public String WorkingProgressVisibility { get { if (Working) return "Visible"; else return "Hidden"; } }
        public Int32 ProcessesFinished { get { return ModelQueue.DoneQueue.Count; } }
        public Int32 ProcessesPending { get { return ModelQueue.ToDoQueue.Count; } }
        /// <summary>
        /// Sums the two live counts, for example 3 done and 2 pending gives 5.
        /// </summary>
        public Int32 TotalProcesses { get { return ProcessesFinished + ProcessesPending; } }
        /// <summary>
        /// Yields an empty string when no process is current, so the binding shows nothing instead
        /// of failing on null.
        /// </summary>
        public String CurrentFileName { get { return ModelQueue.CurrentProcess == null ? "" : ModelQueue.CurrentProcess.CadFileEntry.FileName; } }
        public String CurrentOperation
        {
            get
            {
                // Maps each operation to a Spanish status label; any operation not listed gives an
                // empty string.
                switch (ModelQueue.CurrentOperation)
                {
                    case CadFileOperations.None: return "Esperando";
                    case CadFileOperations.Read: return "Leyendo";
                    case CadFileOperations.BindXrefs: return "Fusionando referencias en";
                    case CadFileOperations.DeleteXrefs: return "Borrando referencias en";
                    case CadFileOperations.Purge: return "Purgando";
                    case CadFileOperations.RenameXrefs: return "Renombrando referencias en";
                    case CadFileOperations.Write: return "Escribiendo";
                    default: return "";
                }
            }
        }

        void ModelQueue_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Working")
            {
                OnPropertyChanged("Working");
                OnPropertyChanged("WorkingProgressVisibility");
            }
            if (e.PropertyName == "CurrentProcess")
            {
                OnPropertyChanged("CurrentFileName");
            }
            if (e.PropertyName == "CurrentOperation")
            {
                OnPropertyChanged("CurrentOperation");
            }
            if (e.PropertyName == "DoneQueue")
            {
                OnPropertyChanged("ProcessesFinished");
                OnPropertyChanged("TotalProcesses");
            }
            if (e.PropertyName == "ToDoQueue")
            {
                OnPropertyChanged("ProcessesPending");
                OnPropertyChanged("TotalProcesses");
            }
        }
    }
}
