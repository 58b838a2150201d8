using System;
using System.IO;

namespace Common
{
    /// <summary>
    /// The server's record of a file, as journals and uploads carry it.
    /// </summary>
    public class RfVirtualFile : ICloneable
    {
        public RfVirtualFile()
        {
        }

        /// <summary>
        /// Copies the server record field by field; ArchivedFullName, FolderPath and FileLock are
        /// not in the JSON and stay null.
        /// </summary>
        public RfVirtualFile(RfVirtualFileJsonData data)
        {
            // The JSON Id becomes the internal name.
            InternalName = data.Id;
            ParrentId = data.ParentId;
            ShareId = data.ShareId;
            PublicName = data.PublicName;
            UploadName = data.UploadName;
            UploadUrl = data.UploadUrl;
            User = data.User;
            FilehHash = data.Hash;
            EndOfFile = data.EndOfFile;
            AllocationSize = data.AllocationSize;
            Attributes = data.Attributes;
            CreationTime = data.CreationTime;
            LastAccessTime = data.LastAccessTime;
            LastWriteTime = data.LastWriteTime;
            // ShareTick becomes Tick.
            Tick = data.ShareTick;
            Deleted = data.Deleted;
        }

        public string PublicName { get; set; }
        public string InternalName { get; set; }
        public string UploadName { get; set; }
        public string ParrentId { get; set; }
        public string ShareId { get; set; }
        public string User { get; set; }
        public string UploadUrl { get; set; }
        public string ArchivedFullName { get; set; }
        public string FolderPath { get; set; }
        public string FilehHash { get; set; }
        public long EndOfFile { get; set; }
        public long AllocationSize { get; set; }
        public int Tick { get; set; }
        public bool Deleted { get; set; }
        public FileAttributes Attributes { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public FileLock FileLock { get; set; }

        /// <summary>
        /// Shallow copy: FileLock is copied as a field, so a reference-type lock object is shared
        /// by the clone and the original, not duplicated.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// A file as the server's catch-up answer lists it.
    /// </summary>
    public class RfVirtualFileJsonData
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string ShareId { get; set; }
        public string PublicName { get; set; }
        public string UploadName { get; set; }
        public string UploadUrl { get; set; }
        public string User { get; set; }
        public string Hash { get; set; }
        public long EndOfFile { get; set; }
        public long AllocationSize { get; set; }
        public FileAttributes Attributes { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public int ShareTick { get; set; }
        public bool Deleted { get; set; }
    }
}
