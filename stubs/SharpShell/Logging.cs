// Stand-in for SharpShell: the servers' diagnostic log, written to the trace listeners.
// Written from the callers.
using System;
using System.Diagnostics;

namespace SharpShell.Diagnostics
{
    public static class Logging
    {
        public static void Log(string message)
        {
            Trace.WriteLine(message, "SharpShell");
        }

        public static void Error(string message, Exception exception)
        {
            Trace.WriteLine(exception == null ? message : message + Environment.NewLine + exception, "SharpShell Error");
        }
    }
}
