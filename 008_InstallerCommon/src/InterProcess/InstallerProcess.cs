/*
 * Runs the installer executable elevated with a command line built from InstallerOptions, waits
 * for it to finish, and reads the outcome from a result file that the child writes. ParseArguments
 * is the reverse step on the child side, rebuilding InstallerOptions from that command line. The
 * process is created through IProcessFactory, which the internal constructor lets callers replace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Installer.Common.InterProcess
{
    public class InstallerProcess : IInstallerProcess
    {
        #region arguments

        /// <summary>
        /// Switch names; ParseArguments matches them after upper-casing, so they must stay upper
        /// case.
        /// </summary>
        private const string ARG_UNINSTALL = "/U";
        private const string ARG_COMPONENTS = "/C";
        private const string ARG_LOG = "/LOG";
        private const string ARG_USER = "/USR";
        private const string ARG_DIR_SRC = "/SD";
        private const string ARG_DIR_DST = "/DD";
        private const string ARG_RESFILE = "/R";
        private const string ARG_GLOBAL = "/G";

        #endregion

        private readonly string m_path;
        private readonly IProcessFactory m_processFactory;

        public InstallerProcess(string path)
            : this(path, ProcessFactory.Instance)
        {
        }

        /// <summary>
        /// A null path throws ArgumentNullException and a blank one throws ArgumentException. A
        /// relative path is resolved against the current directory at construction time.
        /// </summary>
        internal InstallerProcess(string path, IProcessFactory processFactory)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));
            if (processFactory == null)
                throw new ArgumentNullException(nameof(processFactory));
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path must be specified", nameof(path));

            m_processFactory = processFactory;
            m_path = Path.GetFullPath(path);
        }

        /// <summary>
        /// options is a copy, so a temporary result file assigned here never reaches the caller. It
        /// is deleted in the finally block, even after an exception.
        /// </summary>
        public InstallerResult Run(InstallerOptions options, string workingDirectory)
        {
            var cleanup = false;
            if (options.ResultFile == null)
            {
                options.ResultFile = Path.GetTempFileName();
                cleanup = true;
            }

            try
            {
                // The runas verb requests elevation and only takes effect when UseShellExecute is
                // true.
                var startInfo = new ProcessStartInfo(m_path)
                {
                    Arguments = GetArguments(options),
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas"
                };

                var process = m_processFactory.CreateProcess(startInfo);

                process.Start();
                // Blocks with no timeout until the installer exits.
                process.WaitForExit();

                // A non-zero exit code yields Success false without reading the file. A zero code
                // still yields false if the file can't be parsed, since ReadFromFile catches its
                // own errors.
                return process.ExitCode == 0 ? InstallerResult.ReadFromFile(options.ResultFile) : new InstallerResult {Success = false};
	        }
	        catch (Exception)
	        {
		        // may indicate that used failed to allow elevation for the initial exe
		        return new InstallerResult {Success = false};
	        }
            finally
            {
                if (cleanup)
                {
                    File.Delete(options.ResultFile);
                }
            }
        }


        /// <summary>
        /// Example: Uninstall set, components value 5 and a log path give /U /C 5 /LOG "path".
        /// Blank string options are left out, and UserContextPreferred is never sent.
        /// </summary>
        private static string GetArguments(InstallerOptions options)
        {
            var args = new List<string>();

            if (options.Uninstall)
            {
                args.Add(ARG_UNINSTALL);
            }

            args.Add(ARG_COMPONENTS);
            // Only the low eight bits of the flags are sent.
            args.Add(((byte) options.Components).ToString());

            AppendStringArgument(ARG_LOG, options.LogFilePath, args);
            AppendStringArgument(ARG_USER, options.UserContextSid, args);
            AppendStringArgument(ARG_DIR_SRC, options.SourceDirectory, args);
            AppendStringArgument(ARG_DIR_DST, options.DestinationDirectory, args);
            AppendStringArgument(ARG_RESFILE, options.ResultFile, args);

            return string.Join(" ", args);
        }

        private static void AppendStringArgument(string name, string value, ICollection<string> target)
        {
            if (string.IsNullOrWhiteSpace(value))
                return;

            target.Add(name);
            // Trailing backslashes are removed because a backslash just before the closing quote
            // would escape it under Windows command-line parsing, merging the following arguments
            // into this value.
            value = value.TrimEnd(new[] {'\\'});
            target.Add($"\"{value}\"");
        }

        /// <summary>
        /// No arguments gives the defaults. Otherwise components start empty, each /C value is
        /// OR-ed in, and the default set is used if none were given. Switch names are
        /// case-insensitive and values are kept as written; an unknown switch or a non-numeric /C
        /// value throws.
        /// </summary>
        public static InstallerOptions ParseArguments(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return InstallerOptions.CreateDefault();
            }

            var @default = InstallerOptions.CreateDefault();
            var target = @default;
            target.Components = ApplicationComponents.None;

            for (var i = 0; i < args.Length; ++i)
            {
                // Null entries become empty and are skipped like blank ones.
                var argument = (args[i] ?? string.Empty).ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(argument))
                    continue;

                switch (argument)
                {
                    case ARG_UNINSTALL:
                        target.Uninstall = true;
                        break;
                    case ARG_COMPONENTS:
                        var next = GetNextArgument(args, ref i);
                        short flags;
                        if (!short.TryParse(next, out flags))
                        {
                            throw new ArgumentException($"Invalid value of {ARG_COMPONENTS} : {next}");
                        }
                        target.Components |= (ApplicationComponents)(byte)flags;
                        break;
                    case ARG_LOG:
                        target.LogFilePath = GetNextArgument(args, ref i);
                        break;
                    case ARG_USER:
                        target.UserContextSid = GetNextArgument(args, ref i);
                        break;
                    case ARG_DIR_SRC:
                        target.SourceDirectory = GetNextArgument(args, ref i);
                        break;
                    case ARG_DIR_DST:
                        target.DestinationDirectory = GetNextArgument(args, ref i);
                        break;
                    case ARG_RESFILE:
                        target.ResultFile = GetNextArgument(args, ref i);
                        break;
                    case ARG_GLOBAL:
                        target.UserContextPreferred = false;
                        break;
                    default:
                        throw new ArgumentException($"Unsupported argument : {argument}");
                }
            }

            if (target.Components == ApplicationComponents.None)
                target.Components = @default.Components;

            return target;
        }

        /// <summary>
        /// Advances the loop index past the value so it isn't read as a switch. For arguments
        /// ending in "/LOG", the index passes the end and the call throws with the switch name.
        /// </summary>
        private static string GetNextArgument(string[] args, ref int currentIndex)
        {
            var current = args[currentIndex];
            var next = ++currentIndex;
            if (next >= args.Length)
                throw new ArgumentException($"Missing value for {current} parameter.");

            return args[next];
        }
    }
}
