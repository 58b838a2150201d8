using Microsoft.Win32;

namespace BRIVABEX.ClientPC.UIL
{
    /// <summary>
    /// The autostart entry: the value IxrevexV2 under the user's Run key (the one the uninstaller
    /// removes).
    /// </summary>
    public class RegistryHelper
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string StartupName = "IxrevexV2";

        public void AddOrUpdateAutomaticallyStart(string executable)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
                key.SetValue(StartupName, $"\"{executable}\"");
        }

        public void RemoveAutomaticallyStart()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                key?.DeleteValue(StartupName, false);
        }
    }
}
