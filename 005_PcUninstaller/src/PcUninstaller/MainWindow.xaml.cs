/*
 * Runs the uninstaller's single window. The constructor loads missing assemblies from embedded
 * resources, gives InitializeUninstall two callbacks that it marshals onto the window's
 * dispatcher, and fills the labels with localized text. With a /s argument the window is hidden
 * and the uninstall runs at once. Otherwise the button first runs the uninstall through
 * AdminRunner and then becomes an OK button that quits. Any other close asks the user to confirm,
 * and NoPromptShutdown detaches that prompt before shutting down.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Common;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace PcUninstaller {
    public partial class MainWindow {
        /// <summary>
        /// Created in the constructor after the static callbacks are set; every handler uses it for
        /// localized strings and uninstall steps.
        /// </summary>
        private readonly InitializeUninstall uninstall;
        /// <summary>
        /// True until an uninstall succeeds; after that the same button quits instead of
        /// uninstalling again.
        /// </summary>
        private bool buttonActionIsUninstall = true;

        public MainWindow() {
            try {
                // Registered before InitializeComponent and before InitializeUninstall is built,
                // so an assembly missing on disk can already be loaded from resources on first
                // use.
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;
                InitializeComponent();
                // Static callbacks are set before the instance is created, so InitializeUninstall
                // has them from its construction onward.
                InitializeUninstall.SendClose = SendClose;
                InitializeUninstall.InitializeBranding = InitializeBranding;
                uninstall = new InitializeUninstall();
                uninstall.RequestNoPromptShutdown += NoPromptShutdown;

                UninstallerButton.Content = uninstall.GetText("l_Uninstall", null);
                DisplayTest2.Text = uninstall.GetText("l_UninstallMessage", null);

                string[] arguments = Environment.GetCommandLineArgs();
                // Silent mode: no button press and no close confirmation, since NoPromptShutdown
                // follows.
                if (arguments.Contains("/s")) {
                    Hide();
                    uninstall.Uninstall();
                    // The hidden window is never closed, so the program ends here.
                    NoPromptShutdown();
                }
            }
            catch (Exception e) {
                MessageBox.Show("Сan not start the installer, error: " + e);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            // The first press passes an empty argument string and the AdminRestart text to
            // AdminRunner; the lambda then shows the success text and turns the button into OK.
            if (buttonActionIsUninstall) {
                AdminRunner runner = new AdminRunner();
                runner.RunActionAsAdmin(string.Empty, () => {
                    uninstall.Uninstall();
                    DisplayTest2.Text = uninstall.GetText("l_UninstalledSuccess", null);
                    buttonActionIsUninstall = false;
                    UninstallerButton.Content = uninstall.GetText("lbl_ok", null);
                }, uninstall.GetText("AdminRestart", null));
            }
            else {
                NoPromptShutdown();
            }
        }

        private void NoPromptShutdown() {
            // Detaching first keeps Shutdown from triggering the confirmation prompt.
            Closing -= Window_Closing;
            Application.Current.Shutdown();
        }

        private Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args) {
            string assemblyName = args.Name.Split(',')[0].Trim();
            string resourceName = "PcUninstaller.Dll." + assemblyName + ".dll";
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

            // Null tells the runtime this handler cannot supply the assembly.
            if (stream == null) return null;

            byte[] data = null;
            byte[] buffer = new byte[16384];

            using (MemoryStream ms = new MemoryStream()) {
                int read;
                // Copies in 16 KB chunks until Read returns 0, because one Read may return less
                // than the whole stream.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    ms.Write(buffer, 0, read);
                }

                data = ms.ToArray();
            }

            return Assembly.Load(data);
        }

        /// <summary>
        /// Given to InitializeUninstall as its SendClose callback; Invoke runs CheckClose on the UI
        /// thread and waits, and errors are logged, not rethrown.
        /// </summary>
        public void SendClose(int close) {
            try {
                Dispatcher.Invoke(() => CheckClose(close));
            }
            catch (Exception e) {
                InitializeUninstall.WriteTolog("001: SendClose: " + e.GetBaseException());
            }
        }

        private void CheckClose(int close) {
            // Only 1 closes, and Close goes through Window_Closing, so the user still confirms.
            if (close.Equals(1))
                Close();
        }

        private void InitializeBranding(string path) {
            try {
                Dispatcher.Invoke(() => SetBranding(path));
            }
            catch (Exception e) {
                InitializeUninstall.WriteTolog("001.01: : SetBranding" + e.GetBaseException());
            }
        }

        private void SetBranding(string path) {
            bool useDefaultIcon = true;
            string aboutFile = path + "//FirstTime//Skinning//about page.bmp";
            string iconFile = path + "//FirstTime//Skinning//programIcon.ico";
            string iconFileAlt = path + "//FirstTime//Skinning//root.png";

            if (File.Exists(aboutFile))
                ImageSideBar.Source = new BitmapImage(new Uri(aboutFile));

            if (File.Exists(iconFile)) {
                // Extract the icon from the associated file.
                try {
                    // The icon is turned into an in-memory PNG for a WPF frame; any failure is
                    // ignored and leaves useDefaultIcon true, so root.png is tried next.
                    Icon newIcon = System.Drawing.Icon.ExtractAssociatedIcon(iconFile);
                    using (Bitmap bitmap = newIcon.ToBitmap()) {
                        MemoryStream memstream = new MemoryStream();
                        bitmap.Save(memstream, ImageFormat.Png);
                        this.Icon = BitmapFrame.Create(memstream);
                        useDefaultIcon = false;
                    }

                }
                catch (Exception) {
                }
            }

            if (useDefaultIcon) {
                if (File.Exists(iconFileAlt))
                    this.Icon = BitmapFrame.Create(new Uri(iconFileAlt));
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e) {
            string text = uninstall.GetText("l_UninstallCancelMessage", null);

            MessageBoxResult result = MessageBox.Show(text, "",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes) { 
                // Yes lets the close go on after removing auto start; No sets Cancel and the
                // window stays open.
                uninstall.RemoveAutoStart(); 
            }
            else { 
                e.Cancel = true;
            }
        }

        private void MainWindow_OnSourceInitialized(object sender, EventArgs e) {
            AdminRunner runner = new AdminRunner();
            // Runs once the window handle exists; a false result closes the window through the
            // same confirmation prompt.
            bool isAdmin = runner.EnsureRunningAsAdmin(string.Empty, uninstall.GetText("AdminRestart", null));
            if (!isAdmin)
                Close();
        }
    }
}
