/*
 * Registers and removes the shell icon overlay handler through SharpShell, always against the
 * 64-bit registry view, using one handler instance created with the object. Each operation logs
 * failures when a log was supplied and rethrows them, so callers see the original exception.
 */
using System;
using FileIconOverlayHandler;
using Installer.Common.Interfaces;
using SharpShell.ServerRegistration;

namespace Installer.Common.Components
{
    internal class IconOverlay : IElevatedComponentInstaller
    {
        private readonly IInstallerLog _log;
        private readonly FileIconOverlayHandler.FileIconOverlayHandler _server = new FileIconOverlayHandler.FileIconOverlayHandler();

        /// <summary>
        /// log may be null; every use goes through the null-conditional operator.
        /// </summary>
        public IconOverlay(IInstallerLog log)
        {
            _log = log;
        }

        public string Name => "File Icon Overlay";
        
        /// <summary>
        /// Adds ShellIconOverlay to the caller's flags without clearing any others.
        /// </summary>
        public void AppendTo(ref ApplicationComponents components)
        {
            components |= ApplicationComponents.ShellIconOverlay;
        }

        public OperationResult Uninstall()
        {
            try
            {
                //Unregister first, or there will be an orphan registry entry
                ServerRegistrationManager.UnregisterServer(_server, RegistrationType.OS64Bit);
                ServerRegistrationManager.UninstallServer(_server, RegistrationType.OS64Bit);
                return OperationResult.Ok;
            }
            catch (Exception ex)
            {
                _log?.WriteError("Could not uninstall IconOverlay", ex);
                throw;
            }
        }

        public bool CheckInstalled()
        {
            try
            {
                var info = ServerRegistrationManager.GetServerRegistrationInfo(_server, RegistrationType.OS64Bit);
                // Returned info whose registration type is still the enum's default counts as not
                // installed.
                return info != null && info.ServerRegistationType != default(ServerRegistationType);
            }
            catch (Exception ex)
            {
                _log?.WriteError("Could not check if IconOverlay is installed",ex);
                throw;
            }
        }

        /// <summary>
        /// Install and register run in the reverse order of Uninstall, which unregisters before
        /// uninstalling.
        /// </summary>
        public OperationResult Install()
        {
            try
            {
                ServerRegistrationManager.InstallServer(_server, RegistrationType.OS64Bit, true);
                ServerRegistrationManager.RegisterServer(_server, RegistrationType.OS64Bit);
                return OperationResult.Ok;
            }
            catch (Exception ex)
            {
                _log?.WriteError("Could not install IconOverlay",ex);
                throw;
            }
        }
    }
}
