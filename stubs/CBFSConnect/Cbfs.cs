// Stand-in for the CBFS Connect library (callback.CBFSConnect): the driver members the installer
// calls (install, uninstall, driver status, module version). Written from the callers. The
// installed driver is kept where a driver service is kept, as a key in
// HKLM\SYSTEM\CurrentControlSet\Services (Mono emulates the registry), so its state lasts
// between processes; the installed module version is this library's own version.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

[assembly: AssemblyVersion("1.0.0.0")]

namespace callback.CBFSConnect
{
    public partial class Cbfs
    {
        private const int SERVICE_RUNNING = 4;
        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_ACCESS_DENIED = 5;

        /// <summary>
        /// The driver's state (a service status such as 4 = running), 0 when it is not installed.
        /// </summary>
        public int GetDriverStatus(string productGuid, int module)
        {
            using (var key = OpenService(productGuid, false))
                return key == null ? 0 : (int)key.GetValue("Status", 0);
        }

        /// <summary>
        /// Four 16-bit parts, high to low; 0 when the driver is not installed.
        /// </summary>
        public long GetModuleVersion(string productGuid, int module)
        {
            using (var key = OpenService(productGuid, false))
                return key == null ? 0 : long.Parse((string)key.GetValue("ModuleVersion", "0"));
        }

        /// <summary>
        /// Installs the driver from the cab file; returns 0, or a non-zero value when a reboot is
        /// needed (an older driver was in place).
        /// </summary>
        public int Install(string cabFileName, string productGuid, string pathToInstall, int modulesToInstall, int flags)
        {
            if (!File.Exists(cabFileName))
                throw new CBFSConnectCbfsException(ERROR_FILE_NOT_FOUND, "The system cannot find the file specified: " + cabFileName);

            var version = typeof(Cbfs).Assembly.GetName().Version;
            var moduleVersion = ((long)version.Major << 48) | ((long)version.Minor << 32) | ((long)version.Build << 16) | (long)version.Revision;
            var installedVersion = GetModuleVersion(productGuid, modulesToInstall);
            var rebootNeeded = installedVersion != 0 && installedVersion != moduleVersion;
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(ServicePath(productGuid)))
                {
                    key.SetValue("ImagePath", Path.Combine(pathToInstall ?? "", "drivers", "cbfs.sys"));
                    key.SetValue("Modules", modulesToInstall);
                    key.SetValue("ModuleVersion", moduleVersion.ToString());
                    key.SetValue("Status", SERVICE_RUNNING);
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new CBFSConnectCbfsException(ERROR_ACCESS_DENIED, "Access is denied. " + ex.Message);
            }
            return rebootNeeded ? 1 : 0;
        }

        /// <summary>
        /// Removes the driver; returns 0 (also when it was not installed).
        /// </summary>
        public int Uninstall(string cabFileName, string productGuid, string installedPath, int flags)
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(ServicePath(productGuid), false);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new CBFSConnectCbfsException(ERROR_ACCESS_DENIED, "Access is denied. " + ex.Message);
            }
            return 0;
        }

        private static string ServicePath(string productGuid)
        {
            return @"SYSTEM\CurrentControlSet\Services\cbfs_" + productGuid.Trim('{', '}').ToUpperInvariant();
        }

        private static RegistryKey OpenService(string productGuid, bool writable)
        {
            return Registry.LocalMachine.OpenSubKey(ServicePath(productGuid), writable);
        }
    }
}
