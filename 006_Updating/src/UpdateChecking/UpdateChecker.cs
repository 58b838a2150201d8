using System;
using Common;
using Common.Events;
using Common.Skinning;
using Foundation.Logging;
using ApiInterface;
using Newtonsoft.Json;

namespace Updating.UpdateChecking
{
	/// <summary>
	/// Polls for a newer app version every 12 hours. After an update is found it polls every 30
	/// minutes, unless a postponement is in effect.
	/// </summary>
	public class UpdateChecker : WorkerService
	{
		private const int IdleCheckIntervalInMinutes = 720;
		private const int UpdateFoundCheckIntervalInMinutes = 30;

		private readonly ClientPcConfigurationManager _configurationManager;
		private readonly IEventPublisher _eventPublisher;
		private readonly UpdateApiClient _apiClient;
		private readonly SkinningLabels _skinningLabels;
		private readonly ILog _log;
        private bool _postponed;

		public UpdateChecker( ClientPcConfigurationManager configManager, IEventPublisher eventPublisher,
		SkinningLabels skinningLabels, UpdateApiClient apiClient, ILog log = null )
		{
			_configurationManager = configManager;
			_eventPublisher = eventPublisher;
			_apiClient = apiClient;
			_log = log;
			_skinningLabels = skinningLabels;
            // A positive saved interval is a persisted postponement in minutes. It overrides both
            // default intervals.
            _postponed = _configurationManager.Configuration.UpdateCheckInterval > 0;
			WorkInterval = TimeSpan.FromMinutes( IdleCheckIntervalInMinutes );

			if (_postponed)
		    {
		        WorkInterval = TimeSpan.FromMinutes(_configurationManager.Configuration.UpdateCheckInterval);
            }
		}

		private void CheckForUpdates()
		{
			var updateInfo = GetAvailableUpdate(_configurationManager.Configuration.VersionInfo.VersionNumber);
			var isVdi = _configurationManager.ProgramConfiguration.IsVdiClient;
			var isMsi = _configurationManager.ProgramConfiguration.IsMsiDeployment;

            if (!updateInfo.UpdateAvailable || isVdi || isMsi) 
				return;

            // While postponed, finding an update does not shorten the interval.
            if(!_postponed)
			    WorkInterval = TimeSpan.FromMinutes( UpdateFoundCheckIntervalInMinutes );
			
			// The toast repeats on every check while the update remains available.
			ShowToast( updateInfo.UpdateVersionAvailable );
		}

		private void ShowToast( string version )
		{
			_eventPublisher.Publish( new UpdateToastEvent
			{
				MessageId = "UpdateAvailable",
				Version = version,
				Timer = 10
			} );
		}

		public void Start()
		{
			Start( WorkInterval );
		}

		protected override void DoServiceWork()
		{
			CheckForUpdates();
		}

		public UpdateInfo GetAvailableUpdate()
		{
			_configurationManager.ReloadVersionInfo();
			var currentVersion = _configurationManager.Configuration.VersionInfo.VersionNumber;
			return GetAvailableUpdate( currentVersion );
		}

		public UpdateInfo GetAvailableUpdate( string currentVersion )
		{
			var result = new UpdateInfo();
			try
			{
				// VDI and MSI clients never report an update.
				var updateAvailable = !_configurationManager.ProgramConfiguration.IsVdiClient &&
									  !_configurationManager.ProgramConfiguration.IsMsiDeployment;

				if (updateAvailable)
				{
					var response = _apiClient.GetLatestVersion( Paths.ProgramDataPath, _skinningLabels.UpdateName );
					var jsonObject = JsonConvert.DeserializeObject<VersionInfo>( response );

					_log?.LogInfo( "Current version: {0} server response {1}", currentVersion, jsonObject.VersionNumber );

					// Any difference counts as an update, including a server version lower than
					// the current one.
					if (currentVersion != jsonObject.VersionNumber)
					{
						result = new UpdateInfo( true, jsonObject.Type, jsonObject.VersionNumber );
					}
				}
			}
			catch (Exception e)
			{
				// On failure the default UpdateInfo is returned, which reports no update.
				_log?.LogException(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, "Check update failed." );
			}

			return result;
		}

        public void PostponeUpdate(int hours)
        {
            _postponed = true;
            // For example, 3 hours gives 180 minutes. The value is saved so the postponement still
            // applies after a restart.
            var postponeMinutes = hours * 60;
            WorkInterval = TimeSpan.FromMinutes(postponeMinutes);
            CancelCurrentWork();
            _configurationManager.Configuration.UpdateCheckInterval = postponeMinutes;
            _configurationManager.SaveClientPcConfigFile();
        }
	
    }

	public class UpdateInfo
	{
		public UpdateInfo()
		{
			UpdateAvailable = false;
			UpdateType = VersionType.Minor;
			UpdateVersionAvailable = string.Empty;
		}

		public UpdateInfo(bool updateAvailable, VersionType updateType, string updateVersionAvailable)
		{
			UpdateAvailable = updateAvailable;
			UpdateType = updateType;
			UpdateVersionAvailable = updateVersionAvailable;
		}
		public bool UpdateAvailable { get; set; }
		public VersionType UpdateType { get; set; }
		public string UpdateVersionAvailable { get; set; }
	}
}
