namespace Foundation.Logging
{
    /// <summary>
    /// A log whose lines belong to an item (a share, a domain) and carry a severity.
    /// </summary>
    public interface IMultiItemLogWithSeverity
    {
        void AddMessage(string itemId, LogSeverity severity, string message);
    }
}
