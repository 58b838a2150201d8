/*
 * Starts the WPF client through Caliburn.Micro. The constructor sets up Serilog and exits if the
 * same user already runs an instance in this session. It then clears the temp folder, may offer a
 * C++ runtime install, hooks a CefSharp assembly resolver and starts CEF, and calls Initialize,
 * which runs Configure to fill the container. After that it may refresh OEM resources and
 * relaunch, and it runs Updater.ReInstall before returning. OnStartup aligns the stored OAuth flag
 * with the skin labels and shows the shell, and the static mutex taken in the instance check is
 * released on the OEM relaunch path and in OnExit.
 */
using ApiInterface;
using Caliburn.Micro;
using ClientPC.IPC;
using BRIVABEX.ClientPC.Controls;
using BRIVABEX.ClientPC.Events;
using BRIVABEX.ClientPC.IPC;
using BRIVABEX.ClientPC.Interfaces;
using BRIVABEX.ClientPC.Login;
using BRIVABEX.ClientPC.Logging;
using BRIVABEX.ClientPC.Managers;
using BRIVABEX.ClientPC.Models;
using BRIVABEX.ClientPC.UIL;
using BRIVABEX.ClientPC.ViewModels;
using BRIVABEX.ClientPC.Views;
using CefSharp;
using CefSharp.Wpf;
using Common;
using Common.Events;
using Common.Skinning;
using DataAccess;
using DataAccess.Interfaces;
using DataAccess.ShareDataAccess;
using IdentityModel.OidcClient.Browser;
using Localization;
using Localization.Cultures;
using LocalizationHandler = Localization.LocalizationHandler;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using OblaRo;
using OblaRo.DeviceId;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using Updating;
using Updating.UpdateChecking;

namespace BRIVABEX.ClientPC
{
	public class Bootstrapper : BootstrapperBase
	{
		/// <summary>
		/// Switch passed to the relaunched process after an OEM update, so that copy skips the
		/// update and does not relaunch again; UpdateOemResources looks for it in the raw
		/// command-line args.
		/// </summary>
		private const string SkipOemUpdateParameter = "/skipou";
		/// <summary>
		/// When present, OnStartup sleeps one second before reconciling configuration and showing
		/// the shell.
		/// </summary>
		private const string DelayStartupParameter = "/delay";
		/// <summary>
		/// Joined with the Windows user name to build the mutex name, so different users get
		/// different mutexes.
		/// </summary>
		private const string AppGuid = "06d40e55-bfd9-44dc-be66-e6f0f0e7474a";

		/// <summary>
		/// Static so the static ReleaseMutex can reach it from both the OEM relaunch path and
		/// OnExit; once acquired it is held until one of those runs.
		/// </summary>
		private static Mutex _appMutex;

