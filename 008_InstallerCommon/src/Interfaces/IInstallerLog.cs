/*
 * Installer log sink for plain messages and for errors, with or without an exception.
 */
using System;

namespace Installer.Common.Interfaces {
    public interface IInstallerLog {
        void WriteMessage(string message);
        void WriteError(string message, Exception error);
        void WriteError(string message);
    }
}
