// Stand-in for Hardcodet.NotifyIcon.Wpf: the tray icon control, written from the callers
// (ShellView sets Icon, ToolTip and ContextMenu, and shows and closes custom balloons). The icon
// sits in the notification area through the Windows Forms NotifyIcon; a right click opens the
// context menu with the icon's DataContext. A custom balloon is shown in a popup at the bottom
// right of the work area and closes again (after the timeout, if one is given).
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Threading;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using MouseButtons = System.Windows.Forms.MouseButtons;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement
    {
        private readonly NotifyIcon _notifyIcon = new NotifyIcon();
        private Popup _balloon;
        private DispatcherTimer _balloonTimer;

        public TaskbarIcon()
        {
            Visibility = Visibility.Collapsed;
            _notifyIcon.MouseUp += (sender, args) =>
            {
                if (args.Button != MouseButtons.Right || ContextMenu == null) return;

                ContextMenu.DataContext = DataContext;
                ContextMenu.Placement = PlacementMode.MousePoint;
                ContextMenu.IsOpen = true;
            };
            Dispatcher.ShutdownStarted += (sender, args) => _notifyIcon.Dispose();
        }

        /// <summary>
        /// The icon shown in the notification area; none hides it.
        /// </summary>
        public Icon Icon
        {
            get => _notifyIcon.Icon;
            set
            {
                _notifyIcon.Icon = value;
                _notifyIcon.Visible = value != null;
            }
        }

        /// <summary>
        /// Shows the element in a popup over the tray; a previous balloon is closed first. With a
        /// timeout (milliseconds) the balloon closes by itself.
        /// </summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            CloseBalloon();

            var workArea = SystemParameters.WorkArea;
            balloon.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            _balloon = new Popup
            {
                Child = balloon,
                PopupAnimation = animation,
                AllowsTransparency = true,
                StaysOpen = true,
                Placement = PlacementMode.AbsolutePoint,
                HorizontalOffset = workArea.Right - balloon.DesiredSize.Width,
                VerticalOffset = workArea.Bottom - balloon.DesiredSize.Height,
                IsOpen = true
            };

            if (timeout.HasValue)
            {
                _balloonTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(timeout.Value) };
                _balloonTimer.Tick += (sender, args) => CloseBalloon();
                _balloonTimer.Start();
            }
        }

        public void CloseBalloon()
        {
            _balloonTimer?.Stop();
            _balloonTimer = null;
            if (_balloon == null) return;

            _balloon.IsOpen = false;
            _balloon.Child = null;
            _balloon = null;
        }

        /// <summary>
        /// The tooltip text is the icon's hover text (Windows keeps at most 63 characters).
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ToolTipProperty)
            {
                var text = e.NewValue?.ToString() ?? string.Empty;
                _notifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
            }
        }
    }
}
