/*
 * Installs, removes and inspects the CBFS Connect virtual driver from the cbfs.cab package in the
 * source directory. Every driver call goes through a new Cbfs instance keyed by the fixed driver
 * ID, after the static constructor has set up the CBFS loader once for the type. Install logs the
 * current driver version, installs, uninstalls and installs again, then returns the last install's
 * result. Uninstall and InstallDriver map a zero return code to Ok and anything else to
 * RestartRequired. CheckInstalled compares the driver's module version with the version of the
 * referenced CBFS assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using callback.CBFSConnect;
using Foundation;
using Foundation.OS;
using Installer.Common.Interfaces;

namespace Installer.Common.Components
{
    internal class CbfsComponent : BaseComponent, IElevatedComponentInstaller
    {
        // CBFS Driver ID
        private const string _mGuid = "713CC6CE-B3E2-4fd9-838D-E28F558F6866";
        /// <summary>
        /// Compared against CBFSConnectException.Code so that a caller without administrator rights
        /// gets a clearer log message.
        /// </summary>
        private const uint ERROR_ACCESS_DENIED = 5;

        /// <summary>
        /// Status values returned by Cbfs.GetDriverStatus; the three-argument GetDriverStatus
        /// treats zero as not installed.
        /// </summary>
        private const int INSTANCE_STOPPED = 1;
        private const int INSTANCE_STARTING = 2;
        private const int INSTANCE_STOPPING = 3;
        private const int INSTANCE_RUNNING = 4;
        private const int INSTANCE_CONTINUEPENDING = 5;
        private const int INSTANCE_PAUSEPENDING = 6;
        private const int INSTANCE_PAUSED = 7;

        /// <summary>
        /// Runs once before the first use of the type. If loader initialization throws, the runtime
        /// wraps the error in a TypeInitializationException and the class cannot be used
        /// afterwards.
        /// </summary>
        static CbfsComponent()
        {
            var helper = CbfsLoaderHelper.Instance;
            helper.InitializeCbfsLoader(helper.GetDefaultDllPath());
        }

        /// <summary>
        /// Uses the shared file system helper from Factory.Instance for the directory checks in
        /// BaseComponent.
        /// </summary>
        public CbfsComponent(string sourceDirectory, string destinationDirectory, IInstallerLog log)
            : this(sourceDirectory,destinationDirectory, log, Factory.Instance.FileSystemHelper)
        {
        }
        
        public string Name { get; } = "CbfsComponent";
        
        public CbfsComponent(string sourceDirectory, string destinationDirectory, IInstallerLog log, IFileSystemHelper fileSystemHelper)
            : base(sourceDirectory, destinationDirectory, log, fileSystemHelper)
        {
        }

        /// <summary>
        /// The driver's first and third version fields are compared with the assembly's Major and
        /// Build, each separately, and both must be at least as large. If no referenced assembly
        /// name contains "cbfs", new Version() gives Major 0 and Build -1, so any driver version
        /// passes.
        /// </summary>
        public bool CheckInstalled()
        {
            // This text is overwritten by GetDriverStatus, which formats the module version into
            // it.
            var version = "1.0.0.0";
            int driverVersionHighInt = 0, driverVersionLowInt = 0;
            GetDriverStatus(ref driverVersionHighInt,
                ref driverVersionLowInt,
                ref version);

            int cbfsVersionHighInt;
            int cbfsVersionLowInt;

            var mAssemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();
            var cbfsAssembly = mAssemblies.FirstOrDefault(a => a.Name.ToLowerInvariant().Contains("cbfs"));

            //fallback value is used to simulate dummy version in installation proccess
            var cbfsVersion = cbfsAssembly?.Version ?? new Version();

            cbfsVersionHighInt = cbfsVersion.Major;
            cbfsVersionLowInt = cbfsVersion.Build;
            if (driverVersionHighInt < cbfsVersionHighInt)
                return false;
            if(driverVersionLowInt < cbfsVersionLowInt)
                return false;
            return true;
        }

        public void AppendTo(ref ApplicationComponents components)
        {
            components |= ApplicationComponents.Cbfs;
        }

        /// <summary>
        /// A CBFS exception is always rethrown after logging, and only access-denied gets the extra
        /// administrator hint; other exceptions propagate unchanged.
        /// </summary>
        public OperationResult Uninstall()
        {
            int ret = 0;
            try
            {
                Cbfs cbfs = new Cbfs();
                string setupPath = Path.Combine(SourceDirectory, "cbfs.cab");
                ret = cbfs.Uninstall(setupPath, _mGuid, null, 0);
                Log.WriteMessage("Uninstalling Done: " + ret);
            }
            catch (CBFSConnectCbfsException ex)
            {
                if (((CBFSConnectException) ex).Code == ERROR_ACCESS_DENIED)
                    Log.WriteError(
                        "Uninstallation requires administrator rights. Run the app as administrator",
                        ex);
                throw;
            }

            return ret == 0 ? OperationResult.Ok : OperationResult.RestartRequired;
        }

        /// <summary>
        /// The results of the first InstallDriver and of Uninstall are discarded; only exceptions
        /// from them stop the sequence. The two-argument GetDriverStatus swallows its own errors,
        /// so a failed query just leaves the logged version at 0-0.
        /// </summary>
        public OperationResult Install()
        {
            int driverVersionHighInt = 0, driverVersionLowInt = 0;
            Log.WriteMessage("Get Current version");
            GetDriverStatus(ref driverVersionHighInt,ref driverVersionLowInt);
            Log.WriteMessage("Installing Done:" + driverVersionHighInt +"-"+driverVersionLowInt);
            InstallDriver();
            Uninstall();
            var result = InstallDriver();
            Log.WriteMessage("New version");
            GetDriverStatus(ref driverVersionHighInt,ref driverVersionLowInt);
            Log.WriteMessage("Installing Done:" + driverVersionHighInt + "-" + driverVersionLowInt);
            return result;
        }

        /// <summary>
        /// Returns true when the driver status is non-zero, and fills all three ref values from the
        /// module version. Cbfs exceptions are not caught here.
        /// </summary>
        private bool GetDriverStatus(ref int versionHigh, ref int versionLow, ref string version)
        {
            var installed = false;

            //First create an instance of the Cbfs class
            Cbfs cbfs = new Cbfs();

            //Next get the status of the driver.
            //In this case we are getting the status of a virtual driver (drvtype = 2)
            //by specifying the driver identifier and the driver type.
            int iCurrentStatus = cbfs.GetDriverStatus(_mGuid, 2);

            //If the driver was successfully found GetDriverStatus will return one of the following possible states:
            //INSTANCE_STARTING(2), INSTANCE_RUNNING(4), INSTANCE_STOPPING(3), or INSTANCE_STOPPED(1)
            long iModuleVersion = cbfs.GetModuleVersion(_mGuid, 2);
            version = $"{iModuleVersion >> 48}.{((iModuleVersion >> 32) & 0xFFFF)}.{((iModuleVersion >> 16) & 0xFFFF)}.{(iModuleVersion & 0xFFFF)}";

            versionHigh = (int) (iModuleVersion >> 48);
            versionLow = (int) ((iModuleVersion >> 16) & 0xFFFF);

            Log.WriteMessage($"Driver (ver {version}) reported back");

            if (iCurrentStatus != 0)
            {
                string cow;

                switch(iCurrentStatus)
                {
                    //  PENDING STATES
                    case INSTANCE_CONTINUEPENDING:
                        cow = "continue is pending";
                        break;
                    case INSTANCE_PAUSEPENDING:
                        cow = "pause is pending";
                        break;

                    //  PAUSED
                    case INSTANCE_PAUSED:
                        cow = "is paused";
                        break;

                    // RUNNING STATE
                    case INSTANCE_RUNNING:
                        cow = "is running";
                        break;

                    //  STOPPED STATES
                    case INSTANCE_STARTING:
                        cow = "is starting";
                        break;
                    case INSTANCE_STOPPING:
                        cow = "is stopping";
                        break;
                    case INSTANCE_STOPPED:
                        cow = "is stopped";
                        break;
                    
                    // Non-zero codes outside the listed constants still count as installed.
                    default:
                        cow = "in undefined state";
                        break;
                }

                installed = true;

                Log.WriteMessage("status: " + cow);
            }
            else
            {
                Log.WriteMessage("status: Not installed");
            }

            return installed;
        }

        /// <summary>
        /// Logging variant used by Install. Any exception is logged and swallowed, leaving
        /// versionHigh and versionLow as the caller passed them.
        /// </summary>
        private bool GetDriverStatus(ref int versionHigh, ref int versionLow)
        {
            var installed = false;

            try
            {
                //First create an instance of the Cbfs class
                Cbfs cbfs = new Cbfs();

                //Next get the status of the driver.
                //In this case we are getting the status of a virtual driver (drvtype = 2)
                //by specifying the driver identifier and the driver type.
                int iCurrentStatus = cbfs.GetDriverStatus(_mGuid, 2);

                long iModuleVersion = cbfs.GetModuleVersion(_mGuid, 2);
                string version = $"{iModuleVersion >> 48}.{((iModuleVersion >> 32) & 0xFFFF)}.{((iModuleVersion >> 16) & 0xFFFF)}.{(iModuleVersion & 0xFFFF)}";

                Log.WriteMessage($"Driver (ver {version}) installed");
                versionHigh = (int) (iModuleVersion >> 48);
                versionLow = (int) ((iModuleVersion >> 16) & 0xFFFF);
            }
            catch (Exception ex)
            {
                Log.WriteError("error on get version: ", ex);
            }

            return installed;
        }

        /// <summary>
        /// Installs from cbfs.cab into the Windows system directory. A zero return is Ok and any
        /// other value is reported as RestartRequired. CBFS exceptions are logged with a hint when
        /// access is denied, then rethrown.
        /// </summary>
        private OperationResult InstallDriver()
        {
            int ret;
            try
            {
                Cbfs cbfs = new Cbfs();
                string setupPath = Path.Combine(SourceDirectory, "cbfs.cab");
                var sSysDir = Environment.SystemDirectory;

                ret = cbfs.Install(setupPath, _mGuid, sSysDir, 65538, 1);
                Log.WriteMessage("Installing Done:" + ret);
            }
            catch (CBFSConnectCbfsException ex)
            {
                if (((CBFSConnectException) ex).Code == ERROR_ACCESS_DENIED)
                    Log.WriteError(
                        "Installation requires administrator rights. Run the app as administrator",
                        ex);
                throw;
            }

            return ret == 0 ? OperationResult.Ok : OperationResult.RestartRequired;
        }
    }
}
