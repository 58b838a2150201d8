using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace Common
{
    /// <summary>
    /// Loads the user's configuration from ClientPcConfiguration.cfg (JSON) and saves it back.
    /// Without a file the defaults are used until the first save. The deployment settings come
    /// from ProgramConfiguration.cfg beside the program, the version from Version.info there.
    /// </summary>
    public class ClientPcConfigurationManager
    {
        private const string ConfigFileName = "ClientPcConfiguration.cfg";
        private const string ProgramConfigFileName = "ProgramConfiguration.cfg";
        private const string VersionInfoFileName = "Version.info";

        private readonly string _configFilePath;

        /// <summary>
        /// configFilePath defaults to %LOCALAPPDATA%\RfUserData\ClientPcConfiguration.cfg.
        /// Credentials themselves stay with the callers' credential helper.
        /// </summary>
        public ClientPcConfigurationManager(WindowsCredentialManagerHelper credentialManager, string configFilePath = null)
        {
            _configFilePath = configFilePath ?? Path.Combine(Paths.UserConfigPath, ConfigFileName);
            UserConfigPath = Path.GetDirectoryName(_configFilePath);

            Configuration = File.Exists(_configFilePath)
                ? JsonConvert.DeserializeObject<ClientPcConfiguration>(File.ReadAllText(_configFilePath))
                : CreateDefaultConfiguration();

            var programConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProgramConfigFileName);
            ProgramConfiguration = File.Exists(programConfigFile)
                ? JsonConvert.DeserializeObject<ProgramConfiguration>(File.ReadAllText(programConfigFile))
                : new ProgramConfiguration();

            ReloadVersionInfo();
        }

        public string UserConfigPath { get; }
        public ClientPcConfiguration Configuration { get; }
        public ProgramConfiguration ProgramConfiguration { get; }

        /// <summary>
        /// Reads Version.info beside the program; without it the version is the program's
        /// assembly version.
        /// </summary>
        public void ReloadVersionInfo()
        {
            var versionFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, VersionInfoFileName);
            Configuration.VersionInfo = File.Exists(versionFile)
                ? JsonConvert.DeserializeObject<VersionInfo>(File.ReadAllText(versionFile))
                : new VersionInfo { VersionNumber = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString() };
        }

        public void SaveClientPcConfigFile()
        {
            Directory.CreateDirectory(UserConfigPath);
            File.WriteAllText(_configFilePath, JsonConvert.SerializeObject(Configuration, Formatting.Indented));
        }

        private ClientPcConfiguration CreateDefaultConfiguration()
        {
            var cachePath = Path.Combine(UserConfigPath, "Cache");
            return new ClientPcConfiguration
            {
                UserConfigPath = UserConfigPath,
                FilePath = Path.Combine(cachePath, "Files"),
                TempFilePath = Path.Combine(cachePath, "Temp"),
                DataDrive = Path.GetPathRoot(UserConfigPath),
                LocalStorageConnectionString = Path.Combine(UserConfigPath, "LocalStorage.db")
            };
        }
    }
}