		/// <summary>
		/// Returns true to mean the caller should exit. A held mutex alone is not enough: it must
		/// also find another process in the same session, with this executable's name or named
		/// "RfClientPCV2", whose Id differs from ours. A held mutex with no such process falls
		/// through to false, and any exception returns true.
		/// </summary>
		private static bool CheckIfOtherInstanceIsAlreadyRunning()
		{
			try
			{
				Log.Information("CheckIfOtherInstanceIsAlreadyRunning: Start");

				// "DOMAIN\alice" becomes "alice"; a name without a backslash is kept whole.
				var userName = WindowsIdentity.GetCurrent().Name.Split('\\').Last();
				_appMutex = new Mutex(false, $"{userName} - {AppGuid}");
				// A zero timeout means no waiting; true means this process now owns the mutex and
				// keeps it until ReleaseMutex.
				if (!_appMutex.WaitOne(0, false))
				{
					Log.Information("CheckIfOtherInstanceIsAlreadyRunning: Mutex is locked. Searching for identical processes");

					//if another process uses the mutex, check if there is a process with the same id but different pid
					var me = Process.GetCurrentProcess();
					var processesByName = Process.GetProcessesByName(me.ProcessName);
					var rfProcesses = Process.GetProcessesByName("RfClientPCV2");
					var processes = new List<Process>(processesByName);
					processes.AddRange(rfProcesses);
					// Processes in other sessions are filtered out and never count as a running
					// instance.
					var identicalProcesses = processes.Where(p => p.SessionId == me.SessionId);
					foreach (var identical in identicalProcesses)
					{
						// The current process always appears in its own name lookup, so it is
						// skipped.
						if (identical.Id == me.Id)
						{
							continue;
						}
						else
						{
							Log.Information("CheckIfOtherInstanceIsAlreadyRunning: Mutex is locked. Identical process found");
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "CheckIfOtherInstanceIsAlreadyRunning: Exception when checking mutex");
				// An error in the check is treated as "another instance runs", so the constructor
				// exits.
				return true;
			}

			Log.Information("CheckIfOtherInstanceIsAlreadyRunning: Clear. Returning false");
			return false;
		}

		/// <summary>
		/// Filled by Configure, which Initialize runs, and read through the overrides below; the
		/// constructor reads SkinningLabels from it, so Initialize must come before
		/// UpdateOemResources.
		/// </summary>
		private readonly SimpleContainer _Container = new SimpleContainer();

		/// <summary>
		/// Passing true ties the bootstrapper to the running WPF Application, whose events drive
		/// OnStartup, OnExit and OnUnhandledException. The config manager and logger built here are
		/// separate objects from the container's singletons.
		/// </summary>
		public Bootstrapper() : base(true)
		{
			var configManager = new ClientPcConfigurationManager(new WindowsCredentialManagerHelper());
			var seriLoggerInterfacer = new SeriLogInterfacer(configManager);
			var logger = seriLoggerInterfacer.UiLogger;
			// Set first so every later step, including the instance check, is logged.
			Log.Logger = logger;
			Log.Information("     ");
			Log.Information("First log");


			Log.Information("Bootstrapper ctor: Checking if another instance is running");
			//ONLY make 1 instance
			if (CheckIfOtherInstanceIsAlreadyRunning())
			{
				Log.Information("Bootstrapper ctor: Another instance is running. Exiting");
				// Ends the process at once; nothing below runs for a second instance.
				Environment.Exit(0);
			}
			Log.Information("Bootstrapper ctor: Another instance is not running. Initializing");

			// The temp folder is deleted only after the instance check, so a second launch leaves
			// the running instance's files alone.
			ClearTemp();

			// Do not worry about other installations, even if there are several, C++ runtime is cumulative
			Log.Information("Bootstrapper ctor: Ensuring VCPP");
			EnsureVCPlusPlusIsInstalled();

			Log.Information("Bootstrapper ctor: Hooking up assembly resolver");
			// Must be attached before InitializeCef, because the CefSharp assemblies are loaded
			// from the x64 or x86 subfolder through Resolver.
			AppDomain.CurrentDomain.AssemblyResolve += Resolver;

			Log.Information("Bootstrapper ctor: Initializing CEF");
			InitializeCef();

			Log.Information("Bootstrapper ctor: Initializing Bootstrapper");
			Initialize();
			Log.Information("Updating oem resources");
			var skinningLabels = _Container.GetInstance<SkinningLabels>();
			// May not return: a successful OEM update relaunches the app and exits this process.
			UpdateOemResources(Environment.GetCommandLineArgs(), skinningLabels, configManager);

			//ReInstall do not allow UI thread. Has to wait for it
			Log.Information("Reinstalling");
			// Runs synchronously on the constructor's thread; the log line after it only records
			// that it returned.
			Updater.ReInstall(seriLoggerInterfacer.UiLog);
			Log.Information("No need for reinstall");
		}

		private void ClearTemp()
		{
			try
			{
				// Recursive delete; a missing folder or a locked file throws, which is only
				// logged, and startup continues.
				Directory.Delete(Paths.TempPath, true);
				Log.Information($"Deleted temporary folder {Paths.TempPath}");
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Could not delete temp folder content. No worries. Will delete at next launch");
			}
		}

		private void EnsureVCPlusPlusIsInstalled()
		{
			var config = new ClientPcConfigurationManager(new WindowsCredentialManagerHelper());
			// MSI deployments and VDI clients skip both the check and the install prompt.
			if (config.ProgramConfiguration.IsMsiDeployment || config.ProgramConfiguration.IsVdiClient) return;

			if (!VCPlusPlusIsInstalled()) InstallVCPlusPlus();
		}

		private bool VCPlusPlusIsInstalled()
		{
			// The key's presence alone counts as installed; none of its values are read.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
			{
				if (key != null)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// NoInlining keeps the CefSharp types used here from being loaded while the constructor is
		/// compiled, which would happen before Resolver is attached.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void InitializeCef()
		{
			var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			var settings = new CefSettings
			{
				CefCommandLineArgs =
				{
					["disable-gpu-shader-disk-cache"] = "1",
					["disable-gpu-compositing"] = "1"
				},
				BrowserSubprocessPath =
					Path.Combine(assemblyPath,
						AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
						"CefSharp.BrowserSubprocess.exe"),
				UserAgent = "cef embedded browser",
				LogSeverity = LogSeverity.Disable // Disable spamming for "Trying to close parent"
			};

			// A separate SkinningManager is used because the container is still empty when CEF
			// starts.
			var skinningManager = new SkinningManager(null);
			var skinningLabels = skinningManager.LoadSkinningLabels();
			// A software-rendering skin turns off GPU acceleration on top of the two GPU switches
			// set above.
			if (skinningLabels.SoftwareRendering) settings.DisableGpuAcceleration();
			Cef.Initialize(settings, performDependencyCheck: false, browserProcessHandler: null);
		}

		/// <summary>
		/// Only CefSharp names are handled; returning null for all others leaves the runtime's
		/// normal resolution failure in place.
		/// </summary>
		private Assembly Resolver(object sender, ResolveEventArgs args)
		{
			if (args.Name.StartsWith("CefSharp"))
			{
				// "CefSharp.Wpf, Version=…, Culture=neutral" becomes "CefSharp.Wpf.dll"; the limit
				// of two parts keeps only the simple name.
				var assemblyName = args.Name.Split(new[] { ',' }, 2)[0] + ".dll";
				var archSpecificPath = Path.Combine(
					AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
					Environment.Is64BitProcess ? "x64" : "x86",
					assemblyName);
				// A missing file yields null, so the load fails as if no resolver were attached.
				var res = File.Exists(archSpecificPath)
				? Assembly.LoadFile(archSpecificPath)
				: null;

				return res;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Asks the user first; a No answer leaves the runtime uninstalled and startup continues.
		/// </summary>
		private static void InstallVCPlusPlus()
		{
			var skinningManager = new SkinningManager(null);
			var skinningLabels = skinningManager.LoadSkinningLabels();
			var formatedString = LocalizationHandler.FormatTranslation(Resources.VCPPInstallMessage, skinningLabels.ProductName);
			MessageBoxResult messageBoxResult = MessageBox.Show(
				formatedString,
				skinningLabels.ProductName,
				MessageBoxButton.YesNo);

			if (messageBoxResult == MessageBoxResult.Yes)
			{
				Updater.InstallVCPlusPlus();
			}
		}

		/// <summary>
		/// Runs from Initialize. RegisterInitializedComponents comes first because it builds some
		/// objects eagerly and RegisterServices needs SkinningLabels.
		/// </summary>
		protected override void Configure()
		{
			RegisterInitializedComponents();
			RegisterServices();
			RegisterGenericDependencies();
			RegisterViewModels();

			// ViewLocator derives a view name from a model name; these rules map each toast info
			// type to its control so Caliburn finds a view for it.
			ViewLocator.NameTransformer.AddRule(
				typeof(ToastEventUiInfo).FullName, typeof(StandardToastControl).FullName);

			ViewLocator.NameTransformer.AddRule(
				typeof(UpdateToastUiInfo).FullName, typeof(UpdateToastControl).FullName);

			ViewLocator.NameTransformer.AddRule(
				typeof(FileProgressToastUiInfo).FullName, typeof(FileProgressToastControl).FullName);
		}

		private void RegisterGenericDependencies()
		{
			_Container.Singleton<ShareListItemManager>();
			_Container.Singleton<RegistryHelper>();
			_Container.Singleton<ShareColorManager>();
			_Container.Singleton<UpdateApiClient>();
			_Container.Singleton<PublicLinkManager>();
		}

		private void RegisterServices()
		{
			_Container.Singleton<UpdateChecker>();
			_Container.Singleton<LongTaskRunner>();
		}

		/// <summary>
		/// Singleton calls only register types, but each RegisterInstance call builds its object
		/// immediately, so everything it resolves must already be registered above it. For example,
		/// SkinningLabels needs SkinningManager.
		/// </summary>
		private void RegisterInitializedComponents()
		{
			_Container.Singleton<WindowsCredentialManagerHelper>();
			_Container.Singleton<ClientPcConfigurationManager>();
			_Container.RegisterInstance(typeof(SeriLogInterfacer), null, new SeriLogInterfacer(_Container.GetInstance<ClientPcConfigurationManager>()));
			// MemoryCacheOptions implements IOptions<MemoryCacheOptions> by returning itself, so
			// it can be registered directly as the options.
			_Container.Singleton<IOptions<MemoryCacheOptions>, MemoryCacheOptions>();
			_Container.RegisterInstance(typeof(IMemoryCache), null, new MemoryCache(_Container.GetInstance<IOptions<MemoryCacheOptions>>()));
			_Container.Singleton<IEventAggregator, EventAggregator>();
			_Container.RegisterInstance(typeof(Foundation.Logging.ILog), null, _Container.GetInstance<SeriLogInterfacer>().UiLog);
			_Container.Singleton<SkinningManager>();
			// Skin labels are loaded once, and every later resolution gets this same instance.
			_Container.RegisterInstance(typeof(SkinningLabels), null, _Container.GetInstance<SkinningManager>().LoadSkinningLabels());
			_Container.Singleton<SqliteShareWriter>();
			_Container.Singleton<SessionDataAccess>();
			_Container.Singleton<ISessionEventManager, SessionEventManager>();
			_Container.Singleton<IDeviceIdProvider, DeviceIdProvider>();
			_Container.Singleton<RefreshTokenLocalStorage>();
			_Container.Singleton<ITokenHandler, AccessTokenHandler>();
			_Container.Singleton<IEventPublisher, EventPublisher>();
			_Container.Singleton<FolderIconManager>();
			_Container.Singleton<FolderIconSetter>();
			_Container.Singleton<ClientGatewayApiClient>();
			_Container.Singleton<FileCacheApiClient>();
			_Container.Singleton<UserGatewayApiClient>();
			_Container.Singleton<IGarleVoLog, SpaceManagerLogger>();
			_Container.Singleton<IGarleVoEx, GarleVo>();
			_Container.Singleton<IWindowManager, WindowManager>();
			_Container.Singleton<RFMessageBox>();
			_Container.Singleton<ToastEventHandler>();
			_Container.Singleton<ToastContainerViewModel>();
			_Container.Singleton<PublicLinkCreateViewModel>();
			_Container.Singleton<IToastManager, ToastManager>();
			_Container.Singleton<TransferCheckTaskRunner>();
			_Container.Singleton<IResourceService, ExplorerContextMenuResources>();
			_Container.Singleton<IIxreVexervice, IxreVexServiceImplementation>();
			_Container.Singleton<StatusServiceImplementation>();
			_Container.Singleton<AuthorityProvider>();
			_Container.Singleton<UmbrellaApiClient>();


			// Publish StatusService
			ServiceHost serviceHost = new ServiceHost(_Container.GetInstance<StatusServiceImplementation>(), new[] { global::ClientPC.IPC.Utilities.BaseUri });
			// A host built from an existing service object needs InstanceContextMode.Single, so it
			// is set on the host's service behavior.
			serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;
			// The endpoint address is the shared base URI plus "status", reached over named pipes.
			serviceHost.AddServiceEndpoint(typeof(global::ClientPC.IPC.IStatusService), new NetNamedPipeBinding(), "status");
			// The host is only registered here; it is not opened in this method.
			_Container.Instance(serviceHost);

			var skinningLabels = _Container.GetInstance<SkinningLabels>();
			// The sign-in flow is chosen once per run from the skin, and whoever resolves
			// AuthenticationViewModel gets the OAuth or the login view model accordingly.
			if (skinningLabels.OAuthIsEnabled)
			{
				_Container.Singleton<AuthenticationViewModel, OAuthViewModel>();
				_Container.Singleton<IBrowser, OAuthView>();
				_Container.Singleton<IdentityAuthenticator, IdentityAuthenticator>();
			}
			else
			{
				_Container.Singleton<AuthenticationViewModel, LoginViewModel>();
				_Container.Singleton<LoginAuthenticator, LoginAuthenticator>();
			}
		}

		private void RegisterViewModels()
		{
			_Container.Singleton<AppLogoViewModel, AppLogoViewModel>();

			_Container.Singleton<LeftPanelViewModel, LeftPanelViewModel>();
			_Container.Singleton<ConflictPromptViewModel>();

			_Container.Singleton<RightPanelViewModel, RightPanelViewModel>();
			_Container.Singleton<SettingsViewModel, SettingsViewModel>();
			_Container.Singleton<StorageViewModel, StorageViewModel>();
			_Container.Singleton<TabViewModel, TabViewModel>();
			_Container.Singleton<ShareListViewModel, ShareListViewModel>();
			_Container.Singleton<SessionLogViewModel, SessionLogViewModel>();
			_Container.Singleton<ServerStorageViewModel, ServerStorageViewModel>();
			_Container.Singleton<LocalStorageViewModel, LocalStorageViewModel>();
			_Container.Singleton<MainViewModel, MainViewModel>();
			_Container.Singleton<LoadingMessageViewModel, LoadingMessageViewModel>();
			_Container.Singleton<DetailedStorageViewModel, DetailedStorageViewModel>();

			// Registered under IShell, the type OnStartup asks Caliburn to display.
			_Container.Singleton<IShell, ShellViewModel>();

			_Container.Singleton<MailListViewModel>();
		}

		/// <summary>
		/// Caliburn resolves services through the same container; key may be null for unnamed
		/// registrations.
		/// </summary>
		protected override object GetInstance(Type service, string key)
		{
			return _Container.GetInstance(service, key);
		}

		protected override IEnumerable<object> GetAllInstances(Type service)
		{
			return _Container.GetAllInstances(service);
		}

		protected override void BuildUp(object instance)
		{
			_Container.BuildUp(instance);
		}

		protected override void OnStartup(object sender, StartupEventArgs e)
		{
			// Adds TLS 1.2 to the enabled protocols without removing any already set.
			ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
			Log.Information("OnStartup: SecurityProtocol set");

			var configManager = _Container.GetInstance<ClientPcConfigurationManager>();
			var skinningLabels = _Container.GetInstance<SkinningLabels>();

			var delayStartup = e.Args.Contains(DelayStartupParameter);
			if (delayStartup) Thread.Sleep(1000);

			// Switching from a non-OAuth configuration to an OAuth skin wipes the stored identity
			// and user data before saving. If OAuth is already on, nothing is written. A non-OAuth
			// skin always writes false and saves, even when nothing changed.
			if (skinningLabels.OAuthIsEnabled)
			{
				if (!configManager.Configuration.OAuthEnabled)
				{
					configManager.Configuration.OAuthEnabled = true;
					ClearUserInfo(configManager);
					ClearUserData();
					configManager.SaveClientPcConfigFile();
				}
			}
			else
			{
				configManager.Configuration.OAuthEnabled = false;
				configManager.SaveClientPcConfigFile();
			}

			DisplayRootViewFor<IShell>();
		}

		/// <summary>
		/// Skipped entirely when /skipou is present. If the updater reports a change, the app
		/// relaunches itself with /skipou, releases the mutex and exits. A false result means no
		/// update was needed or it failed, and startup continues.
		/// </summary>
		private void UpdateOemResources(string[] args, SkinningLabels skinningLabels, ClientPcConfigurationManager configManager)
		{
			var skipOemUpdate = args.Contains(SkipOemUpdateParameter);
			if (!skipOemUpdate)
			{
				Log.Information("UpdateOemResources: Should NOT skip oem update. Updating oem resources.");
				var updateApiClient = _Container.GetInstance<UpdateApiClient>();

				// Turns the CodeBase URI into a local file path that Process.Start accepts.
				var assemblyPath = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
				OemResourcesUpdater updater = new OemResourcesUpdater(skinningLabels, configManager, updateApiClient);
				var oemResourceUpdated = updater.Update();
				if (oemResourceUpdated)
				{
					Log.Information($"Updated oem resources. Restarting. ({assemblyPath})");
					Process.Start(assemblyPath, SkipOemUpdateParameter);
					// Releases this process's hold on the mutex before the forced exit.
					ReleaseMutex();
					Environment.Exit(0);
				}
				Log.Information("UpdateOemResources: No oem update needed or failed. Displaying main view.");
			}
			else
			{
				Log.Information("UpdateOemResources: Should skip oem update. Displaying main view.");
			}
		}

		/// <summary>
		/// ReleaseMutex throws when the current thread does not own the mutex or it is already
		/// disposed, and a null field throws too. All of these are swallowed, so calling this from
		/// both the relaunch path and OnExit does no harm.
		/// </summary>
		private static void ReleaseMutex()
		{
			try
			{
				_appMutex.ReleaseMutex();
				_appMutex.Dispose();
			}
			catch
			{
			}
		}

		private void ClearUserData()
		{
			// Resolved from the container on demand; only called when switching to OAuth.
			var spaceManager = _Container.GetInstance<IGarleVoEx>();
			spaceManager.ClearData();
		}

		private void ClearUserInfo(ClientPcConfigurationManager configManager)
		{
			// Resets the stored identity fields; "U000" is written to UserValid as given.
			configManager.Configuration.UserId = string.Empty;
			configManager.Configuration.UserValid = "U000";
			configManager.Configuration.UserData = null;
			configManager.Configuration.PrimaryUrl = string.Empty;
			configManager.Configuration.NetName = string.Empty;
			configManager.Configuration.UserFirstName = string.Empty;
			configManager.Configuration.UserLastName = string.Empty;
			configManager.Configuration.UserCompanyName = string.Empty;
			configManager.Configuration.UserProfilePicture = string.Empty;
			configManager.Configuration.UmbrellaAuthority = string.Empty;
		}

		protected override void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			// Only logs the exception with the sender's text; sender may be null, which logs a
			// null property.
			Log.Error(e.Exception, "Sender: {sender}", sender?.ToString());
		}

		protected override void OnExit(object sender, EventArgs e)
		{
			// Releases the instance mutex on normal shutdown.
			ReleaseMutex();
		}
	}
}
