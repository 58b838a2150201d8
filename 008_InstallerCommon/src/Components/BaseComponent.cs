/*
 * Shared base for installer components. The constructor checks that the source and destination
 * directories are given and exist, and stores them as absolute paths. It also supplies a silent
 * no-op log when none is passed, so derived classes can use all three properties without null
 * checks.
 */
using System;
using System.IO;
using Foundation.OS;
using Installer.Common.Interfaces;

namespace Installer.Common.Components
{
    public class BaseComponent
    {
        protected IInstallerLog Log { get; }
        protected string DestinationDirectory { get; }
        protected string SourceDirectory { get; }

        protected BaseComponent(string sourceDirectory, string destinationDirectory, IInstallerLog log, IFileSystemHelper fileSystemHelper)
        {
            SourceDirectory = ValidateDirectory(sourceDirectory, nameof(sourceDirectory), fileSystemHelper);
            DestinationDirectory = ValidateDirectory(destinationDirectory, nameof(destinationDirectory), fileSystemHelper);
            Log = log ?? new DummyLog();
        }

        /// <summary>
        /// A null, empty or whitespace-only path fails before the existence check. An existing
        /// relative path is returned resolved against the current directory.
        /// </summary>
        private static string ValidateDirectory(string path, string argumentName, IFileSystemHelper fileSystemHelper)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Missing directory parameter.", argumentName);

            return fileSystemHelper.DirectoryExists(path) 
                ? Path.GetFullPath(path) 
                : throw new ArgumentException($"Specified directory doesn't exist.({path})", argumentName);
        }

        private class DummyLog : IInstallerLog
        {
            public void WriteMessage(string message){}
            public void WriteError(string message, Exception error){}

            public void WriteError(string message)
            {
            }
        }
    }
}
