/*
 * Builds, mounts, labels and removes a virtual drive through one CBFS Connect object that lives
 * for the manager's lifetime. The constructor creates the Cbfs instance and applies fixed settings
 * before any other member can use it. CreateDrive runs caller-supplied callback wiring once, then
 * creates storage, adds a mounting point from the configured drive letter and name, mounts the
 * media and writes the drive letter under the current user's registry hive. Each of those steps
 * catches and logs its own exceptions, so later steps still run. DeleteDrive works in reverse
 * order: mounting point, then media, then storage.
 */
namespace OblaRo.VirtualDriveManagement
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using callback.CBFSConnect;
    using Common;
    using Common.Events;
    using Common.Skinning;
    using Foundation.Logging;
    using Microsoft.Win32;

    internal class VirtualDriveManager : IVirtualDriveManager
    {
        /// <summary>
        /// Fixed identifier passed to Cbfs.Initialize on every CreateStorage call.
        /// </summary>
        private const string DriveGuid = "713CC6CE-B3E2-4fd9-838D-E28F558F6866";
        private const string FileSystemName = "NTFS";
        /// <summary>
        /// Value passed by the parameterless ResetDriveTimeout overload.
        /// </summary>
        private const int DefaultTimeoutResetValue = 30000;
        private readonly ClientPcConfigurationManager _configurationManager;
        private readonly IEventPublisher _eventPublisher;
        private readonly ILog _log;
        private readonly SkinningLabels _skinningLabels;
        /// <summary>
        /// Stays true for the life of this instance, so repeated CreateDrive calls invoke the
        /// callback setter at most once.
        /// </summary>
        private bool _callBacksSet;

        public VirtualDriveManager(ClientPcConfigurationManager configurationManager, SkinningLabels skinningLabels, ILog log, IEventPublisher eventPublisher)
        {
            _configurationManager = configurationManager;
            _skinningLabels = skinningLabels;
            _log = log;
            _eventPublisher = eventPublisher;

            // Created and configured here so the Cbfs property can be used right after
            // construction, before CreateDrive runs.
            Cbfs = new Cbfs();
            SetupCbfs();
        }

        public Cbfs Cbfs { get; }

        /// <summary>
        /// Returns true only when MountDrive judges the mount failure to need a restart; failures
        /// in the other steps are logged and leave the result false.
        /// </summary>
        public bool CreateDrive(Action eventCallBackSetterAction)
        {
            if (!_callBacksSet)
            {
                // A null action is skipped but the flag is still set, so an action passed in a
                // later call never runs.
                eventCallBackSetterAction?.Invoke();
                _callBacksSet = true;
            }

            CreateStorage();
            // Each pause is 500 ms, so CreateDrive always waits at least one second on top of the
            // mount call.
            Thread.Sleep(500);

            AddMountingPoint();
            Thread.Sleep(500);

            var needsRestart = MountDrive();
            // Runs whether or not mounting succeeded.
            RegisterDrive();
            return needsRestart;
        }

        public void ResetDriveTimeout(int timeout)
        {
            Cbfs.ResetTimeout(timeout);
        }

        public void ResetDriveTimeout()
        {
            Cbfs.ResetTimeout(DefaultTimeoutResetValue);
        }

        public uint GetDriveSectorSize()
        {
            // Config returns text, and Convert.ToUInt32 throws if that text is not a non-negative
            // number that fits in 32 bits.
            return Convert.ToUInt32(Cbfs.Config("SectorSize"));
        }

        public IntPtr GetDriveOriginatorToken()
        {
            return new IntPtr(Cbfs.GetOriginatorToken());
        }

        /// <summary>
        /// Each stage has its own try, so a failure in one stage does not stop the next. The outer
        /// catch is reached only when the forced unmount itself throws.
        /// </summary>
        public void DeleteDrive()
        {
            try
            {
                _log.LogInfo("Deleting drive");

                try
                {
                    _log.LogInfo("Deleting mounting point");
                    Cbfs.RemoveMountingPoint(0, null, -1, -1L);
                }
                catch (Exception ex)
                {
                    _log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Could not delete mounting point");
                }

                try
                {
                    _log.LogInfo("Unmounting media");
                    Cbfs.UnmountMedia(false);
                    _log.LogInfo("Media unmounted");
                }
                catch (Exception ex)
                {
                    _log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Could not unmount media");
                    _log.LogInfo("Forcing media unmount");
                    // This call sits inside the catch, so if it throws, storage deletion is
                    // skipped and the outer handler logs the error.
                    Cbfs.UnmountMedia(true);
                    _log.LogInfo("Media unmounted by force");
                }

                try
                {
                    _log.LogInfo("Deleting storage");
                    Cbfs.DeleteStorage(true);
                }
                catch (Exception ex)
                {
                    _log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Could not delete storage");
                }
            }
            catch (Exception ex)
            {
                _log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Could not delete drive");
            }
        }

        public void NotifyDirectoryChange(string fileName, int cbNotifyFileAction)
        {
            // The backslash makes the name root-relative, so "a.txt" becomes "\a.txt". This
            // overload passes false for the wait flag.
            Cbfs.NotifyDirectoryChange($"\\{fileName}", cbNotifyFileAction, false);
        }

        public void NotifyDirectoryChange(string fileName, int cbNotifyFileAction, bool wait)
        {
            Cbfs.NotifyDirectoryChange($"\\{fileName}", cbNotifyFileAction, wait);
        }

        private void RegisterDrive()
        {
            try
            {
                // CreateSubKey opens the key if it exists and creates it otherwise. The null check
                // covers a null return.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\IxreVexV2"))
                {
                    key?.SetValue("driveLetter", _configurationManager.Configuration.DriveLetter, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                _log?.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Setting driveLetter key entry failed.");
            }
        }

        private bool MountDrive()
        {
            try
            {
                Cbfs.MountMedia(5000);
                _log.LogInfo("Drive mounted");

                return false;
            }
            catch (CBFSConnectCbfsException ex)
            {
                _log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Mount Drive failed due to no restart after driver update");

                // Reports a restart when the message contains "incorrect function" in any letter
                // case, or when the code is 1. For example, code 1 with any message gives true,
                // and other codes give false unless the message matches.
                return ex.Message.ToLowerInvariant().Contains("incorrect function") || ex.Code == 1;
            }
            catch (Exception ex)
            {
                _log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Mount Drive generic failed");
                return false;
            }
        }

        private void AddMountingPoint()
        {
            var driveName = _configurationManager.Configuration.NetName;
            var driveLetter = _configurationManager.Configuration.DriveLetter;
            // An attached debugger selects a different flag set for the mounting point.
            var mountingConfiguration = System.Diagnostics.Debugger.IsAttached
                ? 0x00040000
                : 0x10040000;

            // For example, DriveLetter "R:", NetName "share" and ProductName "My App" give
            // "R:;share;MyApp".
            var mountingPoint = driveLetter + ";" + driveName + ";" + _skinningLabels.ProductName.Replace(" ", "");

            try
            {
                Cbfs.AddMountingPoint(mountingPoint, mountingConfiguration, 0L);

                _log.LogInfo("Added mountpoint: {0}", driveName);
            }
            catch (Exception exception)
            {
                // Returns after the toast and log, so RenameDrive is never reached and the drive
                // keeps no custom label.
                _eventPublisher.Publish(new ToastEvent { ToastEventType = ToastEventType.Error, MessageId = "ELDOS210" });
                var processError = "Add mounpoint failed: " + Environment.NewLine +
                                "drivename: " + (!string.IsNullOrEmpty(driveName) ? driveName : "is null") + Environment.NewLine +
                                "DriveLetter: " + (!string.IsNullOrEmpty(_configurationManager.Configuration?.DriveLetter) ? _configurationManager.Configuration?.DriveLetter : "is null ") + Environment.NewLine +
                                "SkinningLabels.ProductName:  " + (!string.IsNullOrEmpty(_skinningLabels?.ProductName) ? _skinningLabels?.ProductName : "is null") + Environment.NewLine +
                                "Exception message: " + exception.Message;
                _log.LogError(Assembly.GetExecutingAssembly().GetName().Version.ToString(), processError);
                return;
            }

            RenameDrive(driveName);
        }

        private void RenameDrive(string driveName)
        {
            try
            {
                _log.LogInfo("Renaming drive");
                var sessionToken = WindowsSessionHelper.GetSessionToken();

                // Without a session token, no user hive path can be built, so the label is
                // silently not written.
                if (sessionToken == null)
                {
                    return;
                }

                // For driveName "share", the path ends in "MountPoints2\##share# ", including the
                // trailing space.
                var keyPath = $@"{sessionToken}\Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\##{driveName}# ";
                using (var key = Registry.Users.CreateSubKey(keyPath))
                {
                    key?.SetValue("_LabelFromReg", _skinningLabels.ProductName, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                _log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Could not rename drive");
            }
        }

        private void SetupCbfs()
        {
            // Applied once in the constructor, before Initialize is ever called.
            Cbfs.SerializeEvents = true;
            Cbfs.StorageCharacteristics = 16;
            Cbfs.FileSystemName = FileSystemName;
        }

        private void CreateStorage()
        {
            try
            {
                // Initialize shares a try with CreateStorage, so if it throws, storage creation is
                // skipped and only one failure is logged.
                Cbfs.Initialize(DriveGuid);
                Cbfs.CreateStorage();

                _log.LogInfo("Storage Created");
            }
            catch (Exception ex)
            {
                _log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Storage create failed");
            }
        }
    }
}
