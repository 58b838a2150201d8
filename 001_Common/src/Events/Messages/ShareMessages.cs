namespace Common.Events.Messages
{
    /// <summary>
    /// Turns a state of a share on (Value true) or off in the share list.
    /// </summary>
    public class SetShareStateMessage
    {
        public SetShareStateMessage(string shareId, bool isOffline, ShareState state)
        {
            ShareId = shareId;
            Value = isOffline;
            State = state;
        }

        public string ShareId { get; }
        public bool Value { get; }
        public ShareState State { get; }
    }

    public enum ShareState
    {
        Error,
        Offline,
        Downloading,
        Uploading,
        Editing,
        Syncing,
        Synching,
        SyncingNow,
        Transmitting,
        Incoming,
        ReadyToDownload,
        DownloadingDetails
    }

    /// <summary>
    /// Shows or hides the transfer overlay; Message, TotalSize and DownloadedSize describe a
    /// download from the context menu.
    /// </summary>
    public class ToggleTaskOverlayMessage
    {
        public bool Downloading { get; set; }
        public bool Showing { get; set; }
        public string Message { get; set; }
        public long TotalSize { get; set; }
        public long DownloadedSize { get; set; }
    }

    /// <summary>
    /// Whether journals are being sent, and how many wait.
    /// </summary>
    public class NetworkTransmitMessage
    {
        public NetworkTransmitMessage(bool transmitting, int journalCount)
        {
            Transmitting = transmitting;
            JournalCount = journalCount;
        }

        public bool Transmitting { get; }
        public int JournalCount { get; }
    }

    /// <summary>
    /// Asks the user about a file changed both here and on the server (Toggle true shows the
    /// prompt).
    /// </summary>
    public class ConflictPromptMessage
    {
        public ConflictPromptMessage(string fileName, string directory, string user, bool toggle)
        {
            FileName = fileName;
            Directory = directory;
            User = user;
            Toggle = toggle;
        }

        public string FileName { get; }
        public string Directory { get; }
        public string User { get; }
        public bool Toggle { get; }
    }
}
