/*
 * Writes installer log lines to a file through one writer opened at construction. If the file
 * cannot be opened, the writer stays null and every write does nothing. Write errors are
 * swallowed, so logging never interrupts the installation.
 */
using System;
using System.IO;

using Installer.Common.Interfaces;

namespace Installer
{
    class FileLogger : IInstallerLog, IDisposable
    {
        private StreamWriter Stream { get; }

        public FileLogger(string filePath)
        {
            try
            {
                // The second argument false overwrites an existing file, so each run starts a
                // fresh log.
                Stream = new StreamWriter(filePath, false);
            }
            catch
            {
                Stream = null;
            }
        }

        public void WriteMessage(string message)
        {
            if (Stream == null) return;

            try
            {
                Stream.WriteLine(message);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public void WriteError(string message, Exception error)
        {
            if (Stream == null) return;

            try
            {
                Stream.WriteLine(message);
                if (error == null) return;
                Stream.WriteLine(error.GetType().FullName);
                Stream.WriteLine(error.Message);
                Stream.WriteLine(error.StackTrace);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        public void WriteError(string message)
        {
            if (Stream == null) return;
            // Routes through WriteMessage so the prefixed line gets the same exception swallowing.
            WriteMessage($"ERROR : {message}");
        }

        public void Dispose()
        {
            // Flushes before disposing so buffered lines reach the file.
            Stream?.Flush();
            Stream?.Dispose();
        }
    }
}
