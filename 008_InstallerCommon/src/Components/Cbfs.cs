/*
 * Installs, removes and checks a file-system driver module through the CBFS_Connect library, using
 * the cab file in the source directory and the Windows system directory. The static constructor
 * sets up the library loader before any instance method runs. CheckInstalled reads the driver's
 * packed version and accepts only 2017.16 or later. Install logs the driver status before and
 * after calling InstallDriver. Both Install and Uninstall treat a zero return code as Success and
 * rethrow library errors after logging.
 */
using System;
using System.IO;
using Foundation.OS;
using Installer.Common.Interfaces;

namespace Installer.Common.Components
{
    internal class Cbfs : BaseComponent, IElevatedComponentInstaller
    {
        /// <summary>
        /// Win32 access-denied code; both catch blocks compare NativeErrorCode against it only to
        /// log an administrator-rights hint before rethrowing.
        /// </summary>
        private const uint ERROR_ACCESS_DENIED = 0x00000005;

        /// <summary>
        /// Module selector passed to GetModuleStatus by both status helpers.
        /// </summary>
        private const uint ModuleDriver = 2;

        /// <summary>
        /// Runs once, before the first instance is created, so the loader is ready before any
        /// CBFS_Connect call.
        /// </summary>
        static Cbfs()
        {
            /* load library */
            var loaderHelper = Foundation.CbfsLoaderHelper.Instance;
            loaderHelper.InitializeCbfsLoader(loaderHelper.GetDefaultDllPath());
        }

        /// <summary>
        /// Uses the factory's file system helper, so callers need not supply one.
        /// </summary>
        public Cbfs(string sourceDirectory, string destinationDirectory, IInstallerLog log)
            : this(sourceDirectory, destinationDirectory, log, Factory.Instance.FileSystemHelper)
        {
        }

        public string Name { get; } = "Cbfs";

        public Cbfs(
            string sourceDirectory,
            string destinationDirectory,
            IInstallerLog log,
            IFileSystemHelper fileSystemHelper) 
                : base(sourceDirectory, destinationDirectory, log, fileSystemHelper)
        {

        }

        /// <summary>
        /// Exceptions from the status query propagate to the caller. A driver that is not installed
        /// reports version 0.0, so this returns false.
        /// </summary>
        public bool CheckInstalled()
        {
            /* 
             * check to need driver version higher than 2017_16 
            */
            var version = "1.0.0.0";
            int versionHigh = 0, versionLow = 0;
           
            GetDriverStatus(ref versionHigh, ref versionLow, ref version);
            
            // The comparison is on major, then minor. For example, 2016.x gives false, 2017.15
            // gives false, and both 2017.16 and 2018.0 give true.
            if (versionHigh < 2017) return false;
            else if ((versionHigh == 2017) && (versionLow < 16)) return false;

            return true;    
        }

        /// <summary>
        /// Returns the installed flag. When the driver is installed, it replaces both ints with
        /// their upper 16 bits and fills the version string. When it is not, it zeroes both ints
        /// and leaves the string unchanged.
        /// </summary>
        private bool GetDriverStatus(
            ref int versionHigh,
            ref int versionLow,
            ref string version)
        {

            bool bIsInstalled = false;
            CBFS_Connect.SERVICE_STATUS cbfsStatus = new CBFS_Connect.SERVICE_STATUS();

            string cbfsGUID = "713CC6CE-B3E2-4fd9-838D-E28F558F6866";

            /* get statues of driver and integer value of the vervion high and lowe bytes */
            CBFS_Connect.CBFSConnect.GetModuleStatus(cbfsGUID, ModuleDriver, ref bIsInstalled, ref versionHigh, ref versionLow, ref cbfsStatus);
            if (bIsInstalled)
            {
                // Each packed int holds two 16-bit version parts. Shifting right by 16 gives the
                // upper part, and masking with 0xFFFF gives the lower part.
                Log.WriteMessage(
                    $"Driver (ver {(versionHigh >> 16)}.{versionHigh & 0xFFFF}.{versionLow >> 16}.{versionLow & 0xFFFF}) reported back");

                /* generate string represantation of the version ('.' separated components) */
                version = $"{(versionHigh >> 16)}.{versionHigh & 0xFFFF}.{versionLow >> 16}.{versionLow & 0xFFFF}";

                /* lower 16bits are the components of the vervion (i.e. higher 16 bits is 2023, lower 16 bits is 19 */
                versionHigh = versionHigh >> 16;
                // This runs after the string is built because the shift discards the lower halves.
                // For example, a packed high value of 0x07E70013 becomes 2023.
                versionLow = versionLow >> 16;
            }
            else
            {
                Log.WriteError($"driver not installed");
                // Zeroing the versions makes CheckInstalled's comparison fail even if the library
                // wrote values.
                versionHigh = 0;
                versionLow = 0;
            }

            /* log the status of the driver */
            if (bIsInstalled)
            {
                string curStatus;

                // Translates the service state into text for the log only. Unrecognised values
                // fall to the default case.
                switch (cbfsStatus.currentState)
                {
                    case (uint)CBFS_Connect.SERVICE_STATUS_currentState.SERVICE_CONTINUE_PENDING:
                        curStatus = "continue is pending";
                        break;
                    case (uint)CBFS_Connect.SERVICE_STATUS_currentState.SERVICE_PAUSE_PENDING:
                        curStatus = "pause is pending";
                        break;
                    case (uint)CBFS_Connect.SERVICE_STATUS_currentState.SERVICE_PAUSED:
                        curStatus = "is paused";
                        break;
                    case (uint)CBFS_Connect.SERVICE_STATUS_currentState.SERVICE_RUNNING:
                        curStatus = "is running";
                        break;
                    case (uint)CBFS_Connect.SERVICE_STATUS_currentState.SERVICE_START_PENDING:
                        curStatus = "is starting";
                        break;
                    case (uint)CBFS_Connect.SERVICE_STATUS_currentState.SERVICE_STOP_PENDING:
                        curStatus = "is stopping";
                        break;
                    case (uint)CBFS_Connect.SERVICE_STATUS_currentState.SERVICE_STOPPED:
                        curStatus = "is stopped";
                        break;
                    default:
                        curStatus = "in undefined state";
                        break;
                }

                Log.WriteMessage("status: " + curStatus);
            }
            else
            {
                Log.WriteMessage("status: Not installed");
            }

            return bIsInstalled;
        }

