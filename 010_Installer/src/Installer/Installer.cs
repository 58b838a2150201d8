/*
 * Command-line entry that parses options, picks a file or console log, runs install or uninstall,
 * and turns the outcome into a process exit code. Run applies the chosen operation to each
 * component the factory yields. It gathers restart-required and failed components as flags in an
 * InstallerResult, then logs that result and, when requested, writes it to a result file. A
 * failing component is recorded and the loop moves on, so only errors outside the per-component
 * step reach Main.
 */
using System;

using Installer.Common;
using Installer.Common.Interfaces;
using Installer.Common.InterProcess;

using Common;

using Environment = System.Environment;

namespace Installer
{
    internal class Installer
    {
        private readonly IComponentFactory m_componentsFactory;
        private readonly IInstallerLog m_log;

        internal Installer(IInstallerLog log, IComponentFactory factory)
        {
            m_componentsFactory = factory;
            m_log = log;
        }

        public static void Main(string[] args)
        {
            InstallerOptions options;
            try
            {
                options = InstallerProcess.ParseArguments(args);
            }
            catch
            {
                // Exit code 1 means the arguments could not be parsed; no log exists yet, so
                // nothing is reported.
                Environment.Exit(1);
                return;
            }

            int exitCode;

            try
            {
                IInstallerLog log;

                if (!string.IsNullOrEmpty(options.LogFilePath))
                {
                    log = new FileLogger(options.LogFilePath);
                }
                else
                {
                    log = new ConsoleLogger();
                }

                // The as cast yields null for a log that is not IDisposable, and using accepts
                // null, so both logger kinds share this block.
                using (log as IDisposable)
                {
                    try
                    {
                        var installer = new Installer(log, ComponentsFactory.Instance);
                        if (options.Uninstall)
                        {
                            var explorerHelper = new ExplorerHelper();
                            explorerHelper.RunWithoutExplorer(() =>
                            {
                                installer.Run(options);
                            });
                        }
                        else
                        { 
                            var installResult = installer.Run(options);

                            // If common services need a restart, the process ends at once with
                            // code 123, telling the caller to start the installer again; other
                            // restart-required components still lead to exit code 0.
                            if (ComponentsUtilities.HasComponent(installResult.RestartRequiredComponents, ApplicationComponents.CommonServices))
                            {
                                exitCode = 123; // common services installed, installer should be restarted and started again.
                                Environment.Exit(exitCode);
                            }
                        }
                        
                        // Code 0 is reached even when components failed, since Run records those
                        // failures in its result instead of throwing.
                        exitCode = 0;
                    }
                    catch (Exception e)
                    {
                        log.WriteError("Installation error.", e);
                        // Code 3 covers exceptions that escape Run or the uninstall wrapper,
                        // logged before exiting.
                        exitCode = 3;
                    }
                }
            }
            catch (Exception)
            {
                // Code 2 covers any exception raised outside the inner handler, and nothing is
                // logged for it.
                exitCode = 2;
            }

            
            Environment.Exit(exitCode);
        }

        internal InstallerResult Run(InstallerOptions options)
        {
            m_log.WriteMessage("Starting installer");

            m_log.WriteMessage("------ Options -------");
            m_log.WriteMessage($"Uninstall : {options.Uninstall}");
            m_log.WriteMessage($"Components : {options.Components}");
            m_log.WriteMessage($"Source directory: {options.SourceDirectory}");
            m_log.WriteMessage($"Destination directory: {options.DestinationDirectory}");
            m_log.WriteMessage($"Log file: {options.LogFilePath}");
            m_log.WriteMessage($"Context: {options.UserContextSid}");
            m_log.WriteMessage($"Output: {options.ResultFile}");
            m_log.WriteMessage("---------------------");

            InstallerResult result = new InstallerResult();
            foreach (var component in m_componentsFactory.GetInstallableComponents(options.Components, options.SourceDirectory, options.DestinationDirectory, m_log))
            {
                m_log.WriteMessage("Processing component : " + component.Name);

                // Picks the delegate once per component so the switch below handles install and
                // uninstall alike.
                Func<OperationResult> operation = options.Uninstall ? (Func<OperationResult>)component.Uninstall : component.Install;
                try
                {
                    switch (operation())
                    {
                        case OperationResult.Ok:
                            break;

                        case OperationResult.RestartRequired:
                            // The flags field is passed by ref so AppendTo can update the set held
                            // in result.
                            component.AppendTo(ref result.RestartRequiredComponents);
                            break;

                        default:
                            // An unexpected result is thrown here so the catch below marks the
                            // component as failed like any other error.
                            throw new ArgumentOutOfRangeException();
                    }
                }
                catch (Exception exception)
                {
                    component.AppendTo(ref result.FailedComponents);
                    m_log.WriteError($"{(options.Uninstall ? "Uninstallaction" : "Installation") } of {component.Name} failed.", exception);
                }

                m_log.WriteMessage("Stopped component : " + component.Name);
            }

            m_log.WriteMessage("Installer finished.");

            if (result.RestartRequiredComponents != ApplicationComponents.None)
                m_log.WriteMessage($"Restart required components : {result.RestartRequiredComponents}");

            if (result.FailedComponents != ApplicationComponents.None)
                m_log.WriteMessage($"Failed components : {result.FailedComponents}");

            // With no result file requested, the result is only returned to the caller.
            if (options.ResultFile == null)
                return result;

            try
            {
                InstallerResult.WriteToFile(options.ResultFile, result);
            }
            catch (Exception exception)
            {
                // A failed write is logged but does not fail the run; the result is still
                // returned.
                m_log.WriteError("Failed to write result file", exception);
            }

            return result;
        }

        /// <summary>
        /// Log used when no log file path is given, writing to standard output; the overload taking
        /// an exception prints the exception's full text through its ToString.
        /// </summary>
        private class ConsoleLogger : IInstallerLog
        {
            public void Dispose()
            {
            }

            public void WriteMessage(string message)
            {
                Console.WriteLine(message);
            }

            public void WriteError(string message, Exception error)
            {
                Console.WriteLine("ERROR : {0}", message);
                if (error != null) Console.WriteLine(error);
            }

            public void WriteError(string message)
            {
                Console.WriteLine("Error : {0}", message);
            }
        }
    }
}
