// Stand-in for Caliburn.Micro 3 (WPF side): an action, the call of a view model method when an
// element's event fires (from a convention or Message.Attach). The target is the first DataContext,
// from the element upwards, that has a public method of that name without parameters; the method
// is called without arguments. A bool Can<Method> property of the target sets the element's
// IsEnabled.
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Expression = System.Linq.Expressions.Expression;

namespace Caliburn.Micro
{
    internal class ActionHook
    {
        private readonly FrameworkElement _element;
        private readonly string _methodName;
        private INotifyPropertyChanged _guardTarget;

        private ActionHook(FrameworkElement element, string methodName)
        {
            _element = element;
            _methodName = methodName;
        }

        public static void Attach(FrameworkElement element, string eventName, string methodName)
        {
            var hook = new ActionHook(element, methodName);
            var eventInfo = element.GetType().GetEvent(eventName) ?? throw new ArgumentException($"{element.GetType()} has no event {eventName}.");

            var handlerParameters = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var fire = Expression.Call(Expression.Constant(hook), typeof(ActionHook).GetMethod(nameof(Fire), BindingFlags.NonPublic | BindingFlags.Instance));
            eventInfo.AddEventHandler(element, Expression.Lambda(eventInfo.EventHandlerType, fire, handlerParameters).Compile());

            element.DataContextChanged += (sender, e) => hook.UpdateGuard();
            hook.UpdateGuard();
        }

        private void Fire()
        {
            var target = FindTarget(out var method) ?? throw new InvalidOperationException($"No target found for method {_methodName}.");
            method.Invoke(target, null);
        }

        private object FindTarget(out MethodInfo method)
        {
            for (DependencyObject node = _element; node != null; node = Parent(node))
            {
                var dataContext = (node as FrameworkElement)?.DataContext;
                // Only a public method without parameters is matched, and it is called without
                // arguments; Caliburn.Micro also matches methods with parameters and fills them
                // from the message.
                method = dataContext?.GetType().GetMethod(_methodName, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (method != null) return dataContext;
            }

            method = null;
            return null;
        }

        private static DependencyObject Parent(DependencyObject node) =>
            (node is Visual || node is Visual3D ? VisualTreeHelper.GetParent(node) : null) ?? LogicalTreeHelper.GetParent(node);

        private void UpdateGuard()
        {
            if (_guardTarget != null) _guardTarget.PropertyChanged -= TargetOnPropertyChanged;

            var target = FindTarget(out _);
            _guardTarget = target as INotifyPropertyChanged;
            if (_guardTarget != null) _guardTarget.PropertyChanged += TargetOnPropertyChanged;
            ApplyGuard(target);
        }

        private void TargetOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Can" + _methodName) ApplyGuard(sender);
        }

        private void ApplyGuard(object target)
        {
            var guard = target?.GetType().GetProperty("Can" + _methodName);
            if (guard?.PropertyType == typeof(bool)) _element.IsEnabled = (bool)guard.GetValue(target, null);
        }
    }
}
