/*
 * Places the toast window in the bottom-right corner of the work area and hides it from Alt+Tab
 * once it is loaded.
 */
using System.Windows;
using BRIVABEX.ClientPC.UIL;

namespace BRIVABEX.ClientPC.Views
{
    public partial class ToastContainerView
    {
        public ToastContainerView()
        {
            InitializeComponent();
        }

        private void ToastContainerView_OnLoaded(object sender, RoutedEventArgs e)
        {
            var workingArea = SystemParameters.WorkArea;
            // Uses the window's Width and Height, so both must be set explicitly for this
            // placement to work.
            Left = workingArea.Right - Width;
            Top = workingArea.Bottom - Height;

            AltTabHelper.HideInAltTab(this);
        }
    }
}
