/*
 * Checks which external components the client needs are installed. For a regular client it runs
 * installer.exe from the installation directory to add the missing ones, then reduces the outcome
 * to one InstallerResult. EnsureExternalComponentsBeingInstalled gets component objects from the
 * factory, probes each one, and collects missing, failed and restart-needing flags in
 * ApplicationComponents bit sets. InstallerLog adapts the client's Serilog-backed log to the
 * installer library's logging interface, so component checks write to the installation-manager
 * log.
 */
using System;
using System.IO;
using System.Security.Principal;

using BRIVABEX.ClientPC.Login;
using BRIVABEX.ClientPC.Logging;

using Installer.Common;
using Installer.Common.InterProcess;

namespace BRIVABEX.ClientPC.InstallationManaging
{
    public class InstallationManager
    {
        /// <summary>
        /// Routes the installer library's logging into the InstallationManager log built by
        /// SeriLogInterfacer.
        /// </summary>
        public InstallationManager(SeriLogInterfacer seriLog)
        {
            _installerLog = new InstallerLog(seriLog.InstallationManagerLog);
        }

        private readonly InstallerLog _installerLog;
        private readonly Installer.Common.Interfaces.IComponentFactory _componentFactory = ComponentsFactory.Instance;

        /// <summary>
        /// Returns Stop when the IxreVex component could not be installed, RestartRequired when it
        /// needs a restart, RestartSuggested when only other components do, and Ok otherwise.
        /// </summary>
        public InstallerResult EnsureExternalComponentsBeingInstalled(string installationDirectory, bool isRegularClient)
        {
            // The set of components requested from the factory for this client.
            const ApplicationComponents defaultComponentsForClientPc = ApplicationComponents.Office |
                                                                       ApplicationComponents.Thumbnails |
                                                                       ApplicationComponents.Runtime;
            // There are three bit sets: components not installed, components that could not be
            // checked or installed, and components that need a restart.
            ApplicationComponents missingComponents = ApplicationComponents.None;
            ApplicationComponents failedComponents = ApplicationComponents.None;
            ApplicationComponents restartComponents = ApplicationComponents.None;

            var installerPath = Path.Combine(installationDirectory, "installer.exe");
            var installerProcess = new InstallerProcess(installerPath);

            var components = _componentFactory.GetComponents(defaultComponentsForClientPc, installationDirectory,
                                                             installationDirectory, _installerLog);

            foreach (var component in components)
            {
                // A check that throws is logged and counted as failed rather than missing, so one
                // bad check does not stop the others.
                try
                {
                    if (component.CheckInstalled()) continue;

                    component.AppendTo(ref missingComponents);
                }
                catch (Exception ex)
                {
                    _installerLog.WriteError($"Error checking for installation status of {component.Name}", ex);
                    component.AppendTo(ref failedComponents);
                }
            }

            // have every component installed
            if ((missingComponents | failedComponents) == ApplicationComponents.None)
                return InstallerResult.Ok;

            // The installer only starts when something is known to be missing. If the only
            // problems are failed checks, no installer runs and those failures stand.
            if (missingComponents != ApplicationComponents.None)
            {
                if (isRegularClient)
                {
                    var installerOptions = InstallerOptions.CreateDefault();
                    // Components whose check threw are retried along with the missing ones. The
                    // run is tied to the current Windows user's SID.
                    installerOptions.Components = missingComponents | failedComponents;
                    installerOptions.UserContextSid = WindowsIdentity.GetCurrent().User?.Value;
                    var installerResult = installerProcess.Run(installerOptions, installationDirectory);

                    if (installerResult.Success)
                    {
                        // On a successful run the installer's own report replaces the earlier
                        // failures, so a component whose check threw but then installed no longer
                        // counts as failed.
                        failedComponents = installerResult.FailedComponents;
                        restartComponents = installerResult.RestartRequiredComponents;
                    }
                    else
                    {
                        // If the installer run itself fails, every missing component is treated as
                        // failed, and the earlier check failures remain.
                        failedComponents |= missingComponents;
                    }
                }
                else
                {
                    // A client that is not regular installs nothing here, so its missing
                    // components become failures.
                    failedComponents |= missingComponents;
                }
            }

            // Checks run in order of precedence: a failed IxreVex component gives Stop, then an
            // IxreVex restart gives RestartRequired, and any other restart gives only
            // RestartSuggested. For example, if nothing failed and only Office needs a restart,
            // the result is RestartSuggested.
            if (failedComponents.HasComponent(ApplicationComponents.IxreVex))
                return InstallerResult.Stop;
            if (restartComponents.HasComponent(ApplicationComponents.IxreVex))
                return InstallerResult.RestartRequired;
            return restartComponents != ApplicationComponents.None ? InstallerResult.RestartSuggested : InstallerResult.Ok;
        }
    }

    /// <summary>
    /// Adapter from Foundation.Logging.ILog to the installer library's log interface. A null log
    /// turns every call into a no-op.
    /// </summary>
    public class InstallerLog : Installer.Common.Interfaces.IInstallerLog
    {
        private readonly Foundation.Logging.ILog _log;

        public InstallerLog(Foundation.Logging.ILog log)
        {
            _log = log;
        }


        public void WriteMessage(string message)
        {
            _log?.LogInfo(message);
        }

        public void WriteError(string message, Exception error)
        {
            // Errors are tagged with the executing assembly's version, passed as the version
            // argument that ILog expects.
            _log?.LogException(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), error, message);
        }

        public void WriteError(string message)
        {
            _log?.LogError(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), message);
        }
    }

    /// <summary>
    /// Outcomes of EnsureExternalComponentsBeingInstalled. Stop signals that the IxreVex component
    /// is not available.
    /// </summary>
    public enum InstallerResult
    {
        Ok,
        RestartRequired,
        RestartSuggested,
        Stop
    }
}