        /// <summary>
        /// The bitwise OR sets the Cbfs flag and keeps any flags already present, so repeated calls
        /// change nothing.
        /// </summary>
        public void AppendTo(ref ApplicationComponents components)
        {
            components |= ApplicationComponents.Cbfs;
        }

        public OperationResult Uninstall()
        {
            uint retValue = 0;

            try
            {
                // Uses the same cab path, module identifier and system directory that
                // InstallDriver uses.
                CBFS_Connect.CBFSConnect.Uninstall(
                    Path.Combine(SourceDirectory, "cbfsconnect.cab"),
                    "713CC6CE-B3E2-4fd9-838D-E28F558F6866", Environment.SystemDirectory,
                    ref retValue);

                Log.WriteMessage($"Uninstalling Done: {retValue}");
            }
            catch(CBFS_Connect.ECBFSConnectError ex)
            {
                if (ex.NativeErrorCode == ERROR_ACCESS_DENIED)
                {
                    Log.WriteError($"Uninstallation requires administrator rights. Run the app as administrator", ex);
                }

                // A bare throw keeps the original stack trace. The access-denied check adds a log
                // line and nothing more.
                throw;
            }

            // A nonzero code reported without an exception becomes Error.
            return retValue == 0 ? 
                OperationResult.Success : 
                OperationResult.Error;
        }

        /// <summary>
        /// The status reads before and after installing are for the log only. The result comes
        /// solely from InstallDriver.
        /// </summary>
        public OperationResult Install()
        {
            int Version1 = 0, Version2 = 0;

            Log.WriteMessage($"Get Current version");
            GetDriverStatus(ref Version1, ref Version2);

            Log.WriteMessage($"Installing Done:{Version1}-{Version2}");

            OperationResult ret = InstallDriver();

            /* get driver version */
            Log.WriteMessage($"New version");

            /* get CBFS driver status after the installation */
            GetDriverStatus(ref Version1, ref Version2);

            Log.WriteMessage($"Installing Done:{Version1}-{Version2}");

            return ret;
        }

        /// <summary>
        /// Unlike the three-argument overload, this one catches every exception, so Install
        /// continues after a failed query. It also logs and shifts the version whether or not the
        /// driver is installed, and never zeroes the values.
        /// </summary>
        private bool GetDriverStatus(ref int versionHigh, ref int versionLow)
        {
            bool bIsInstalled = false;

            try
            {
                CBFS_Connect.SERVICE_STATUS cbfsStatus = new CBFS_Connect.SERVICE_STATUS();

                string cbfsGUID = "713CC6CE-B3E2-4fd9-838D-E28F558F6866";

                /* get statues of driver and integer value of the vervion high and lowe bytes */
                CBFS_Connect.CBFSConnect.GetModuleStatus(cbfsGUID, ModuleDriver, ref bIsInstalled, ref versionHigh, ref versionLow, ref cbfsStatus);

                Log.WriteMessage($"Driver (ver {(versionHigh >> 16)}.{versionHigh & 0xFFFF}.{versionLow >> 16}.{versionLow & 0xFFFF}) installed");

                /* lower 16bits are the components of the vervion (i.e. higher 16 bits is 2023, lower 16 bits is 19 */
                versionHigh = versionHigh >> 16;
                versionLow = versionLow >> 16;
            }
            catch (Exception e)
            {
                Log.WriteError("error on get version: ", e);
            }

            return bIsInstalled;
        }

        private OperationResult InstallDriver()
        {
            string guid = "713CC6CE-B3E2-4fd9-838D-E28F558F6866";

            uint retValue = 0;

            try
            {
                CBFS_Connect.CBFSConnect.Install(
                    Path.Combine(SourceDirectory, "cbfsconnect.cab"),
                    guid, Environment.SystemDirectory,
                    false, 65536, ref retValue);

                Log.WriteMessage($"Installing Done:{retValue}");
            }
            catch (CBFS_Connect.ECBFSConnectError ex)
            {
                if (ex.NativeErrorCode == ERROR_ACCESS_DENIED)
                {
                    Log.WriteError($"Uninstallation requires administrator rights. Run the app as administrator", ex);
                }

                throw;
            }

            // The zero or nonzero mapping here matches the one in Uninstall.
            return retValue == 0 ? 
                OperationResult.Success : 
                OperationResult.Error;
        }
    }
}
