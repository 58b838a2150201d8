namespace Common.Events.Messages
{
    /// <summary>
    /// The gateway login of the core finished, well or not.
    /// </summary>
    public class OldLoginFinishedMessage
    {
        public OldLoginFinishedMessage(bool success)
        {
            Success = success;
        }

        public bool Success { get; }
    }

    public class DriveMountedMessage
    {
        public DriveMountedMessage(bool mounted)
        {
            Mounted = mounted;
        }

        public bool Mounted { get; }
    }

    /// <summary>
    /// Asks for the toast that says the user is offline.
    /// </summary>
    public class ShowOfflineToastMessage
    {
    }
}
