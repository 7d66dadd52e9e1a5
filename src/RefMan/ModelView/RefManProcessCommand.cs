/*
 * Makes a WPF command that runs a supplied action and is enabled only while
 * DataEntry.OperationsAvailable is true. The constructor subscribes to the entry's
 * PropertyChanged, and a change to that property raises CanExecuteChanged for each handler in
 * turn. Handlers whose target is a DispatcherObject owned by another thread are called on that
 * object's dispatcher.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;

namespace Brimeto.RefMan.ModelView
{
    internal class RefManProcessCommand : DispatcherObject, ICommand
    {
        readonly Action<object> _action;
        readonly DataEntry DataEntry;

        public RefManProcessCommand(DataEntry DataEntry, Action<object> action)
        {
            _action = action;
            this.DataEntry = DataEntry;
            // The subscription makes the entry hold a reference to this command.
            DataEntry.PropertyChanged += DataEntry_PropertyChanged;
        }

        private void DataEntry_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DataEntry.OperationsAvailable))
            {
                if (CanExecuteChanged != null)
                {
                    // Handlers are called one at a time, so each can be sent to its own thread.
                    Delegate[] delegates = CanExecuteChanged.GetInvocationList();
                    foreach (EventHandler h in delegates)
                    {
                        var dObj = h.Target as DispatcherObject;
                        // Marshals only when both the target object and its dispatcher report a
                        // different thread.
                        if (!(dObj is null) && !dObj.CheckAccess() && !(dObj.Dispatcher is null) && !dObj.Dispatcher.CheckAccess())
                        {
                            try
                            {
                                // Runs synchronously at DataBind priority. If it throws
                                // InvalidOperationException, control falls through to a direct
                                // call.
                                dObj.Dispatcher.Invoke(DispatcherPriority.DataBind, h, this, new object[] { e });
                                continue;
                            }
                            catch (InvalidOperationException)
                            { }
                        }
                        // A direct call is retried once. A second InvalidOperationException is
                        // swallowed, so that handler misses this notification.
                        try
                        {
                            h.Invoke(this, e);
                        }
                        catch (InvalidOperationException)
                        {
                            //try again:
                            try
                            {
                                h.Invoke(this, e);
                            }
                            catch (InvalidOperationException)
                            { }
                        }
                    }
                }
            }
            
        }
        
#region ICommand Members
        public bool CanExecute(object parameter)
        {
            // The parameter is ignored.
            return DataEntry.OperationsAvailable;
        }
        public event EventHandler CanExecuteChanged;
        public void Execute(object parameter)
        {
            _action(parameter);
        }
#endregion
    }
}
