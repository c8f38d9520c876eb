/*
 * IDisposable helpers: ActionDisposable runs the action given at construction each time Dispose is
 * called, and EmptyDisposable does nothing.
 */
using System;

namespace EvdaTec.VisualStudio.Infrastructure
{
    class ActionDisposable : IDisposable
    {
        private Action _action;
        public ActionDisposable(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            _action.Invoke();
        }
    }

    class EmptyDisposable : IDisposable
    {
        public void Dispose()
        {
            
        }
    }
}
