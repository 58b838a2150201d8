using System;

namespace Common
{
    /// <summary>
    /// A toast to show. MessageId names the text; Data1–Data3 fill its placeholders; Timer is the
    /// time it stays, in seconds.
    /// </summary>
    public class ToastEvent
    {
        public string MessageId { get; set; }
        public ToastEventType ToastEventType { get; set; }
        public string Data1 { get; set; }
        public string Data2 { get; set; }
        public string Data3 { get; set; }
        public int Timer { get; set; }
        public ToastHandleType HandleType { get; set; }
        public bool IsFromNetwork { get; set; }
        public VirtualFile VirtualFile { get; set; }
    }

    public enum ToastEventType
    {
        Automatic,
        Info,
        Notification,
        Success,
        Warning,
        Error,
        UpToDate,
        Welcome,
        Deleted,
        SyncCompletedFilesAvailable,
        Merge,
        FailedOptionalDownload,
        // The names the core and the link manager publish for the same toasts.
        Information = Info,
        Warn = Info,
        ErrorNotification = Error,
        DeletedLocalFile = Automatic,
        MovedNotUploadedFile = Automatic,
        FileEvent = SyncCompletedFilesAvailable,
        Generic = Info,
        GenericFile = Error,
        EtSharesChanged = Notification
    }

    /// <summary>
    /// Which way a file toast goes (Incoming, Outgoing, Other) or what to do with it (Open,
    /// Remove).
    /// </summary>
    public enum ToastHandleType
    {
        Other,
        Incoming,
        Outgoing,
        Open,
        Remove
    }

    /// <summary>
    /// Tells the user that Version can be installed.
    /// </summary>
    public class UpdateToastEvent
    {
        public string MessageId { get; set; }
        public string Version { get; set; }
        public int Timer { get; set; }
    }

    /// <summary>
    /// Progress of a transfer. Percentage below 0 or from 100 up means no running progress.
    /// Dispose marks the transfer finished.
    /// </summary>
    public class FileProgressToastEvent : IDisposable
    {
        public FileProgressToastEvent()
        {
        }

        public FileProgressToastEvent(string message, TransferType transferType, long totalSize, long downloadedSize)
        {
            FileName = message;
            Type = transferType == TransferType.Download ? FileToastEventType.Download : FileToastEventType.Other;
            TotalSize = totalSize;
            DownloadedSize = downloadedSize;
            Percentage = totalSize > 0 ? (int)(downloadedSize * 100 / totalSize) : 0;
        }

        public FileToastEventType Type { get; set; }
        public int Percentage { get; set; }
        public string FileName { get; set; }
        public bool HasAction { get; set; }
        public long TotalSize { get; set; }
        public long DownloadedSize { get; set; }

        public void UpdateDownloadMessage(string message)
        {
            FileName = message;
        }

        public void Dispose()
        {
            Percentage = 100;
        }
    }

    public enum FileToastEventType
    {
        Unknown,
        Download,
        DownloadAll,
        Upload,
        UploadDone,
        MarkForDestroy,
        Other,
        // The core's names for the same progress toasts.
        Update = Upload,
        Cancelled = Download,
        System = Download
    }

    public enum TransferType
    {
        Download
    }
}
