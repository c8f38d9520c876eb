/*
 * An ICommand that runs the given delegate with the command parameter. CanExecute is always true,
 * so CanExecuteChanged ignores its subscribers.
 */
using System;
using System.Windows.Input;

namespace EvdaTec.VisualStudio.Infrastructure
{
    class ActionCommand : ICommand
    {
        private Action<object> _action;
        public ActionCommand(Action<object> action)
        {
            _action = action;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action.Invoke(parameter);
        }
    }
}
