// Stand-in for Caliburn.Micro 3 (WPF side): finds the view for a view model, written from the
// callers (Bootstrapper adds NameTransformer rules; the window manager and View.Model ask for
// views). The name comes from the rules, else from the convention X.ViewModels.NameViewModel ->
// X.Views.NameView; the type is looked up in the view model's assembly. A view the screen already
// has is used again when it is free.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    public static class ViewLocator
    {
        public static readonly NameTransformer NameTransformer = new NameTransformer();

        /// <summary>
        /// Without a view type, the view is a text block showing the model.
        /// </summary>
        internal static UIElement LocateForModel(object model, ContentControl host)
        {
            if ((model as Screen)?.GetView() is FrameworkElement cached && !(cached is Window))
            {
                if (cached.Parent is ContentControl oldHost && oldHost != host) oldHost.Content = null;
                if (cached.Parent == null || cached.Parent == host) return cached;
            }

            var viewType = LocateTypeForModelType(model.GetType());
            return viewType != null ? (UIElement)Activator.CreateInstance(viewType) : new TextBlock { Text = model.ToString() };
        }

        private static Type LocateTypeForModelType(Type modelType)
        {
            var name = modelType.FullName;
            var candidates = NameTransformer.Transform(name).Concat(new[] { Regex.Replace(name.Replace(".ViewModels.", ".Views."), "Model$", "") });

            return candidates.Select(candidate => modelType.Assembly.GetType(candidate))
                .FirstOrDefault(type => type != null && !type.IsAbstract && typeof(UIElement).IsAssignableFrom(type) && type != modelType);
        }
    }
}
