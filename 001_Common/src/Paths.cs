using System;
using System.IO;

namespace Common
{
    /// <summary>
    /// Folders the programs share. Each is created when first asked for, except TempPath, which
    /// the client deletes at start.
    /// </summary>
    public static class Paths
    {
        /// <summary>
        /// The user's configuration folder: %LOCALAPPDATA%\RfUserData.
        /// </summary>
        internal static string UserConfigPath => Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RfUserData"));

        /// <summary>
        /// Downloads of the updater: installers, OEM packages and version files.
        /// </summary>
        public static string ProgramDataPath => Create(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxreVex", "ProgramData"));

        /// <summary>
        /// The branding folder SkinningManager reads first: program-name.ini and the images.
        /// </summary>
        public static string SkinningPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FirstTime", "Skinning");

        public static string TempPath => Path.Combine(Path.GetTempPath(), "IxreVex");

        private static string Create(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
