/*
 * Hosts the tray notify icon and the taskbar entry: it shows and closes custom toast balloons and
 * sets a download overlay on the taskbar button.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using BRIVABEX.ClientPC.UIL;

namespace BRIVABEX.ClientPC.Views
{
    public partial class ShellView
    {
        private readonly BitmapImage _taskbarOverlay;

        public ShellView()
        {
            InitializeComponent();
            MyNotifyIcon.Icon = IconProvider.GetIcon();

            _taskbarOverlay = new BitmapImage(
                new Uri("pack://application:,,,/CM.ClientPC;component/Images/Download_Taskbar.png"));
        }

        public void ShowToast(UIElement toastContainer)
        {
            // InvokeAsync queues the work on the window's dispatcher, so ShowToast and CloseToast
            // may be called from any thread.
            Dispatcher.InvokeAsync(() =>
            {
                MyNotifyIcon.ShowCustomBalloon(toastContainer, PopupAnimation.Fade, default);
            });
        }

        public void CloseToast()
        {
            Dispatcher.InvokeAsync(() => { MyNotifyIcon.CloseBalloon(); });
        }
 
        public void SetTaskbarOverlay(bool downloading)
        {
            // Unlike the toast methods, this assigns directly, so it has to be called on the UI
            // thread.
            TaskbarItem.Overlay = downloading ? _taskbarOverlay : null;
        }

        private void ShellView_OnLoaded(object sender, RoutedEventArgs e)
        {
            AltTabHelper.HideInAltTab(this);
        }
    }
}
