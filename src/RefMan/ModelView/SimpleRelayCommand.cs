/*
 * An ICommand that forwards Execute to the delegate given at construction; it can always execute
 * and never raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace Brimeto.RefMan.ModelView
{
    class SimpleRelayCommand : ICommand
    {
        private Action<object> _action;
        public SimpleRelayCommand(Action<Object> action)
            : base()
        {
            _action = action;
        }

        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // The parameter is passed through unchanged; a null action makes this call throw.
            _action(parameter);
        }

        #endregion
    }
}
