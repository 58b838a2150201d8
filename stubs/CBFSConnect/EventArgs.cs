// Stand-in for the CBFS Connect library (callback.CBFSConnect): the arguments of the 21 file-system
// events the driver raises. Each carries the request the driver sends and the fields the handler
// fills in; ResultCode is the Windows error code the handler hands back (0 = success). Written
// from the callers.
using System;

namespace callback.CBFSConnect
{
    public abstract class CbfsEventArgs : EventArgs
    {
        public int ResultCode { get; set; }
    }

    public class CbfsMountEventArgs : CbfsEventArgs
    {
    }

    public class CbfsUnmountEventArgs : CbfsEventArgs
    {
    }

    public class CbfsGetVolumeSizeEventArgs : CbfsEventArgs
    {
        public long TotalSectors { get; set; }
        public long AvailableSectors { get; set; }
    }

    public class CbfsGetVolumeLabelEventArgs : CbfsEventArgs
    {
        public string Buffer { get; set; }
    }

    public class CbfsSetVolumeLabelEventArgs : CbfsEventArgs
    {
        public string VolumeLabel { get; set; }
    }

    public class CbfsGetVolumeIdEventArgs : CbfsEventArgs
    {
        public int VolumeId { get; set; }
    }

    public class CbfsCreateFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public long Attributes { get; set; }
        public int DesiredAccess { get; set; }
        public int ShareMode { get; set; }
        public int NTCreateDisposition { get; set; }
        public int NTDesiredAccess { get; set; }
        public IntPtr FileInfo { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public IntPtr HandleInfo { get; set; }
    }

    public class CbfsOpenFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public long Attributes { get; set; }
        public int DesiredAccess { get; set; }
        public int ShareMode { get; set; }
        public int NTCreateDisposition { get; set; }
        public int NTDesiredAccess { get; set; }
        public IntPtr FileInfo { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public IntPtr HandleInfo { get; set; }
    }

    public class CbfsCloseFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public bool DeleteFile { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public IntPtr HandleInfo { get; set; }
    }

    public class CbfsGetFileInfoEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public bool FileExists { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime ChangeTime { get; set; }
        public long Attributes { get; set; }
        public long Size { get; set; }
        public long AllocationSize { get; set; }
        public long FileId { get; set; }
        public int HardLinkCount { get; set; }
        public string RealFileName { get; set; }
        public string ShortFileName { get; set; }
    }

    public class CbfsEnumerateDirectoryEventArgs : CbfsEventArgs
    {
        public string DirectoryName { get; set; }
        public string Mask { get; set; }
        public bool CaseSensitive { get; set; }
        public bool Restart { get; set; }
        public IntPtr DirectoryContext { get; set; }
        public IntPtr EnumerationContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public IntPtr HandleInfo { get; set; }
        public bool FileFound { get; set; }
        public string FileName { get; set; }
        public string ShortFileName { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime ChangeTime { get; set; }
        public long Attributes { get; set; }
        public long Size { get; set; }
        public long AllocationSize { get; set; }
        public long FileId { get; set; }
        public long ReparseTag { get; set; }
    }

    public class CbfsCloseDirectoryEnumerationEventArgs : CbfsEventArgs
    {
        public string DirectoryName { get; set; }
        public IntPtr DirectoryContext { get; set; }
        public IntPtr EnumerationContext { get; set; }
    }

    public class CbfsSetAllocationSizeEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public long AllocationSize { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public IntPtr HandleInfo { get; set; }
    }

    public class CbfsSetFileSizeEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public long Size { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public IntPtr HandleInfo { get; set; }
    }

    public class CbfsSetFileAttributesEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime ChangeTime { get; set; }
        public long Attributes { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public IntPtr HandleInfo { get; set; }
    }

    public class CbfsCanFileBeDeletedEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public bool CanBeDeleted { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public IntPtr HandleInfo { get; set; }
    }

    public class CbfsDeleteFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CbfsRenameOrMoveFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public string NewFileName { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CbfsReadFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public long Position { get; set; }
        public IntPtr Buffer { get; set; }
        public long BytesToRead { get; set; }
        public long BytesRead { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public IntPtr HandleInfo { get; set; }
    }

    public class CbfsWriteFileEventArgs : CbfsEventArgs
    {
        public string FileName { get; set; }
        public long Position { get; set; }
        public IntPtr Buffer { get; set; }
        public long BytesToWrite { get; set; }
        public long BytesWritten { get; set; }
        public IntPtr FileContext { get; set; }
        public IntPtr HandleContext { get; set; }
        public IntPtr HandleInfo { get; set; }
    }

    public class CbfsIsDirectoryEmptyEventArgs : CbfsEventArgs
    {
        public string DirectoryName { get; set; }
        public IntPtr DirectoryContext { get; set; }
        public bool IsEmpty { get; set; }
    }
}
