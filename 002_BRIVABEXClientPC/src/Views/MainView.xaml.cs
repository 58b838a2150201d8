/*
 * Code-behind for the main window. It provides its own dragging, minimise, maximise and tray-hide
 * handling, and it turns closing into hiding. Hiding and showing keep the MainViewModel's Showing
 * flag in step, and hiding also saves the window's size and location. Software-only rendering is
 * switched on when the skinning labels ask for it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using BRIVABEX.ClientPC.UIL;
using BRIVABEX.ClientPC.ViewModels;
using Common;
using Common.Skinning;
using Foundation.Logging;

namespace BRIVABEX.ClientPC.Views
{
    public partial class MainView
    {
        public MainView()
        {
            InitializeComponent();

            Icon = IconProvider.GetIconSource();
            // Limits the height to the primary screen's maximised height, so a maximised window
            // stays within that height.
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
        }

        public Size NormalSize { get; private set; }

        private void Rectangle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left) Move();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // A separate SkinningManager is created here with a null logger and is only used to
            // read the SoftwareRendering setting.
            var skinningManager = new SkinningManager(null as ILog);
            var skinningLabels = skinningManager.LoadSkinningLabels();

            if (!skinningLabels.SoftwareRendering) return;

            // The HwndSource exists only once the source is initialized, so this cannot be done in
            // the constructor.
            if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource hwndSource &&
                hwndSource.CompositionTarget != null)
            {
                hwndSource.CompositionTarget.RenderMode =
                    System.Windows.Interop.RenderMode.SoftwareOnly;
            }
        }

        private void ApplicationTitle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left) Move();
        }

        private void Move()
        {
            // Dragging a maximised window first restores it and moves its top edge to the top of
            // the screen, so the drag starts from there.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                Top = 0;
            }

            DragMove();
        }

        private void MainView_OnDeactivated(object sender, EventArgs e)
        {
            OpenSupport.Focus();
        }

        private void TrayHide_Click(object sender, RoutedEventArgs e)
        {
            MyHide();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void MainView_OnLoaded(object sender, RoutedEventArgs e)
        {
            var vm = (MainViewModel) DataContext;
            // This is evaluated once, at load: while the loading message is visible, the whole
            // window ignores mouse input.
            IsHitTestVisible = !vm.LoadingMessageIsVisible;
        }

        private void MainView_OnClosing(object sender, CancelEventArgs e)
        {
            MyHide();
            // Cancelling turns every close request into a hide, so the window object survives and
            // BringToFront can show it again.
            e.Cancel = true;
        }

        private void MyHide()
        {
            Hide();
            var vm = (MainViewModel) DataContext;
            vm.Showing = false;
            vm.SaveMainWindowSizeInfo();
            vm.SaveMainWindowLocation();
        }

        public void BringToFront()
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;

            Show();

            var vm = (MainViewModel) DataContext;
            vm.Showing = true;

            Activate();
        }

        private void Maximize_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void ToggleMaximize()
        {
            var vm = (MainViewModel) DataContext;

            if (WindowState == WindowState.Normal)
            {
                NormalSize = RenderSize;
                vm.SaveMainWindowNormalSize();
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowState = WindowState.Normal;

                // Restores the normal size stored by the view model; when no layout or size info
                // exists, the method returns and WPF's own restored size is kept.
                var sizeInfo = vm.GetLayoutInfo()?.SizeInfo;
                if (sizeInfo == null) return;

                Width = sizeInfo.NormalSize.Width;
                Height = sizeInfo.NormalSize.Height;
            }

            SetMaximizeButtonSymbol();
        }

        public void SetMaximizeButtonSymbol()
        {
            var textBlock = (System.Windows.Controls.TextBlock) Maximize.Content;
            textBlock.Text = WindowState == WindowState.Normal ? "\uE922" : "\uE923";
        }
    }
}
