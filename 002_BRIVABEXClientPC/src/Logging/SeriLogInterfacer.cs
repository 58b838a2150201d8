/*
 * Builds one asynchronous Serilog file logger per log area and exposes each behind the
 * Foundation.Logging interfaces. The SpaceManager, TotalFailure, InstallationManager and UI logs
 * use the plain ILog wrapper. Hub and Share use a per-item wrapper that records an item id and
 * maps LogSeverity onto Serilog levels. All loggers are created in the constructor, and the raw UI
 * logger is also exposed for callers that need Serilog itself.
 */
using System;
using System.Globalization;
using System.IO;

using Common;

using Foundation.Logging;

using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace BRIVABEX.ClientPC.Logging
{
    public class SeriLogInterfacer
    {
        /// <summary>
        /// Every log file sits under this subfolder of the location given to the constructor, with
        /// each area in its own folder, for example NewClientLogs/Hub/Hub.log.
        /// </summary>
        private const string LogFolder = "NewClientLogs";
        private static readonly string SpaceManagerLogFileName = Path.Combine("SpaceManager", "SpaceManager.log");
        private static readonly string HubLogFileName = Path.Combine("Hub", "Hub.log");
        private static readonly string ShareLogFileName = Path.Combine("Share", "Share.log");
        private static readonly string TotalFailureLogFileName = Path.Combine("TotalFailure", "TotalFailure.log");
        private static readonly string UiLogFileName = Path.Combine("Ui", "Ui.log");
        private static readonly string InstallationManagerLogFileName = Path.Combine("InstallationManager", "InstallationManager.log");

        public SeriLogInterfacer(string logsLocation)
        {
            SpaceManagerLog = new LogImplementation(BuildLogger(logsLocation, SpaceManagerLogFileName));
            HubLog = new MultiItemLogWithSeverityImplementation(BuildLogger(logsLocation, HubLogFileName));
            ShareLog = new MultiItemLogWithSeverityImplementation(BuildLogger(logsLocation, ShareLogFileName));
            TotalFailureLog = new LogImplementation(BuildLogger(logsLocation, TotalFailureLogFileName));
            InstallationManagerLog = new LogImplementation(BuildLogger(logsLocation, InstallationManagerLogFileName));

            // The UI logger is kept both raw and wrapped, so both forms write to the same Ui.log
            // sink.
            UiLogger = BuildLogger(logsLocation, UiLogFileName);
            UiLog = new LogImplementation(UiLogger);
        }

        /// <summary>
        /// This constructor places the logs under the configuration manager's UserConfigPath.
        /// </summary>
        public SeriLogInterfacer(ClientPcConfigurationManager configurationManager) : this(configurationManager.UserConfigPath)
        {
        }

        public ILog SpaceManagerLog { get; }
        public IMultiItemLogWithSeverity HubLog { get; }
        public IMultiItemLogWithSeverity ShareLog { get; }
        public ILog TotalFailureLog { get; }
        public ILog InstallationManagerLog { get; }
        public Logger UiLogger { get; }
        public ILog UiLog { get; }

        private Logger BuildLogger(string folderPath, string logFileName)
        {
            // Writes go through Serilog's async wrapper, so callers do not wait on disk. Files
            // roll daily and also at 10 * 1024 * 1024 = 10,485,760 bytes, and Serilog adds the
            // period and a sequence number to the file name. At most 90 files per area are kept
            // and older ones are deleted.
            return new LoggerConfiguration()
                   .WriteTo.Async(a => a.File(
                                      path: Path.Combine(folderPath, LogFolder, logFileName),
                                      restrictedToMinimumLevel: LogEventLevel.Verbose,
                                      outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                      fileSizeLimitBytes: 10 * 1024 * 1024,
                                      rollingInterval: RollingInterval.Day,
                                      rollOnFileSizeLimit: true,
                                      retainedFileCountLimit: 90))
                   .CreateLogger();
        }

        /// <summary>
        /// Plain ILog adapter around one Serilog logger.
        /// </summary>
        private class LogImplementation : ILog
        {
            public LogImplementation(Logger logger)
            {
                _logger = logger;
            }

            /// <summary>
            /// Logs at Fatal level, packing version, message, member name and file path into one
            /// line. The exception is attached as Serilog's exception, so the {Exception} part of
            /// the output template prints it.
            /// </summary>
            public void LogException(string version, Exception ex, string message = "",
                                     string memberName = "unknown", string filePath = "unknown", int lineNumber = -1)
            {
                _logger.Fatal(ex, $"Version: {version}; Message: {message}; MemberName: {memberName}; FilePath: {filePath}");
            }

            /// <summary>
            /// The version goes before the formatted text, separated by one space.
            /// </summary>
            public void LogError(string version, string message, params object[] formatArguments)
            {
                var formattedMessage = FormatMessage(message, formatArguments);
                _logger.Error($"{version} {formattedMessage}");
            }

            public void LogInfo(string message, params object[] formatArguments)
            {
                string formattedMessage = FormatMessage(message, formatArguments);
                _logger.Information(formattedMessage);
            }

            /// <summary>
            /// Formats only when arguments are given, so text with literal braces and no arguments
            /// passes through unchanged. For example, "Copied {0} files" with 3 gives "Copied 3
            /// files". "Got {1}" with one argument throws FormatException, which is swallowed, and
            /// the unformatted text is logged.
            /// </summary>
            private string FormatMessage(string message, object[] formatArguments)
            {
                var formattedMessage = message;
                if (formatArguments.Length > 0)
                {
                    try
                    {
                        // Invariant culture keeps the output independent of the user's regional
                        // settings; for example, 1.5 stays 1.5 instead of becoming 1,5.
                        formattedMessage = string.Format(CultureInfo.InvariantCulture, message, formatArguments);
                    }
                    catch (FormatException)
                    {
                    }
                }

                return formattedMessage;
            }

            private readonly Logger _logger;
        }

        /// <summary>
        /// Per-item log adapter used for the Hub and Share logs.
        /// </summary>
        private class MultiItemLogWithSeverityImplementation : IMultiItemLogWithSeverity
        {
            public MultiItemLogWithSeverityImplementation(Logger logger)
            {
                _logger = logger;
            }

            public void AddMessage(string itemId, LogSeverity severity, string message)
            {
                // itemId and message are passed as template property values, not spliced into the
                // template, so braces inside them are written as plain text and both values are
                // stored as structured properties.
                _logger.Write(LogSeverityToLevel(severity), "Id: {itemId}; Message: {message}", itemId, message);
            }

            /// <summary>
            /// Maps each severity case by case: Error and Failed go to Warning, and Notice and
            /// Start go to Information. Debug and Further go to Error, and Inspection goes to
            /// Fatal. Verbose, Unknown and any unlisted value go to Verbose.
            /// </summary>
            private LogEventLevel LogSeverityToLevel(LogSeverity severity)
            {
                switch (severity)
                {
                    case LogSeverity.Debug:
                        return LogEventLevel.Error;
                    case LogSeverity.Inspection:
                        return LogEventLevel.Fatal;
                    case LogSeverity.Further:
                        return LogEventLevel.Error;
                    case LogSeverity.Error:
                    case LogSeverity.Failed:
                        return LogEventLevel.Warning;
                    case LogSeverity.Notice:
                    case LogSeverity.Start:
                        return LogEventLevel.Information;
                    case LogSeverity.Verbose:
                    case LogSeverity.Unknown:
                    default:
                        return LogEventLevel.Verbose;
                }
            }

            private readonly Logger _logger;
        }
    }
}
