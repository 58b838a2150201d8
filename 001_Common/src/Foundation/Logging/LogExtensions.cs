using System;

namespace Foundation.Logging
{
    public static class LogExtensions
    {
        /// <summary>
        /// The short form used by DriveHelper: the version is the Common assembly's.
        /// </summary>
        public static void LogException(this ILog log, Exception ex, string message)
        {
            log.LogException(typeof(LogExtensions).Assembly.GetName().Version.ToString(), ex, message);
        }
    }
}
