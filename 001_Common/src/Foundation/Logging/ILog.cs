using System;
using System.Runtime.CompilerServices;

namespace Foundation.Logging
{
    /// <summary>
    /// A plain log: information, errors and exceptions. The version passed to LogError and
    /// LogException is the caller's assembly version.
    /// </summary>
    public interface ILog
    {
        void LogException(string version, Exception ex, string message = "",
                          [CallerMemberName] string memberName = "unknown", [CallerFilePath] string filePath = "unknown", [CallerLineNumber] int lineNumber = -1);

        void LogError(string version, string message, params object[] formatArguments);

        void LogInfo(string message, params object[] formatArguments);
    }
}
