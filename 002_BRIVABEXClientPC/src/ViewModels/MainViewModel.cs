/*
 * Acts as the main window's view model. It shows one child screen at a time: the app logo while
 * logged out and the left panel once logged in. It reacts to login, logout, loading-overlay and
 * save-size messages from the event aggregator, and stores the window layout as JSON in the user
 * config folder. Size and location are written by separate methods that share one file. The size
 * writer replaces the whole file with a null location. The location and normal-size writers read
 * the file back and change only their part, so the order of saves decides what ends up on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Models;
using BRIVABEX.ClientPC.Views;
using Caliburn.Micro;
using Common;
using Common.Events.Messages;
using Common.Skinning;
using Newtonsoft.Json;
using Screen = Caliburn.Micro.Screen;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class MainViewModel : Conductor<Screen>,
        IHandle<LoginMessage>,
        IHandle<LogoutMessage>,
        IHandle<ToggleLoadingVisibilityMessage>,
        IHandle<SaveMainWindowSizeMessage>
    {
        /// <summary>
        /// Every read and write joins this name with the configured UserConfigPath, so all the save
        /// methods and GetLayoutInfo work on the same single file.
        /// </summary>
        private const string WindowLayoutFileName = "MainWindowLayout.json";
        private readonly AppLogoViewModel _appLogo;
        private readonly ClientPcConfigurationManager _configurationManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly LeftPanelViewModel _leftPanel;
        private readonly SkinningLabels _skinningLabels;
        private string _applicationTitle;
        private bool _loadingMessageIsVisible;
        /// <summary>
        /// Remembers the login state across activations, so OnActivate can pick the left panel or
        /// the app logo when the window is shown again.
        /// </summary>
        private bool _loggedIn;
        private bool _poweredByIsVisible;
        private bool _supportButtonIsVisible;

        public MainViewModel(
            IEventAggregator eventAggregator,
            SkinningLabels skinningLabels,
            LeftPanelViewModel leftPanel,
            LoadingMessageViewModel loadingMessage,
            ClientPcConfigurationManager configurationManager,
            RightPanelViewModel rightPanel,
            AppLogoViewModel appLogo)
        {
            _eventAggregator = eventAggregator;
            // Subscribing in the constructor means the Handle methods receive messages from the
            // moment the aggregator creates this object, even before the view exists.
            _eventAggregator.Subscribe(this);
            _skinningLabels = skinningLabels;
            _leftPanel = leftPanel;
            _configurationManager = configurationManager;
            RightPanel = rightPanel;
            LoadingMessage = loadingMessage;
            _appLogo = appLogo;

            // The title and the visibility of the powered-by label and support button start from
            // the skinning labels; the setters raise change notifications for bindings.
            ApplicationTitle = _skinningLabels.ProductName;
            PoweredByIsVisible = _skinningLabels.PoweredByIsVisible;
            SupportButtonIsVisible = _skinningLabels.SupportLinkIsVisible;
        }

        public bool SupportButtonIsVisible
        {
            get => _supportButtonIsVisible;
            set
            {
                _supportButtonIsVisible = value;
                NotifyOfPropertyChange(() => SupportButtonIsVisible);
            }
        }

        public bool PoweredByIsVisible
        {
            get => _poweredByIsVisible;
            set
            {
                _poweredByIsVisible = value;
                NotifyOfPropertyChange(() => PoweredByIsVisible);
            }
        }

        public RightPanelViewModel RightPanel { get; }
        public LoadingMessageViewModel LoadingMessage { get; }

        public bool LoadingMessageIsVisible
        {
            get => _loadingMessageIsVisible;

            set
            {
                _loadingMessageIsVisible = value;
                NotifyOfPropertyChange(() => LoadingMessageIsVisible);
            }
        }

        public string ApplicationTitle
        {
            get => _applicationTitle;
            set
            {
                _applicationTitle = value;
                NotifyOfPropertyChange(() => ApplicationTitle);
            }
        }

        /// <summary>
        /// In the code shown, this is only set to false, in TrayHide; other code sets it to true.
        /// </summary>
        public bool Showing { get; set; }

        public void Handle(LoginMessage message)
        {
            // Without a view yet, only the flag is set, and OnActivate activates the left panel
            // later.
            var view = GetView();
            if (view != null)
                ActivateItem(_leftPanel);
            _loggedIn = true;
        }

        public void Handle(LogoutMessage message)
        {
            _loggedIn = false;
            // Swaps the conducted screen back to the logo at once, whatever is showing.
            ShowAppLogo();
        }

        public void Handle(SaveMainWindowSizeMessage message)
        {
            SaveMainWindowSizeInfo();
        }

        public void Handle(ToggleLoadingVisibilityMessage message)
        {
            // Marshalled to the UI thread because SetLoadingVisibility touches the view and a
            // bound property, while the message may be published from another thread.
            Execute.OnUIThread(() =>
            {
                SetLoadingVisibility(message.Visible);
            });
        }

        protected override void OnActivate()
        {
            if (_loggedIn)
                ActivateItem(_leftPanel);
            else
                ShowAppLogo();

            // The keyboard shortcuts below are attached only in debug mode and only when a view
            // exists.
            if (!_configurationManager.Configuration.DebugMode)
                return;

            var currentView = GetView();
            if (currentView == null)
                return;

            // Captured by the handler, so it holds the previous key across key-down events.
            // Pressing LeftCtrl then E publishes DebugEnrollment. Pressing Ctrl, E, C publishes
            // nothing for C, because lastKey is then E rather than LeftCtrl.
            var lastKey = Key.None;
            var view = (MainView) currentView;
            Keyboard.AddKeyDownHandler(view, (sender, args) =>
            {
                if (lastKey == Key.LeftCtrl)
                    switch (args.Key)
                    {
                        case Key.E:
                            _eventAggregator.PublishOnUIThread(new DebugMessage(DebugMessageType.DebugEnrollment));
                            break;
                        case Key.C:
                            _eventAggregator.PublishOnUIThread(new DebugMessage(DebugMessageType.DebugClassification));
                            break;
                        case Key.M:
                            _eventAggregator.PublishOnUIThread(new DebugMessage(DebugMessageType.DebugMandatory));
                            break;
                        case Key.U:
                            _eventAggregator.PublishOnUIThread(new DebugMessage(DebugMessageType.DebugUserPresence));
                            break;
                    }

                lastKey = args.Key;
            });
        }

        public void UpdateUiForSize()
        {
            // Runs on the UI thread because it calls into the window; any exception is logged
            // instead of thrown.
            Execute.OnUIThread(() =>
            {
                try
                {
                    var currentView = GetView();
                    if (currentView == null)
                        return;

                    var view = (MainView) currentView;
                    view.SetMaximizeButtonSymbol();
                }
                catch (Exception e)
                {
                    Serilog.Log.Error(e, "Could not UpdateUiForSize");
                }
            });
        }

        public WindowLayoutInfo GetLayoutInfo()
        {
            var layoutInfoPath = Path.Combine(_configurationManager.Configuration.UserConfigPath,
                WindowLayoutFileName);

            // A missing file yields null, and callers must handle it; read or JSON errors are not
            // caught here.
            if (!File.Exists(layoutInfoPath))
                return null;

            var json = File.ReadAllText(layoutInfoPath);

            return JsonConvert.DeserializeObject<WindowLayoutInfo>(json);
        }

        private void SetLoadingVisibility(bool visible)
        {
            var view = (MainView) GetView();

            // While the loading overlay shows, the window stops taking mouse input; hiding the
            // overlay restores it.
            if (view != null)
                view.IsHitTestVisible = !visible;

            LoadingMessageIsVisible = visible;
        }

        /// <summary>
        ///     Perform all the things we need to when we hide the UI
        /// </summary>
        public void TrayHide()
        {
            // Size is saved before location. SaveMainWindowSizeInfo rewrites the file with a null
            // location, and SaveMainWindowLocation then reads that file and fills the location
            // back in. Reversing the two would leave the location null.
            Showing = false;
            SaveMainWindowSizeInfo();
            SaveMainWindowLocation();
        }

        private void ShowAppLogo()
        {
            ActivateItem(_appLogo);
        }

        public void OpenSupport()
        {
            Process.Start(_skinningLabels.SupportUrl);
        }

        public void BringToFront()
        {
            var view = (MainView) GetView();
            view?.BringToFront();
        }

        /// <summary>
        ///     Saves window sizes in the layout file but leaves the existing position information unchanged.
        /// </summary>
        public void SaveMainWindowNormalSize()
        {
            try
            {
                var view = (MainView) GetView();
                if (view == null)
                    return;

                var layoutInfo = GetLayoutInfo();
                // With no layout file there is nothing to update, so no file is created here.
                if (layoutInfo == null)
                    return;

                // Keeps the stored window state and current size and replaces only the normal
                // size. When the file has no size data, it falls back to WindowState.Normal and an
                // empty Size.
                layoutInfo.SizeInfo = new WindowSizeInfo(layoutInfo.SizeInfo?.WindowState ?? WindowState.Normal,
                    layoutInfo.SizeInfo?.CurrentSize ?? new Size(), view.NormalSize);

                SaveMainWindowLayoutInfo(layoutInfo);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Could not save current main window normal size");
            }
        }

        /// <summary>
        ///     Saves the location information, but leaves remaining values on record unchanged
        /// </summary>
        public void SaveMainWindowLocation()
        {
            try
            {
                var view = (MainView) GetView();
                if (view == null)
                    return;

                // If no file exists this is null, the next line throws, and the catch below logs
                // it without writing anything.
                var layoutInfo = GetLayoutInfo();
                layoutInfo.LocationInfo = new WindowLocationInfo(view.Left, view.Top);

                SaveMainWindowLayoutInfo(layoutInfo);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Could not save current main window location");
            }
        }

        /// <remarks>
        ///     Do not catch exceptions. If we cannot save the information then there is no point continuing with the window close
        /// </remarks>
        private void SaveMainWindowLayoutInfo(WindowLayoutInfo layoutInfo)
        {
            var layoutInfoPath = Path.Combine(_configurationManager.Configuration.UserConfigPath,
                WindowLayoutFileName);

            // The whole object is serialized, so null parts are written as null and the file's old
            // contents are replaced completely.
            var json = JsonConvert.SerializeObject(layoutInfo);

            File.WriteAllText(layoutInfoPath, json);
        }

        public void SaveMainWindowSizeInfo()
        {
            try
            {
                var view = (MainView) GetView();
                if (view == null)
                    return;

                // RenderSize is recorded as the current size, alongside the window state and the
                // normal size reported by the view.
                var sizeInfo = new WindowSizeInfo(view.WindowState, view.RenderSize, view.NormalSize);
                // Because the location is null here, a later SaveMainWindowLocation is needed to
                // put the position back into the file.
                var layoutInfo = new WindowLayoutInfo(sizeInfo,
                    null); // write null for the location info so that it does not get updated on disk

                SaveMainWindowLayoutInfo(layoutInfo);
            }
            catch (Exception e)
            {
                Serilog.Log.Error(e, "Could not save current main window size");
            }
        }
    }
}
