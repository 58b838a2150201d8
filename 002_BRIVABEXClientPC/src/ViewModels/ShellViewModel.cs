/*
 * Acts as the application's root Caliburn.Micro conductor. It is built with every collaborator
 * injected, subscribes itself to the event aggregator, and then reacts to published messages for
 * login, logout, restart, conflict prompts, public links, progress toasts and debugging. When the
 * view is ready it checks external components, starts the toast manager and the service host,
 * hides the splash screen and runs a login through the long-task runner. A login message then
 * starts the background services and builds the taskbar jump list. The flags _servicesStarted and
 * _showMainWindowInProgress keep the stop and show steps from running twice. Every shutdown path,
 * whether confirmed by the user, caused by a Windows session ending or part of a restart, stops
 * services before CloseApplication shuts the WPF application down.
 */
using System;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using ApiInterface.Dtos;
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Extensions;
using BRIVABEX.ClientPC.InstallationManaging;
using BRIVABEX.ClientPC.Interfaces;
using BRIVABEX.ClientPC.Login;
using BRIVABEX.ClientPC.Logging;
using BRIVABEX.ClientPC.Managers;
using BRIVABEX.ClientPC.Models;
using BRIVABEX.ClientPC.UIL;
using BRIVABEX.ClientPC.Views;
using Common;
using Common.Events.Messages;
using Common.Skinning;
using DataAccess;
using DataAccess.Interfaces;
using DataAccess.Models;
using Microsoft.Win32;
using OblaRo;
using Serilog;
using Serilog.Events;
using Updating.UpdateChecking;
using Cultures = Localization.Cultures.Resources;
using SessionEvent = DataAccess.Models.SessionEvent;

