// Stand-in for Caliburn.Micro 3 (WPF side): Caliburn's binding conventions for named elements.
// Each kind of element has its usual property and event: a check box binds IsChecked and acts on
// Click, a button acts on Click, a text box binds Text, a selector (combo box, tab control, data
// grid) binds ItemsSource and its SelectedItem to Active/Selected/Current<singular name>, a content
// control shows the view of the view model it is bound to, any other element binds Visibility (a
// bool becomes Visible/Collapsed). Items that are view models are shown through their views, tab
// headers show DisplayName.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
    internal static class Conventions
    {
        private static readonly string[] SpecialValues = { "$eventargs", "$datacontext", "$source", "$this" };
        private static DataTemplate _itemTemplate;

        public static bool IsSpecialValue(string token) => SpecialValues.Contains(token.ToLowerInvariant());

        public static DependencyProperty PropertyOf(FrameworkElement element) => ConventionOf(element).Property;

        public static string EventOf(FrameworkElement element) => ConventionOf(element).Event;

        /// <summary>
        /// The named elements of the view, not those inside another view (user control or window).
        /// </summary>
        public static IEnumerable<FrameworkElement> NamedElements(FrameworkElement view)
        {
            var pending = new Stack<DependencyObject>(new[] { view });
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                if (current is FrameworkElement element && !string.IsNullOrEmpty(element.Name)) yield return element;
                if (current != view && (current is UserControl || current is Window)) continue;

                foreach (var child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>()) pending.Push(child);
            }
        }

        public static void BindProperty(Type viewModelType, FrameworkElement element, PropertyInfo property)
        {
            var target = PropertyOf(element);
            if (target == View.ModelProperty && (((ContentControl)element).ContentTemplate != null || ((ContentControl)element).ContentTemplateSelector != null))
                target = ContentControl.ContentProperty;
            if (!SetBinding(element, target, property)) return;

            if (element is Selector selector)
            {
                var singular = property.Name.EndsWith("ies") ? property.Name.Substring(0, property.Name.Length - 3) + "y" : property.Name.TrimEnd('s');
                var selected = new[] { "Active", "Selected", "Current" }.Select(prefix => viewModelType.GetProperty(prefix + singular)).FirstOrDefault(p => p != null);
                if (selected != null) SetBinding(selector, Selector.SelectedItemProperty, selected);
            }

            if (element is ItemsControl itemsControl) ApplyItemTemplate(itemsControl, property);
        }

        private static (DependencyProperty Property, string Event) ConventionOf(FrameworkElement element)
        {
            switch (element)
            {
                case ToggleButton _: return (ToggleButton.IsCheckedProperty, "Click");
                case ButtonBase _: return (ContentControl.ContentProperty, "Click");
                case TextBox _: return (TextBox.TextProperty, "TextChanged");
                case TextBlock _: return (TextBlock.TextProperty, "DataContextChanged");
                case Image _: return (Image.SourceProperty, "MouseLeftButtonUp");
                case ProgressBar _: return (RangeBase.ValueProperty, "ValueChanged");
                case Selector _: return (ItemsControl.ItemsSourceProperty, "SelectionChanged");
                case ItemsControl _: return (ItemsControl.ItemsSourceProperty, "Loaded");
                case UserControl _: return (UIElement.VisibilityProperty, "Loaded");
                case ContentControl _: return (View.ModelProperty, "Loaded");
                default: return (UIElement.VisibilityProperty, "Loaded");
            }
        }

        /// <summary>
        /// An existing binding is kept. The binding is two-way when the property has a public setter.
        /// </summary>
        private static bool SetBinding(FrameworkElement element, DependencyProperty target, PropertyInfo property)
        {
            if (BindingOperations.GetBindingBase(element, target) != null) return false;

            var binding = new Binding(property.Name) { Mode = property.GetSetMethod() != null ? BindingMode.TwoWay : BindingMode.OneWay };
            if (target == UIElement.VisibilityProperty && property.PropertyType == typeof(bool)) binding.Converter = new BooleanToVisibilityConverter();
            if (element is TextBox) binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;

            element.SetBinding(target, binding);
            return true;
        }

        private static void ApplyItemTemplate(ItemsControl itemsControl, PropertyInfo property)
        {
            var itemType = property.PropertyType.IsGenericType ? property.PropertyType.GetGenericArguments()[0] : typeof(object);
            if (itemType.IsValueType || itemType == typeof(string)) return;

            if (itemsControl is TabControl tabControl)
            {
                if (tabControl.ContentTemplate == null && tabControl.ContentTemplateSelector == null) tabControl.ContentTemplate = ItemTemplate;
                if (string.IsNullOrEmpty(tabControl.DisplayMemberPath) && tabControl.ItemTemplate == null && typeof(IScreen).IsAssignableFrom(itemType))
                    tabControl.DisplayMemberPath = nameof(IScreen.DisplayName);
                return;
            }

            if (string.IsNullOrEmpty(itemsControl.DisplayMemberPath) && itemsControl.ItemTemplate == null && itemsControl.ItemTemplateSelector == null)
                itemsControl.ItemTemplate = ItemTemplate;
        }

        /// <summary>
        /// A content control showing the item's view.
        /// </summary>
        private static DataTemplate ItemTemplate
        {
            get
            {
                if (_itemTemplate != null) return _itemTemplate;

                var content = new FrameworkElementFactory(typeof(ContentControl));
                content.SetBinding(View.ModelProperty, new Binding());
                content.SetValue(Control.IsTabStopProperty, false);
                content.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
                content.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch);
                _itemTemplate = new DataTemplate { VisualTree = content };
                _itemTemplate.Seal();
                return _itemTemplate;
            }
        }
    }
}
