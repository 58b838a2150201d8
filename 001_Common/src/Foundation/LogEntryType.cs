namespace Foundation
{
    /// <summary>
    /// Members are numbered by position from 0; inserting one renumbers all later members.
    /// </summary>
    public enum LogEntryType
    {
        Info,
        Information,
        Debug,
        Warning,
        Error,
        ErrorStackTrace,
        ErrorMessageBox,
        ErrorMessageException
    }
}
