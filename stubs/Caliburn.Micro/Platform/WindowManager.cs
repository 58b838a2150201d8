// Stand-in for Caliburn.Micro 3 (WPF side): the window manager. It finds the view model's view
// (ViewLocator), which is a window for every view model the callers show, binds the two
// (ViewModelBinder), sets the settings on the window, activates the screen and deactivates (closes)
// it when the window closes. The callers pass no context; it is not used.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public class WindowManager : IWindowManager
    {
        public bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null) =>
            CreateWindow(rootModel, true, settings).ShowDialog();

        public void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null) =>
            CreateWindow(rootModel, false, settings).Show();

        private static Window CreateWindow(object rootModel, bool isDialog, IDictionary<string, object> settings)
        {
            var window = (Window)ViewLocator.LocateForModel(rootModel, null);
            var owner = isDialog ? InferOwnerOf(window) : null;
            if (owner != null) window.Owner = owner;

            ViewModelBinder.Bind(rootModel, window);

            if (string.IsNullOrEmpty(window.Title) && rootModel is IScreen && BindingOperations.GetBindingBase(window, Window.TitleProperty) == null)
                window.SetBinding(Window.TitleProperty, new Binding(nameof(IScreen.DisplayName)) { Mode = BindingMode.OneWay });

            foreach (var setting in settings ?? new Dictionary<string, object>())
                window.GetType().GetProperty(setting.Key)?.SetValue(window, setting.Value, null);

            if (rootModel is IScreen screen)
            {
                screen.Activate();
                window.Closed += (sender, args) => screen.Deactivate(true);
            }

            return window;
        }

        /// <summary>
        /// The active window, else the main window once it has been shown.
        /// </summary>
        private static Window InferOwnerOf(Window window)
        {
            var application = Application.Current;
            if (application == null) return null;

            var owner = application.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if (owner == null && application.MainWindow != null && PresentationSource.FromVisual(application.MainWindow) != null)
                owner = application.MainWindow;

            return owner == window ? null : owner;
        }
    }
}
