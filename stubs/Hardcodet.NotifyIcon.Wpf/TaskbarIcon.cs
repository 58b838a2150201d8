// Stand-in for Hardcodet.NotifyIcon.Wpf: the tray icon control, a plain stand-in written from the
// callers (ShellView sets Icon, ToolTip and ContextMenu, and shows and closes custom balloons). It
// shows nothing: no icon appears in the notification area, the context menu is not opened, and
// ShowCustomBalloon / CloseBalloon do nothing visible.
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement
    {
        public TaskbarIcon()
        {
            Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The icon for the notification area; kept, not shown.
        /// </summary>
        public Icon Icon { get; set; }

        /// <summary>
        /// Would show the element in a popup over the tray; here nothing is shown.
        /// </summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
        }

        public void CloseBalloon()
        {
        }
    }
}