namespace BRIVABEX.ClientPC.ViewModels
{
    /// <summary>
    /// Handlers declared through IHandle return void, and those declared through IHandleWithTask
    /// return a Task. The one instance serves all of these interfaces and registers itself with the
    /// aggregator in the constructor.
    /// </summary>
    public class ShellViewModel : Conductor<Screen>,
                                  IShell, IBrowserOpener, IShareOpener,
                                  IHandleWithTask<RestartMessage>,
                                  IHandleWithTask<LogoutMessage>,
                                  IHandle<ToggleToastContainerMessage>,
                                  IHandle<ToggleTaskOverlayMessage>,
                                  IHandle<AutoStartChangedMessage>,
                                  IHandle<LanguageChangedMessage>,
                                  IHandleWithTask<LoginMessage>,
                                  IHandleWithTask<RetryLoginMessage>,
                                  IHandle<ConflictPromptMessage>,
                                  IHandle<ShareEventMessage>,
                                  IHandle<OldLoginFinishedMessage>,
                                  IHandle<CreatePublicLinkMessage>,
                                  IHandle<DebugMessage>,
                                  IHandle<CancelDownloadMessage>,
                                  IHandle<PauseUploadMessage>,
                                  IHandle<ResumeUploadMessage>,
                                  IHandle<OpenExplorerMessage>
    {
        /// <summary>
        /// Combined with the folder of the executing assembly in SetStartupExecutable. The result
        /// is written as the automatic-start entry, both for the AutoStart setting and before a
        /// computer restart.
        /// </summary>
        private const string NewClientExecutable = "BRIVABEX.ClientPC.exe";
        /// <summary>
        /// Written into Configuration.UserValid by ClearUserData.
        /// </summary>
        private const string UserInvalid = "U000";

        /// <summary>
        /// Serializes concurrent ConflictPromptMessage handlers, so the prompt's file details and
        /// _showingConflictPrompt are read and changed together.
        /// </summary>
        private static readonly object _conflictPromptLock = new object();
        private readonly string _applicationDirectory;
        private readonly AuthenticationViewModel _authViewModel;
        private readonly ClientPcConfigurationManager _configManager;
        private readonly ConflictPromptViewModel _conflictPrompt;
        private readonly WindowsCredentialManagerHelper _credentialManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly LongTaskRunner _longTaskRunner;
        private readonly MainViewModel _mainViewModel;
        private readonly RFMessageBox _messageBox;
        private readonly PublicLinkManager _publicLinkManager;
        private readonly PublicLinkCreateViewModel _publicLinkViewModel;
        private readonly RegistryHelper _registryHelper;
        private readonly IGarleVoEx _garleVo;
        private readonly SeriLogInterfacer _seriLog;
        private readonly ServiceHost _serviceHost;
        private readonly ISessionEventManager _sessionEventManager;
        private readonly ShareListItemManager _shareManager;
        private readonly SkinningLabels _skinningLabels;
        private readonly ToastContainerViewModel _toastContainerViewModel;
        private readonly IToastManager _toastManager;
        private readonly RefreshTokenLocalStorage _tokenStorage;
        private readonly TransferCheckTaskRunner _transferCheckTaskRunner;
        private readonly UpdateChecker _updateChecker;
        private readonly IWindowManager _windowManager;

        // Progress data
        private FileProgressToastEvent _contextMenuDownloadToastEvent;
        /// <summary>
        /// Set at the end of StartServices and cleared by StopServices. When it is false,
        /// StopServices skips closing the core services and the session event manager.
        /// </summary>
        private bool _servicesStarted;
        /// <summary>
        /// True while the conflict prompt is open. Further Toggle=true messages then only update
        /// the file details instead of opening a second window.
        /// </summary>
        private bool _showingConflictPrompt;
        /// <summary>
        /// Re-entry guard for TrayShow. It is reset on every exit path, including the catch, so a
        /// failed show does not block later ones.
        /// </summary>
        private bool _showMainWindowInProgress;
        /// <summary>
        /// Raw version text from configuration; the VersionString getter formats it for display.
        /// </summary>
        private string _versionString;

        public ShellViewModel(IEventAggregator eventAggregator, IWindowManager windowManager, IGarleVoEx garleVo,
                              ClientPcConfigurationManager configurationManager, SkinningLabels skinningLabels, MainViewModel mainView,
                              AuthenticationViewModel authView, LoadingMessageViewModel loadingMessageView, ToastContainerViewModel toastContainerView, 
                              ShareListItemManager shareManager, IToastManager toastManager, UpdateChecker updateChecker,
                              WindowsCredentialManagerHelper credentialManager, ConflictPromptViewModel conflictView, RegistryHelper registryHelper,
                              RFMessageBox messageBox, LongTaskRunner longTaskRunner, ServiceHost serviceHost,
                              TransferCheckTaskRunner transferCheckTaskRunner, SeriLogInterfacer seriLog, 
                              RefreshTokenLocalStorage tokenStorage, ISessionEventManager sessionEventManager, PublicLinkCreateViewModel publicLinkViewModel, 
                              PublicLinkManager publicLinkManager)
        {
            _eventAggregator = eventAggregator;
            // Because the subscription happens here, messages can reach the handlers before
            // OnViewReady has run.
            _eventAggregator.Subscribe(this);
            _windowManager = windowManager;
            _garleVo = garleVo;
            _configManager = configurationManager;
            _skinningLabels = skinningLabels;
            _mainViewModel = mainView;
            _authViewModel = authView;
            _conflictPrompt = conflictView;
            _toastContainerViewModel = toastContainerView;
            _shareManager = shareManager;
            _toastManager = toastManager;
            _updateChecker = updateChecker;
            _credentialManager = credentialManager;
            _registryHelper = registryHelper;
            _messageBox = messageBox;
            _longTaskRunner = longTaskRunner;
            _serviceHost = serviceHost;
            _transferCheckTaskRunner = transferCheckTaskRunner;
            _seriLog = seriLog;
            _tokenStorage = tokenStorage;
            _sessionEventManager = sessionEventManager;
            _publicLinkViewModel = publicLinkViewModel;
            _publicLinkManager = publicLinkManager;
            LoadingMessage = loadingMessageView;

            // Folder used to locate UpdateSettings.exe on restart. SetStartupExecutable uses the
            // executing assembly's location instead.
            _applicationDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // Starts empty. Items are added and removed only by the collection-changed handler
            // hooked up below.
            ShareMenuItems = new BindableCollection<MenuItem>();

            VersionString = _configManager.Configuration.VersionInfo.VersionNumber;
            // Bound command that opens the main window through TrayShow.
            ShowMainWindow = new DelegateCommand(TrayShow);

            Log.Information($"*** Application version: {Assembly.GetExecutingAssembly().GetName().Version} ***");
            _shareManager.Shares.CollectionChanged += Shares_CollectionChanged;

            // Static system event, detached again in CloseApplication. A Windows logoff or
            // shutdown closes the application after logging a session-end event.
            SystemEvents.SessionEnding += SystemEventsOnSessionEnding;
        }

        public LoadingMessageViewModel LoadingMessage { get; }

        public ICommand ShowMainWindow { get; }

        public BindableCollection<MenuItem> ShareMenuItems { get; set; }

        public string ProductName => _skinningLabels.ProductName;

        public string ApplicationTitle => ProductName;

        public string VersionString
        {
            get
            {
                try
                {
                    var version = new Version(_versionString);

                    var str = _skinningLabels.ProductName.ToLowerInvariant().Contains("beta") ? _versionString : version.ToString(3);

                    return $"v{str}";
                }
                catch
                {
                    return _versionString;
                }
            }
            set
            {
                _versionString = value;
                // Raises the change notification so bound views re-read the formatted getter.
                NotifyOfPropertyChange(() => VersionString);
            }
        }


        public void OpenBrowser()
        {
            _eventAggregator.PublishOnUIThread(new OpenBrowserMessage());
        }

        public void Handle(AutoStartChangedMessage message)
        {
            // Reapplies the registry start entry from the current AutoStart setting.
            SetAutoStart();
        }

        public void Handle(ConflictPromptMessage message)
        {
            lock (_conflictPromptLock)
            {
                if (message.Toggle)
                {
                    // Details are updated on every Toggle=true message, even while the prompt is
                    // already visible, so the window shows the newest conflict.
                    _conflictPrompt.FileName = message.FileName;
                    _conflictPrompt.Directory = message.Directory;
                    _conflictPrompt.RemoteUser = message.User;

                    if (!_showingConflictPrompt)
                    {
                        _showingConflictPrompt = true;

                        // The flag is set before the window is shown, so later messages do not
                        // show a second window while this one is open.
                        Execute.OnUIThread(() => { _windowManager.ShowWindow(_conflictPrompt); });
                    }
                }
                else
                {
                    // Toggle=false always closes the prompt and clears the flag, even if no prompt
                    // was shown. The message arrives off the UI thread, and the window closes on it.
                    Execute.OnUIThread(_conflictPrompt.Close);
                    _showingConflictPrompt = false;
                }
            }
        }

        /// <summary>
        /// async void because the IHandle contract returns void. Exceptions from the dialog flow
        /// therefore cannot be observed by the publisher.
        /// </summary>
        public async void Handle(CreatePublicLinkMessage message)
        {
            await OpenPublicLinkCreationDialog(message);
        }

        private async Task OpenPublicLinkCreationDialog(CreatePublicLinkMessage message)
        {
            // The whole flow runs on the UI thread because it may show a modal dialog and set
            // view-model properties.
            await Execute.OnUIThreadAsync(async () =>
            {
                var settings = new CreatePublicLinkDto();
                // When no dialog is wanted, the message already carries a status. That status goes
                // straight to result processing and no link is created here.
                if (!message.ShowDialog)
                {
                    _publicLinkManager.ProcessLinkCreationResult(message.Email, new PublicLinkCreationResult()
                    {
                        Status = message.Status
                    });
                    return;
                }

                // The company settings decide whether the user is asked for link options.
                var profile = await _publicLinkManager.GetCompanySettings(message.UserDomain, _configManager.Configuration.UserId,
                                                                          message.VirtualFile.ManagedShare.CompanyId);

                // A missing profile is reported as offline and nothing is created.
                if (profile == null)
                {
                    await _eventAggregator.PublishOnUIThreadAsync(new ShowOfflineToastMessage());
                    return;
                }

                // With a company default the user edits options in a modal dialog. Without one,
                // fixed settings are used: zero days to expire, an empty message and no password.
                if (profile.CompanyDefault != null)
                {
                    _publicLinkViewModel.CompanyInfo = profile;

                    // These two messages bracket the modal dialog so listeners can tell when it is
                    // open. Both are published on a background thread.
                    _eventAggregator.PublishOnBackgroundThread(new PublicLinkPopupShownMessage(true));
                    var dialogResult = _windowManager.ShowDialog(_publicLinkViewModel);
                    _eventAggregator.PublishOnBackgroundThread(new PublicLinkPopupShownMessage(false));

                    // A false or null dialog result, such as a cancel or a close, ends the flow
                    // without creating a link.
                    if (dialogResult != true) return;

                    settings = _publicLinkViewModel.PublicLinkSettings;
                }
                else
                {
                    settings.DaysToExpire = 0;
                    settings.Message = string.Empty;
                    settings.EnablePassword = false;
                    settings.Password = null;
                }

                // The target file and share are set after either branch, so they apply to dialog
                // settings and default settings alike.
                settings.InternalName = message.VirtualFile.InternalName;
                settings.ShareId = message.VirtualFile.ManagedShare.ShareId;
                _publicLinkManager.CreatePublicLink(settings, message);
            });
        }

        public void Handle(DebugMessage message)
        {
            // Logout goes through the real session-ending handler, which also closes the
            // application. Enum values not listed here do nothing.
            switch (message.MessageType)
            {
                case DebugMessageType.Logout:
                    SystemEventsOnSessionEnding(this, new SessionEndingEventArgs(SessionEndReasons.Logoff));
                    break;
                case DebugMessageType.ClearCache:
                    _garleVo.DebugClearCache();
                    break;
                case DebugMessageType.TestMessageBox:
                    _messageBox.Show("TEST!", "This is a test message box", false);
                    break;
                case DebugMessageType.CatchupMyFiles:
                    _garleVo.DebugCatchupShares();
                    break;
            }
        }

        // The progress toasts' buttons.
        public void Handle(CancelDownloadMessage message) => _garleVo.CancelDownload();

        /// <summary>
        /// Pause and resume messages both reach PauseOrContinueUpload; which action happens is
        /// decided inside that member.
        /// </summary>
        public void Handle(PauseUploadMessage message) => _garleVo.PauseOrContinueUpload();

        public void Handle(ResumeUploadMessage message) => _garleVo.PauseOrContinueUpload();

        // A click on a file toast shows its files in Explorer.
        public void Handle(OpenExplorerMessage message) => message.Paths?.ForEach(path => Process.Start("explorer.exe", $"/select,\"{path}\""));

        public void Handle(LanguageChangedMessage message)
        {
            // The jump list task title comes from localized resources, so the task is rebuilt when
            // the language changes.
            TranslateJumpList();
        }

        public void Handle(OldLoginFinishedMessage message)
        {
            // With OAuth enabled this message is ignored. Only the credential-based login flow
            // reacts to it here.
            if (_skinningLabels.OAuthIsEnabled) return;

            if (message.Success) OldLoginSuccessHandle();
            else OldLoginFailHandle();
        }

        public void Handle(ShareEventMessage message)
        {
            // The share root is the drive letter plus the share name: with DriveLetter X: and
            // share Docs it is X:\Docs. The path is matched by a case-insensitive prefix. The
            // first matching share in list order wins, and a path under no share publishes
            // nothing.
            var shareList = _garleVo.GetSharesList();
            foreach (var share in shareList)
            {
                var rootPath = $@"{_configManager.Configuration.DriveLetter}\{share.ShareName}";
                if (message.Path.ToLowerInvariant().StartsWith(rootPath.ToLowerInvariant()))
                {
                    // BeginPublishOnUIThread does not wait for the handlers to run.
                    _eventAggregator.BeginPublishOnUIThread(new ShareEventUiMessage(share.ShareId, message.Path, message.Type));
                    break;
                }
            }
        }

        public void Handle(ToggleTaskOverlayMessage message)
        {
            // The taskbar overlay is updated on every message, whether or not the progress toast
            // is shown.
            Execute.OnUIThread(() =>
            {
                var shellView = (ShellView) GetView();
                shellView.SetTaskbarOverlay(message.Downloading);
            });

            // While Showing is true, a single progress toast event is reused. The first message
            // creates it, and later messages update its text and sizes.
            if (message.Showing)
            {
                _contextMenuDownloadToastEvent?.UpdateDownloadMessage(message.Message);

                if (_contextMenuDownloadToastEvent != null)
                {
                    _contextMenuDownloadToastEvent.TotalSize = message.TotalSize;
                    _contextMenuDownloadToastEvent.DownloadedSize = message.DownloadedSize;
                }
                else
                {
                    _contextMenuDownloadToastEvent = new FileProgressToastEvent(message.Message,
                                                                                TransferType.Download, message.TotalSize,
                                                                                message.DownloadedSize);
                }
            }
            else
            {
                // After Dispose the field is cleared, so the next Showing message creates a new
                // event.
                _contextMenuDownloadToastEvent?.Dispose();
                _contextMenuDownloadToastEvent = null;
            }
        }

        public void Handle(ToggleToastContainerMessage message)
        {
            // Only showing is handled; a hide request does nothing here.
            if (message.Show) _windowManager.ShowWindow(_toastContainerViewModel);
        }

        public async Task Handle(LoginMessage message)
        {
            // Starts the update checker, then runs StartServices under the long-task runner.
            _updateChecker.Start();
            await _longTaskRunner.RunTask(StartServices());
        }

        public async Task Handle(LogoutMessage message)
        {
            // The main window is shown first, so the user sees the login flow that RetryLogin
            // starts.
            TrayShow();
            await RetryLogin();
        }

        public async Task Handle(RestartMessage message)
        {
            await Restart();
        }

        public async Task Handle(RetryLoginMessage message)
        {
            await RetryLogin();
        }

        public void OpenShare(object shareObject)
        {
            // The parameter is the ShareListItem stored on the menu item by AddShareToContextMenu.
            // Any other type throws an invalid cast.
            var share = (ShareListItem) shareObject;

            _shareManager.Explore(share);
        }

        private async Task RetryLogin()
        {
            // The loading indicator goes on before clearing. ClearState deletes the stored
            // credentials, so the credential-based login in PerformNewLogin then runs without
            // saved credentials.
            _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(true));
            await _longTaskRunner.RunTask(ClearState(), true);
            await PerformNewLogin();
        }

