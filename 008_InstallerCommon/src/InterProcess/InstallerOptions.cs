/*
 * Settings passed between the launching process and the elevated installer, turned into and read
 * back from command-line arguments by InstallerProcess.
 */
using System;
using System.IO;


namespace Installer.Common.InterProcess
{
    public struct InstallerOptions
    {
        /// <summary>
        /// Public mutable fields on a struct that is copied on assignment, so ParseArguments edits
        /// a copy of the defaults.
        /// </summary>
        public bool Uninstall;
        public ApplicationComponents Components;
        public string SourceDirectory;
        public string DestinationDirectory;
        public string LogFilePath;
        public string UserContextSid;
        public string ResultFile;
        public bool UserContextPreferred;

        public static InstallerOptions CreateDefault()
        {
            // The defaults select all three components, use the application base directory for
            // both directories, and put a log file named with the current time there.
            var logFileName = $"Installer logfile {DateTime.Now:yyyy-MM-dd hh-mm-ss}.txt";
            return new InstallerOptions
            {
                Uninstall = false,
                Components = ApplicationComponents.Cbfs
                             | ApplicationComponents.ShellContextMenu
                             | ApplicationComponents.ShellIconOverlay,
                SourceDirectory = AppDomain.CurrentDomain.BaseDirectory,
                DestinationDirectory = AppDomain.CurrentDomain.BaseDirectory,
                LogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logFileName),
                UserContextSid = null,
                ResultFile = null,
                UserContextPreferred = false
            };
        }
    }
}
