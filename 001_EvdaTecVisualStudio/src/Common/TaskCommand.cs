using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace EvdaTec.Common
{
    class TaskCommand : ICommand
    {
        private Func<object, Task> _action;
        public TaskCommand(Func<object, Task> action)
        {
            _action = action;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public async void Execute(object parameter)
        {
            await _action.Invoke(parameter);
        }
    }
}
