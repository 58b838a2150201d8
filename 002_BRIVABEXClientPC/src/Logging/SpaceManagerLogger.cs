using Foundation.Logging;
using OblaRo;

namespace BRIVABEX.ClientPC.Logging
{
    /// <summary>
    /// Exposes the SeriLogInterfacer logs through the IGarleVoLog interface without creating
    /// new loggers.
    /// </summary>
    public class SpaceManagerLogger : IGarleVoLog
    {
        public SpaceManagerLogger(SeriLogInterfacer seriLog)
        {
            _seriLog = seriLog;
        }

        public ILog SpaceManagerLog => _seriLog.SpaceManagerLog;
        public IMultiItemLogWithSeverity HubLog => _seriLog.HubLog;
        public IMultiItemLogWithSeverity ShareLog => _seriLog.ShareLog;
        public ILog TotalFailureLog => _seriLog.TotalFailureLog;

        private readonly SeriLogInterfacer _seriLog;
    }
}
