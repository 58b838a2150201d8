using System;
using System.Diagnostics;
using System.IO;

namespace CloudUpdater
{
    /// <summary>
    /// Installs the C++ runtime from the VCRedistributable folder beside this executable's parent
    /// directory.
    /// </summary>
    internal class VCPlusPlusInstaller
    {
        public void InstallVCPlusPlus()
        {
            InstallVersion("x86");
        }

        /// <summary>
        /// Shows progress without prompts, never restarts, and blocks until the installer exits.
        /// </summary>
        private void InstallVersion(string version)
        {
            var currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var redistributablePath = Path.Combine(currentDirectory, "..", "VCRedistributable");
            var arguments = "/install /passive /norestart";
            var startInfo = new ProcessStartInfo(Path.Combine(redistributablePath, $"vc_redist.{version}.exe"));
            startInfo.Arguments = arguments;
            var process = Process.Start(startInfo);
            process.WaitForExit();
        }
    }
}
