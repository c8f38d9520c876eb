using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace EvdaTec.VisualStudio.Infrastructure
{
    public static class InpcExtensions
    {
        public static IDisposable ReactOnChange<THost, TMember>(this THost host, Expression<Func<THost, TMember>> member, Action action) where THost : INotifyPropertyChanged
        {
            var me = member.Body as MemberExpression;
            if (me != null)
            {
                var pi = me.Member as PropertyInfo;
                if (pi != null)
                {
                    PropertyChangedEventHandler handler = delegate (object s, PropertyChangedEventArgs e) { if (e.PropertyName == pi.Name) action.Invoke(); };
                    host.PropertyChanged += handler;
                    return new ActionDisposable(() => host.PropertyChanged -= handler);
                }
            }

            return new EmptyDisposable();
        }
    }
}
