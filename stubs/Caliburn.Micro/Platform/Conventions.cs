// Stand-in for Caliburn.Micro 3 (WPF side): Caliburn's binding conventions for named elements.
// Each kind of element has its usual property: a check box binds IsChecked, a button Content, a
// text box Text, a text block Text, an image Source, a selector (combo box, tab control, data grid)
// binds ItemsSource and its SelectedItem to Active/Selected<name without the final s>, another
// items control ItemsSource, a content control shows the view of the view model it is bound to,
// any other element binds Visibility (a bool becomes Visible/Collapsed). Items that are view models
// are shown through their views, tab headers show DisplayName. An element named like a method
// calls it on Click (ViewModelBinder).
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
        /// <summary>
        /// The event on which an element named like a method calls it.
        /// </summary>
        public const string ActionEvent = "Click";

        private static DataTemplate _itemTemplate;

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
            if (!SetBinding(element, PropertyOf(element), property)) return;

            if (element is Selector selector)
            {
                var singular = property.Name.TrimEnd('s');
                var selected = new[] { "Active", "Selected" }.Select(prefix => viewModelType.GetProperty(prefix + singular)).FirstOrDefault(p => p != null);
                if (selected != null) SetBinding(selector, Selector.SelectedItemProperty, selected);
            }

            if (element is ItemsControl itemsControl) ApplyItemTemplate(itemsControl, property);
        }

        private static DependencyProperty PropertyOf(FrameworkElement element)
        {
            switch (element)
            {
                case ToggleButton _: return ToggleButton.IsCheckedProperty;
                case ButtonBase _: return ContentControl.ContentProperty;
                case TextBox _: return TextBox.TextProperty;
                case TextBlock _: return TextBlock.TextProperty;
                case Image _: return Image.SourceProperty;
                case ItemsControl _: return ItemsControl.ItemsSourceProperty;
                case ContentControl _: return View.ModelProperty;
                default: return UIElement.VisibilityProperty;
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
