/*
 * Lets a Task-returning delegate serve as an ActionCommand. Execute starts the task through an
 * async lambda and returns without awaiting it.
 */
using System;
using System.Threading.Tasks;
using EvdaTec.VisualStudio.Infrastructure;

namespace EvdaTec.Common
{
    class TaskCommand : ActionCommand
    {
        public TaskCommand(Func<object, Task> action) : base(async parameter => await action.Invoke(parameter))
        {
        }
    }
}
