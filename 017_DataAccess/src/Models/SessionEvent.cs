/*
 * Defines a single logged session event: an integer id, the affected file's id, name and path, the
 * action, its size, its creation, start and end times, error and plain messages, and flags for
 * folders, public links, cancellation, pending transfer and deletion. Also defines the enumeration
 * of action kinds.
 */
using System;

namespace DataAccess.Models
{
    public class SessionEvent
    {
        public int Id { get; set; }
        public string FileId { get; set; }
        public ActionType ActionType { get; set; }
        public long SizeInBytes { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public bool IsFolder { get; set; }
        public bool IsPublicLink { get; set; }
        public string ErrorMessage { get; set; }
        public string Message { get; set; }
        public bool Cancelled { get; set; }
        public bool IsPendingTransfer { get; set; }
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// Members take implicit values from 0 upward in declaration order, so inserting or reordering
    /// members changes the numbers of existing ones.
    /// </summary>
    public enum ActionType
    {
        FolderCreate,
        FolderDelete,
        FolderRename,
        FileCreate,
        FileDelete,
        FileRename,
        FileUpdate,
        Download,
        Upload,
        Lock,
        Unlock,
        LinkCreate,
        Exit,
        CreateFolder,
        NewPublicLink,
        SessionEnd,
        DownloadFile,
        NotKnow,
        LocalAddFile,
        LocalAddFolder,
        LocalMoveFile,
        LocalChangeFolder,
        LocalDeleteFile,
        LocalDeleteFolder,
        LocalUpdateFile
    }
}
