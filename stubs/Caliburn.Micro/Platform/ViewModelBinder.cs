// Stand-in for Caliburn.Micro 3 (WPF side): binds a view to its view model. The view's DataContext
// becomes the view model; the screen gets the view and hears when it is loaded and ready. Named
// elements are bound by Caliburn's conventions: an element named like a public method without
// parameters calls it on Click, enabled by a Can<Name> property if there is one; an element named
// like a property binds its usual property to it (see Conventions).
using System;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Caliburn.Micro
{
    internal static class ViewModelBinder
    {
        private static readonly DependencyProperty ConventionsAppliedProperty =
            DependencyProperty.RegisterAttached("ConventionsApplied", typeof(bool), typeof(ViewModelBinder));

        public static void Bind(object viewModel, UIElement view)
        {
            if (!(view is FrameworkElement element)) return;

            element.DataContext = viewModel;
            if (!(bool)element.GetValue(ConventionsAppliedProperty))
            {
                element.SetValue(ConventionsAppliedProperty, true);
                ApplyConventions(viewModel.GetType(), element);
            }

            if (!(viewModel is Screen screen)) return;

            screen.AttachView(element);
            if (element.IsLoaded) screen.ViewLoaded(element);
            else element.Loaded += OnLoaded;
            screen.WhenActive(() => element.LayoutUpdated += OnLayoutUpdated);

            void OnLoaded(object sender, RoutedEventArgs e)
            {
                element.Loaded -= OnLoaded;
                screen.ViewLoaded(element);
            }

            void OnLayoutUpdated(object sender, EventArgs e)
            {
                element.LayoutUpdated -= OnLayoutUpdated;
                screen.ViewReady(element);
            }
        }

        private static void ApplyConventions(Type viewModelType, FrameworkElement view)
        {
            foreach (var element in Conventions.NamedElements(view))
            {
                var method = viewModelType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == element.Name && !m.IsSpecialName && m.GetParameters().Length == 0);
                if (method != null)
                {
                    if (Message.GetAttach(element) == null) ActionHook.Attach(element, Conventions.ActionEvent, method.Name);
                    continue;
                }

                var property = viewModelType.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.Name == element.Name);
                if (property != null) Conventions.BindProperty(viewModelType, element, property);
            }
        }
    }
}
