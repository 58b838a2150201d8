// Stand-in for Caliburn.Micro 3: the window manager interface, written from the callers
// (ShellViewModel and RFMessageBox show view models as windows and dialogs). It touches no WPF
// type, so a test can put its own in its place; the WPF one is WindowManager in Platform/.
using System.Collections.Generic;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        /// <summary>
        /// Shows the view model's view as a modal dialog; the result is the window's DialogResult.
        /// Settings are set on the window's properties of the same name.
        /// </summary>
        bool? ShowDialog(object rootModel, object context = null, IDictionary<string, object> settings = null);

        void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }
}
