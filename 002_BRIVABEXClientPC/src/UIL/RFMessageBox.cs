using BRIVABEX.ClientPC.ViewModels;
using Caliburn.Micro;

namespace BRIVABEX.ClientPC.UIL
{
    /// <summary>
    /// Shows a MessageBoxViewModel as a dialog: true for Yes, false for No, null for OK or close.
    /// </summary>
    public class RFMessageBox
    {
        private readonly IWindowManager _windowManager;

        public RFMessageBox(IWindowManager windowManager)
        {
            _windowManager = windowManager;
        }

        public bool? Show(string title, string message, bool isQuestion)
        {
            return _windowManager.ShowDialog(new MessageBoxViewModel(title, message, isQuestion));
        }
    }
}
