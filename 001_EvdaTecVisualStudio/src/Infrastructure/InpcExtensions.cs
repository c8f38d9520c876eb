/*
 * Subscribes an action to PropertyChanged for one property, picked by a lambda such as x =>
 * x.Name, and returns an IDisposable whose Dispose removes that subscription again.
 */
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
            var memberExpression = member.Body as MemberExpression;
            if (memberExpression != null)
            {
                var propertyInfo = memberExpression.Member as PropertyInfo;
                if (propertyInfo != null)
                {
                    // The action runs only when PropertyName exactly equals the property's name,
                    // so a null or empty PropertyName (the usual "all properties changed" signal)
                    // does not trigger it.
                    PropertyChangedEventHandler handler = delegate (object s, PropertyChangedEventArgs e) { if (e.PropertyName == propertyInfo.Name) action.Invoke(); };
                    host.PropertyChanged += handler;
                    return new ActionDisposable(() => host.PropertyChanged -= handler);
                }
            }

            // A lambda that is not a plain property access, such as a field or a method call,
            // subscribes nothing.
            return new EmptyDisposable();
        }
    }
}
