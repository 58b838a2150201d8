using System;
using System.Diagnostics;
using System.IO;

namespace Installer
{
    /// <summary>
    /// Runs an action while Windows Explorer is stopped, so the shell extensions it has loaded
    /// can be removed, and starts Explorer again afterwards if it was running.
    /// </summary>
    internal class ExplorerHelper
    {
        public void RunWithoutExplorer(Action action)
        {
            var explorers = Process.GetProcessesByName("explorer");
            foreach (var explorer in explorers)
            {
                explorer.Kill();
                explorer.WaitForExit();
            }

            try
            {
                action();
            }
            finally
            {
                // Windows may already have restarted the shell by itself.
                if (explorers.Length > 0 && Process.GetProcessesByName("explorer").Length == 0)
                    Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
            }
        }
    }
}
