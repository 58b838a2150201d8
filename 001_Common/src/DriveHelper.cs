/*
 * Renames a drive by running an external script through cscript, and stores a drive letter as a
 * string value under the current user's registry. Both methods catch their own exceptions and
 * report them only through the optional log, so callers get no failure signal.
 */
using Foundation.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace Common
{
    public class DriveHelper
    {
        public static void SetDriveName(string driveLetter, string driveName, string appDirectory, ILog log = null)
        {
            Process process = new Process();
            try
            {
                try
                {
                    // Double quotes are removed so each value stays inside its own argument, and
                    // the letter gets a trailing backslash: "E" becomes E\. The script path is
                    // appended directly to appDirectory, so appDirectory must end with a
                    // separator.
                    string safeDriveLetter = driveLetter?.Replace("\"", string.Empty);
                    string safeDriveName = driveName?.Replace("\"", string.Empty);
                    process.StartInfo.FileName = "cscript";
                    process.StartInfo.Arguments = $"//B //Nologo \"{appDirectory}setDriveName.vbs\" {safeDriveLetter}\\ \"{safeDriveName}\"";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                    // Waits at most 20 seconds; on timeout the method returns while the script may
                    // still be running.
                    process.WaitForExit(20000);
                }
                catch (Exception ex)
                {
                    log?.LogException(ex, "Drive Rename failed");
                }
            }
            finally
            {
                process.Close();
            }
        }

        public static void RegisterDriveId(string driveLetter, ILog log = null)
        {
            try
            {
                using (RegistryKey ixreVexV2Key = Registry.CurrentUser.CreateSubKey(@"Software\IxreVexV2"))
                {
                    ixreVexV2Key?.SetValue("driveLetter", driveLetter, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                log?.LogException(ex, "Setting driveLetter key entry failed.");
            }
        }
    }
}