        private void Shares_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Keeps the context menu in step with the share collection. Add and Remove map item by
            // item, Replace and Move change nothing, and Reset empties the menu.
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                    foreach (var item in e.NewItems)
                        AddShareToContextMenu((ShareListItem)item);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems)
                        RemoveShareFromContextMenu((ShareListItem)item);
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    ShareMenuItems.Clear();
                    break;
                default:
                    // Reached only by a value outside the five defined collection actions.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// async void override. The steps run in this order: auto-start entry, component check,
        /// toasts, update checker when no refresh token is stored, service host, hiding the splash
        /// screen, and finally login through Start.
        /// </summary>
        protected override async void OnViewReady(object view)
        {
            SetAutoStart();
            await EnsureAllComponentsAreInstalled();
            _toastManager.Start();
            // With no refresh token, the update checker starts here; otherwise it is left to the
            // LoginMessage handler.
            if (string.IsNullOrEmpty(_tokenStorage.GetRefreshToken())) _updateChecker.Start();

            try
            {
                // A failure to open the service host is only logged, and startup continues.
                _serviceHost.Open();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when opening service host");
            }

            HideSplashScreen();

            // Start stops any running services and then performs a new login.
            await _longTaskRunner.RunTask(Start());
        }
        private void OldLoginSuccessHandle()
        {
            HideSplashScreen();
        }

        private void OldLoginFailHandle()
        {
            // The clear is not awaited, so the splash screen is hidden while user data may still
            // be being cleared.
            _longTaskRunner.RunTask(ClearState(), true);
            HideSplashScreen();
        }

   
        /// <summary>
        /// Runs on a Windows logoff or shutdown and on the Logout debug message. It logs a session
        /// end that the user did not trigger and closes synchronously, without asking for
        /// confirmation.
        /// </summary>
        private void SystemEventsOnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            Log.Information($"Windows session ending because {e.Reason}. Closing");
            LogSessionExit(false, reason: e.Reason.ToString());
            StopAndCloseApplication();
        }

        /// <summary>
        /// Order of steps: user data is cleared while services may still be running, then services
        /// stop with cleanup set to true, then the share list is reset.
        /// </summary>
        private async Task ClearState()
        {
            await ClearUserData();
            StopServices(true);
            Reset();
        }

        private void SetJumpList()
        {
            // Replaces the application's jump list with one that holds only the open-folder task.
            var jumpList = new JumpList();

            var openFolderTask = CreateOpenFolderTask();

            jumpList.JumpItems.Add(openFolderTask);

            JumpList.SetJumpList(Application.Current, jumpList);
        }

        private void TranslateJumpList()
        {
            // Rebuilds the task in the current culture and applies it to the existing jump list.
            // This depends on SetJumpList having run first.
            var jumpList = JumpList.GetJumpList(Application.Current);

            var openFolderTask = CreateOpenFolderTask();

            jumpList.JumpItems.Clear();

            jumpList.JumpItems.Add(openFolderTask);

            jumpList.Apply();
        }

        private JumpTask CreateOpenFolderTask()
        {
            // Runs explorer.exe from the Windows folder with the drive root as its argument, for
            // example X:\ when DriveLetter is X:.
            var openFolderTask = new JumpTask
            {
                Title = Cultures.l_openfolder,
                ApplicationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                Arguments = _configManager.Configuration.DriveLetter + "\\",
                Description = Cultures.l_openfolder,
                IconResourcePath = @"%windir%\system32\shell32.dll",
                IconResourceIndex = 9
            };

            return openFolderTask;
        }

        private async Task ClearUserData()
        {
            // Deletes the stored credentials, resets the user fields in configuration and saves
            // them, and only then asks downloads to cancel.
            Log.Information("ShellViewModel: Clearing user data");
            _credentialManager.DeleteCredentials("IxreVex");

            _configManager.Configuration.UserValid = UserInvalid; //Making the login to be redone.
            _configManager.Configuration.UserData = null;
            _configManager.Configuration.PrimaryUrl = string.Empty;
            _configManager.Configuration.UserId = string.Empty;
            _configManager.Configuration.NetName = string.Empty;
            _configManager.Configuration.UserFirstName = string.Empty;
            _configManager.Configuration.UserLastName = string.Empty;
            _configManager.Configuration.UserCompanyName = string.Empty;
            _configManager.Configuration.UserProfilePicture = string.Empty;
            _configManager.Configuration.UmbrellaAuthority = string.Empty;
            _configManager.SaveClientPcConfigFile();

            _eventAggregator.PublishOnUIThread(new ShouldCancelDownloadMessage());
            // Waits one second after publishing the cancel request, giving it time to take effect
            // before ClearData and the session events are cleared.
            await Task.Delay(1000);

            _garleVo.ClearData();
            _sessionEventManager.ClearSessionEvents();
        }

        private void RestartTheComputer()
        {
            var process = new Process();
            process.StartInfo.FileName = "shutdown.exe";
            // /r restarts the computer and /t 0 sets no delay. The application shuts down right
            // after starting the process.
            process.StartInfo.Arguments = "/r /t 0";
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.Start();
            Application.Current.Shutdown();
        }

        private async Task EnsureAllComponentsAreInstalled()
        {
            // The MSI install checks the status of the components, so no need to this again when it is start from the MSI 
            if (!_configManager.ProgramConfiguration.IsMsiDeployment)
            {
                var appdirectory = AppDomain.CurrentDomain.BaseDirectory;
                var installHelper = new InstallationManager(_seriLog);
                // For VDI clients this is false.
                var shouldInstallMissingComponents = !_configManager.ProgramConfiguration.IsVdiClient
                                                  && !_configManager.ProgramConfiguration.IsMsiDeployment;
                var installerResult = installHelper.EnsureExternalComponentsBeingInstalled(appdirectory, shouldInstallMissingComponents);

                // Each installer result decides whether startup continues, a restart is offered,
                // or the application closes.
                switch (installerResult)
                {
                    // For a required restart, the application shuts down whether or not the user
                    // agrees. Agreeing also stops the services, writes the start entry and
                    // restarts the computer.
                    case InstallerResult.RestartRequired:
                        var restartMessage = $"{Cultures.l_Updated_Restart_Needed}{Environment.NewLine}{Cultures.l_ButtonRestart}?";

                        var confirmed = _messageBox.Show(_skinningLabels.ProductName, restartMessage, true);

                        if (confirmed.HasValue && confirmed.Value) 
                        {
                            await StopAllServicesAsync();
                            // The start entry is written before restarting so the client starts
                            // again after the computer comes back up.
                            SetStartupExecutable(NewClientExecutable);
                            RestartTheComputer();
                            CloseApplication();
                        }

                        Application.Current.Shutdown();
                        break;
                    // A suggested restart is optional, and declining it lets startup continue.
                    case InstallerResult.RestartSuggested:
                        var confirmed2 = _messageBox.Show(_skinningLabels.ProductName, Cultures.l_Restart_required, true);

                        if (confirmed2.HasValue && confirmed2.Value)
                        {
                            await StopAllServicesAsync();
                            SetStartupExecutable(NewClientExecutable);
                            RestartTheComputer();
                            CloseApplication();
                        }
                        break;
                    // Shows an error and closes without offering a restart.
                    case InstallerResult.Stop:
                        _messageBox.Show(_skinningLabels.ProductName, Cultures.ELDOS107, true);
                        await StopAllServicesAsync();
                        CloseApplication();
                        break;
                    case InstallerResult.Ok:
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private void SetAutoStart()
        {
            // Keeps the registry start entry in line with the AutoStart setting. It is called when
            // the view is ready and when the setting changes.
            if (_configManager.Configuration.AutoStart) SetStartupExecutable(NewClientExecutable);
            else RemoveStartupExecutable();
        }


        private async Task Start()
        {
            await ReStartServices();
        }

        private async Task ReStartServices()
        {
            // When services have not been started, StopServices only writes its log lines, so on
            // first start this simply leads into the login.
            StopServices(false);
            await PerformNewLogin();
        }

        private async Task StartServices()
        {
            Log.Information("Starting services");

            _sessionEventManager.Start();
            // The restart prompt runs on the UI thread before the login is started.
            var restartRequired = _garleVo.StartServices();
            if (restartRequired) Execute.OnUIThread(RestartTheComputerWithPrompt);

            _garleVo.StartLogin();
            _garleVo.Started = true;

            // The jump list is built on the UI thread, and _servicesStarted becomes true only
            // after that has completed.
            await Execute.OnUIThreadAsync(SetJumpList);
            _servicesStarted = true;
            Log.Information("Services started");
        }

        private void RestartTheComputerWithPrompt()
        {
            var restartMessage = $"{Cultures.l_Updated_Restart_Needed}{Environment.NewLine}{Cultures.l_ButtonRestart}?";

            var confirmed = _messageBox.Show(_skinningLabels.ProductName, restartMessage, true);

            // Restarts only on an explicit yes; a null or false result leaves the computer
            // running.
            if (confirmed.HasValue && confirmed.Value) RestartTheComputer();
        }

        private async Task PerformNewLogin()
        {
            _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(true));

            // Chooses the flow by the concrete type of the injected authentication view model.
            // Both checks run, so a type that matches neither shows nothing and leaves the loading
            // indicator on.
            if (_authViewModel is LoginViewModel loginViewModel)
            {
                var credentials = _credentialManager.GetCredentials("IxreVex");

                // When no credentials are stored, a null user name and password are passed. A
                // failed login shows the main window.
                var isLoggedIn = await loginViewModel.Login(credentials?.UserName, credentials?.Password, false);
                if (!isLoggedIn) TrayShow();

                _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(false));
            }

            if (_authViewModel is OAuthViewModel oAuthViewModel)
            {
                var token = _tokenStorage.GetRefreshToken();

                // Without a refresh token, the main window is shown for an interactive login. With
                // one, the stored token refreshes authentication without showing the window first.
                if (string.IsNullOrEmpty(token))
                {
                    Log.Information("No refresh token stored. Showing the main window");
                    TrayShow();
                    await oAuthViewModel.Authenticate();
                }
                else
                {
                    Log.Information("Stored refresh token found");
                    await oAuthViewModel.RefreshAuthentication(token);
                }
            }
        }

        private void TrayShow()
        {
            Execute.OnUIThread(() =>
            {
                try
                {
                    // Guards against re-entry while a show is already running on the UI thread.
                    if (_showMainWindowInProgress) return;
                    _showMainWindowInProgress = true;

                    var shellView = (ShellView) GetView();
                    // A null view skips this step, because null == false evaluates to false. If
                    // the main view model already reports Showing, the flag is cleared and the
                    // method stops.
                    if (shellView?.IsVisible == false) _mainViewModel.BringToFront();
                    if (_mainViewModel.Showing)
                    {
                        _showMainWindowInProgress = false;
                        return;
                    }

                    // The saved layout supplies size and window state as dynamic settings for
                    // ShowWindow. With no saved size, the window manager's defaults apply.
                    var layoutInfo = _mainViewModel.GetLayoutInfo();
                    dynamic options = new ExpandoObject();
                    if (layoutInfo?.SizeInfo != null)
                    {
                        // Configuring the window size
                        options.Width = layoutInfo.SizeInfo.CurrentSize.Width;
                        options.Height = layoutInfo.SizeInfo.CurrentSize.Height;
                        options.WindowState = layoutInfo.SizeInfo.WindowState;
                        options.NormalSize = layoutInfo.SizeInfo.NormalSize;
                    }

                    _windowManager.ShowWindow(_mainViewModel, null, options);

                    // Showing is set after ShowWindow, so later calls return early.
                    _mainViewModel.Showing = true;
                    _mainViewModel.UpdateUiForSize();
                    _showMainWindowInProgress = false;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "------------ TrayShow crashed");
                    _showMainWindowInProgress = false;
                }
            });
        }

        private void HideSplashScreen()
        {
            Execute.OnUIThread(() =>
            {
                var shellView = (ShellView)GetView();
                // Hides the view only while it is visible, so repeated calls from the different
                // login paths do nothing once it is hidden.
                if (shellView.IsVisible) shellView.Hide();
            });
        }

        private void AddShareToContextMenu(ShareListItem s)
        {
            Image shareIcon = new Image
            {
                Source = new BitmapImage(
                            new Uri("pack://application:,,,/CM.ClientPC;component/Images/ContextMenu/Share.png"))
            };

            // Each item carries its share as the command parameter, which OpenShare casts back.
            // The header is the share name, which RemoveShareFromContextMenu later matches on.
            ShareMenuItems.Add(new MenuItem()
            {
                Icon = shareIcon,
                Header = s.Name,
                Command = new DelegateCommand(OpenShare),
                CommandParameter = s
            });
        }

        private void RemoveShareFromContextMenu(ShareListItem s)
        {
            // Matches by header text, so with two shares of the same name the first menu item is
            // removed. If none matches, Remove receives null and the menu stays unchanged.
            var item = ShareMenuItems.FirstOrDefault((i) =>
            {
                var header = i.Header as string;
                return header != null && header == s.Name;
            });
            ShareMenuItems.Remove(item);
        }

        public void AppExit()
        {
            // Exiting from the UI asks for confirmation first. On yes, the window size is saved
            // and shutdown runs through the transfer-check runner.
            var confirmed = _messageBox.Show(_skinningLabels.ProductName, Cultures.l_CloseDrive, true);

            if (confirmed.HasValue && confirmed.Value)
            {
                Log.Information("User confirmed exit. Closing");

                SaveMainWindowSize();

                _transferCheckTaskRunner.Run(async () =>
                {
                    await StopAndCloseApplicationAsync();
                });
            }
        }

        private void LogSessionExit(bool userTriggered, string reason = null)
        {
            var sessionName = userTriggered ? "User triggered" : "System session ending";
            // A null reason leaves Message null; otherwise Logoff, for example, becomes "Reason:
            // Logoff".
            var sessionReason = reason != null ? $"Reason: {reason}" : null;
            var sessionEvent = new SessionEvent
            {
                StartTime = DateTime.Now,
                ActionType = ActionType.SessionEnd,
                FileName = sessionName,
                Message = sessionReason
            };
            // The same event object is pushed twice: first with only a start time, then again
            // after an end time has been added.
            _sessionEventManager.PushSessionEvent(sessionEvent, true);

            sessionEvent.EndTime = DateTime.Now;
            _sessionEventManager.PushSessionEvent(sessionEvent, false);
        }
        private void SaveMainWindowSize()
        {
            _eventAggregator.PublishOnUIThread(new SaveMainWindowSizeMessage());
        }

        private async Task StopAndCloseApplicationAsync()
        {
            // User-triggered path: the conflict prompt closes first, services stop through the
            // long-task runner, and the session end is logged as user triggered before closing.
            _conflictPrompt.Close();
            await StopAllServicesAsync();
            LogSessionExit(true);
            CloseApplication();
        }

        private void StopAndCloseApplication()
        {
            // Synchronous variant used on session ending. It does not log a session end, because
            // its caller already did.
            _conflictPrompt.Close();
            StopAllServices();
            CloseApplication();
        }

        private void StopAllServices()
        {
            // Stops in this order: update checker, toast manager, service host, then the core
            // services with cleanup set to false.
            Log.Information("Stopping all services");

            _updateChecker.Stop();
            _toastManager.Stop();
            _serviceHost.Close();
            StopServices(false);
        }

        private async Task StopAllServicesAsync()
        {
            await _longTaskRunner.Run(StopAllServices, true);
        }

        private void CloseApplication()
        {
            Log.Information("Exiting");
            Closewindows();
            // Detaches the static session-ending handler before shutdown so SystemEvents no longer
            // references this instance.
            SystemEvents.SessionEnding -= SystemEventsOnSessionEnding;
            Application.Current.Shutdown();
        }

        private void Closewindows()
        {
            TryClose();
            _mainViewModel.TryClose();
        }

        private async Task Restart()
        {
            // Stops everything, passes the current process name to UpdateSettings.exe as its
            // argument, and then closes.
            await _longTaskRunner.Run(() =>
            {
                var process = Process.GetCurrentProcess().ProcessName;
                CloseAndLaunchProcess(process);
            }, true);
        }

        private void CloseAndLaunchProcess(string processName)
        {
            StopAllServices();

            // A failure to start UpdateSettings.exe is ignored, and the application still closes.
            try
            {
                var updateSettingsExecutable = Path.Combine(_applicationDirectory, "UpdateSettings.exe");
                Process.Start(updateSettingsExecutable, processName);
            }
            catch
            {
            }

            // CloseApplication closes windows, so it is marshalled to the UI thread from the
            // long-task runner's work.
            Execute.OnUIThread(CloseApplication);
        }

        private void Reset()
        {
            _shareManager.Reset();
        }

        private void StopServices(bool cleanup)
        {
            // The cleanup flag is passed on to CloseGarleVo. _servicesStarted is cleared even when
            // nothing was running.
            if (_servicesStarted)
            {
                Log.Information("Stopping services");

                _garleVo.CloseGarleVo(cleanup);
                _sessionEventManager.Stop();
            }

            _servicesStarted = false;

            Log.Information("Services stopped");
        }

        private void SetStartupExecutable(string executable)
        {
            // Uses the executing assembly's folder. For example, C:\App plus NewClientExecutable
            // gives the full path that is stored as the start entry.
            var appDirectory =
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            var executableFullpath = Path.Combine(appDirectory, executable);

            _registryHelper.AddOrUpdateAutomaticallyStart(executableFullpath);
        }

        private void RemoveStartupExecutable()
        {
            _registryHelper.RemoveAutomaticallyStart();
        }
    }
}
