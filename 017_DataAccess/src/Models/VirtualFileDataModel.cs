/*
 * Models one file or folder node. Each node has a parent, children, an owning share and any
 * subshares it also belongs to. Beside these links it stores size, timestamps, attributes, upload,
 * sync and download-cancel state. Equality and hashing use only Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;

namespace DataAccess.Models
{
    public class VirtualFileDataModel
    {
        /// <summary>
        /// Serves as the identity for Equals and GetHashCode; the writer takes it from the source
        /// internal name, or a new GUID followed by " None" when that name is "None".
        /// </summary>
        public string Id { get; set; }
        public string ParentId { get; set; }
        public virtual VirtualFileDataModel Parent { get; set; }
        public string ShareId { get; set; }
        public ShareDataModel Share { get; set; }
        public string DiskName { get; set; }
        public string LocalTemporaryID { get; set; }
        public string Mime { get; set; }
        /// <summary>
        /// Children and SubShares start as empty lists, so new instances can be added to without
        /// null checks.
        /// </summary>
        public virtual ICollection<VirtualFileDataModel> Children { get; set; } = new List<VirtualFileDataModel>();
        public long EndOfFile { get; set; }
        public long AllocationSize { get; set; }
        public long LocalPos { get; set; }
        public string PublicName { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public FileAttributes Attributes { get; set; }
        public string UploadUrl { get; set; }
        public string UploadName { get; set; }
        public string ArchivedFullName { get; set; }
        public int Tick { get; set; }
        public bool Local { get; set; }
        public DateTime LocalDate { get; set; }
        public string User { get; set; }
        public string OfficeFix { get; set; }
        public bool Deleted { get; set; }
        public bool ItMine { get; set; }
        public SyncType Sync { get; set; }
        public bool ChangeTrigger { get; set; }
        public string Hash { get; set; }
        public bool CancelDownload { get; set; }
        public DateTime CancelDownloadTime { get; set; }
        public bool Logged { get; set; }
        /// <summary>
        /// Holds the non-main shares that also list this file; the writer adds a subshare here
        /// instead of setting Share.
        /// </summary>
        public virtual ICollection<ShareDataModel> SubShares { get; set; } = new List<ShareDataModel>();

        /// <summary>
        /// Two files are equal when their Ids match, whatever their other fields, which lets set
        /// operations match built and stored copies.
        /// </summary>
        public override bool Equals(object other)
        {
            return (other is VirtualFileDataModel otherCast) && otherCast.Id == this.Id;
        }

        /// <summary>
        /// Hashes only Id through an anonymous object, matching Equals; Id must not change while
        /// the file sits in a hashed set.
        /// </summary>
        public override int GetHashCode()
        {
            return new { this.Id }.GetHashCode();
        }
    }
}
