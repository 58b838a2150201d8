namespace Common
{
    /// <summary>
    /// The user's settings, kept as JSON in ClientPcConfiguration.cfg in the user's configuration
    /// folder. Paths default to folders under that folder; UserValid "U000" means signed out.
    /// </summary>
    public class ClientPcConfiguration
    {
        public string UserConfigPath { get; set; }
        public string FilePath { get; set; }
        public string TempFilePath { get; set; }
        public string DataDrive { get; set; }
        public string DriveLetter { get; set; } = "Z:";
        public string NetName { get; set; }
        public string LocalStorageConnectionString { get; set; }

        public string UserId { get; set; }
        public string UserValid { get; set; } = "U000";
        public string UserData { get; set; }
        public string UserFirstName { get; set; }
        public string UserLastName { get; set; }
        public string UserCompanyName { get; set; }
        public string UserProfilePicture { get; set; }
        public bool UserInMultipleCompanies { get; set; }
        public string UserInputDomain { get; set; }
        public string PrimaryUrl { get; set; }
        public string UmbrellaAuthority { get; set; }
        public bool OAuthEnabled { get; set; }
        public string DeviceId { get; set; }
        public string OAuthDeviceId { get; set; }
        public string ClientType { get; set; } = "Pc";

        public bool AutoStart { get; set; } = true;
        public int CacheDelay { get; set; } = 7;
        public bool DebugMode { get; set; }
        public bool DisableFileToast { get; set; }
        public bool? DisableIncomingFilesToasts { get; set; }
        public bool? DisableOutgoingFilesToasts { get; set; }
        public string OverwriteLanguage { get; set; }

        /// <summary>
        /// Minutes between update checks once the user postponed an update; 0 when not postponed.
        /// </summary>
        public int UpdateCheckInterval { get; set; }

        public VersionInfo VersionInfo { get; set; }
    }
}
