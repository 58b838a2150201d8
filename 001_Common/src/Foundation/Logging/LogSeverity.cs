namespace Foundation.Logging
{
    /// <summary>
    /// Every severity name the parts use. The gateway writes the upper-case names, the client and
    /// the core their own sets; names differ by case, so each is its own member.
    /// </summary>
    public enum LogSeverity
    {
        Unknown,
        Any,
        Trace,
        Verbose,
        Debug,
        Info,
        Information,
        Notice,
        Start,
        Success,
        Further,
        Inspection,
        Warning,
        WarningLog,
        Error,
        ErrorLog,
        ErrorMessage,
        Failed,
        Unexpected,
        Critical,
        Fatal,
        LoggingDisk,
        OutgoingMessageDebug,
        Disable,
        TRACE,
        VERBOSE,
        DEBUG,
        INFO,
        WARNING,
        ERROR,
        CRITICAL,
        FATAL
    }
}
