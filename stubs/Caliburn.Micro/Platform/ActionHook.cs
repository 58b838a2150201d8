// Stand-in for Caliburn.Micro 3 (WPF side): an action, the call of a view model method when an
// element's event fires (from a convention or Message.Attach). The target is the first DataContext,
// from the element upwards, that has the method with that many parameters. Parameters:
// $eventArgs, $dataContext, $source / $this (the element), 'text', the name of an element (its
// usual property's value) or a literal, converted to the parameter's type. A bool Can<Method>
// property of the target sets the element's IsEnabled.
using System;
using System.ComponentModel;
using System.Globalization;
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
        private readonly string[] _parameters;
        private INotifyPropertyChanged _guardTarget;

        private ActionHook(FrameworkElement element, string methodName, string[] parameters)
        {
            _element = element;
            _methodName = methodName;
            _parameters = parameters;
        }

        public static void Attach(FrameworkElement element, string eventName, string methodName, string[] parameters)
        {
            var hook = new ActionHook(element, methodName, parameters);
            var eventInfo = element.GetType().GetEvent(eventName) ?? throw new ArgumentException($"{element.GetType()} has no event {eventName}.");

            var handlerParameters = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var eventArgs = handlerParameters.Length > 1 ? (Expression)Expression.Convert(handlerParameters[1], typeof(object)) : Expression.Constant(null);
            var fire = Expression.Call(Expression.Constant(hook), typeof(ActionHook).GetMethod(nameof(Fire), BindingFlags.NonPublic | BindingFlags.Instance), eventArgs);
            eventInfo.AddEventHandler(element, Expression.Lambda(eventInfo.EventHandlerType, fire, handlerParameters).Compile());

            element.DataContextChanged += (sender, e) => hook.UpdateGuard();
            hook.UpdateGuard();
        }

        private void Fire(object eventArgs)
        {
            var target = FindTarget(out var method) ?? throw new InvalidOperationException($"No target found for method {_methodName}.");
            var arguments = method.GetParameters().Select((p, i) => Coerce(Evaluate(_parameters[i], eventArgs), p.ParameterType)).ToArray();
            method.Invoke(target, arguments);
        }

        private object FindTarget(out MethodInfo method)
        {
            for (DependencyObject node = _element; node != null; node = Parent(node))
            {
                var dataContext = (node as FrameworkElement)?.DataContext;
                method = dataContext?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == _methodName && m.GetParameters().Length == _parameters.Length);
                if (method != null) return dataContext;
            }

            method = null;
            return null;
        }

        private static DependencyObject Parent(DependencyObject node) =>
            (node is Visual || node is Visual3D ? VisualTreeHelper.GetParent(node) : null) ?? LogicalTreeHelper.GetParent(node);

        private object Evaluate(string token, object eventArgs)
        {
            switch (token.ToLowerInvariant())
            {
                case "$eventargs": return eventArgs;
                case "$datacontext": return _element.DataContext;
                case "$source":
                case "$this": return _element;
            }

            if (token.Length > 1 && token.StartsWith("'") && token.EndsWith("'")) return token.Substring(1, token.Length - 2);
            return _element.FindName(token) is FrameworkElement named ? named.GetValue(Conventions.PropertyOf(named)) : token;
        }

        /// <summary>
        /// A value that does not convert gives the type's default.
        /// </summary>
        private static object Coerce(object value, Type type)
        {
            if (value != null && type.IsInstanceOfType(value)) return value;

            try
            {
                if (value != null) return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
            }

            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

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
