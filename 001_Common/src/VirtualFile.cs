using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Common
{
    /// <summary>
    /// A file or folder on the virtual drive. A folder's children are in Context; Parent and
    /// ManagedShare point back and are not saved with the share.
    /// </summary>
    public class VirtualFile
    {
        public VirtualFile()
        {
        }

        public VirtualFile(string publicName)
        {
            PublicName = publicName;
        }

        public string PublicName { get; set; }
        public string InternalName { get; set; }
        public string UploadName { get; set; }
        public string DiskName { get; set; }
        public string ParrentId { get; set; }
        public string ShareId { get; set; }
        public string ArchivedFullName { get; set; }
        public string OfficeFix { get; set; }
        public string FolderPath { get; set; }
        public string UploadUrl { get; set; }
        public string User { get; set; }
        public string Mime { get; set; }
        public string hash { get; set; }
        public string LocalTemporaryID { get; set; }

        public long EndOfFile { get; set; }
        public long AllocationSize { get; set; }
        public long LocalPos { get; set; }
        public int Tick { get; set; }
        public int NoOfChildren { get; set; }

        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime LocalDate { get; set; }
        public DateTime CancelDownloadTime { get; set; }

        public bool Local { get; set; }
        public bool ChangeTrigger { get; set; }
        public bool ItMine { get; set; }
        public bool IsEditing { get; set; }
        public bool Deleted { get; set; }
        public bool Uploading { get; set; }
        public bool IsFileLocked { get; set; }
        public bool CancelDownload { get; set; }
        public bool Logged { get; set; }

        public FileAttributes Attributes { get; set; }
        public SyncType Sync { get; set; }
        public FileLock FileLock { get; set; }
        public RfVirtualFile LockFile { get; set; }
        public List<string> TransmitIdList { get; set; } = new List<string>();
        public DirectoryEnumerationContext Context { get; set; } = new DirectoryEnumerationContext();

        [JsonIgnore]
        public VirtualFile Parent { get; set; }

        [JsonIgnore]
        public ManagedShare ManagedShare { get; set; }

        /// <summary>
        /// Adds a child to this folder and makes this folder its Parent. ParrentId is left to the
        /// caller.
        /// </summary>
        public void AddFile(VirtualFile file)
        {
            Context.mFileList.Add(file);
            file.Parent = this;
        }

        /// <summary>
        /// The path on the drive through the Parent chain, e.g. "\Share\folder\file".
        /// </summary>
        public string GetFullPath()
        {
            if (Parent == null)
                return PublicName;

            var parentPath = Parent.GetFullPath();
            return parentPath.EndsWith("\\") ? parentPath + PublicName : parentPath + "\\" + PublicName;
        }
    }

    /// <summary>
    /// A folder's children, in the order the drive lists them.
    /// </summary>
    public class DirectoryEnumerationContext
    {
        public List<VirtualFile> mFileList = new List<VirtualFile>();

        /// <summary>
        /// Finds a child by name, ignoring case as Windows does; file is left as it is when none
        /// matches.
        /// </summary>
        public bool GetFile(string name, ref VirtualFile file)
        {
            var found = mFileList.Find(f => string.Equals(f.PublicName, name, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                return false;

            file = found;
            return true;
        }

        public bool GetFile(int index, ref VirtualFile file)
        {
            if (index < 0 || index >= mFileList.Count)
                return false;

            file = mFileList[index];
            return true;
        }

        public void Remove(VirtualFile file)
        {
            mFileList.Remove(file);
        }

        public bool IsEmpty()
        {
            return mFileList.Count == 0;
        }
    }
}
