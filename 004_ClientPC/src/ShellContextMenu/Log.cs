/*
 * Writes messages to the Windows Application event log with a fixed prefix; the one-argument
 * overload records them as errors, and any failure to write is swallowed so logging never throws.
 */
using System;
using System.Diagnostics;


namespace ShellContextMenu
{
    public static class Log
    {
        public static void LogMessage(string message, EventLogEntryType logType)
        {
            try
            {
                EventLog.WriteEntry("Application", string.Format("IxreVex: {0}", message), logType);
            }
            catch (Exception ex)
            {

            }
        }


        public static void LogMessage(string message)
        {
            LogMessage(message, EventLogEntryType.Error);
        }
    }
}
