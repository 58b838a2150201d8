/*
 * Reads every share stored in the local SQLite database and turns each into a ManagedShare with
 * its files, journal entries and access rights. GetShares loads the share rows, and while their
 * context is still open GetManagedShares copies each share's fields, then attaches a root file
 * tree, a list of journal entries and an ACL object. The file tree is read through a second
 * context per share and reaches two levels below the root: the root's direct entries and each of
 * their Children. Every object returned is a new instance built by copying fields.
 */
using Common;
using DataAccess.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAccess.ShareDataAccess
{
    public class SqliteShareReader
    {
        private readonly ClientPcConfiguration _configuration;
        private const string RootParentId = "Root";

        public SqliteShareReader(ClientPcConfiguration configuration)
        {
            _configuration = configuration;
        }

        public List<ManagedShare> GetShares()
        {
            using (var context = new SqLiteDbContext(_configuration.LocalStorageConnectionString))
            {
                var shares = context.Shares.ToList();

                // Runs inside the using block, so the share models' navigation properties such as
                // ShareAcl and LocalClientJournal are read before their context is disposed.
                return GetManagedShares(shares);
            }
        }

        private List<ManagedShare> GetManagedShares(List<ShareDataModel> shareDataModels)
        {
            var result = new List<ManagedShare>();

            foreach (var item in shareDataModels)
            {
                var share = ToManagedShare(item);
                // Null when the share has no root file; see GetRootVirtualFile.
                share.Fileshare = GetRootVirtualFile(item);
                share.LocalClientJournals = BuildLocalClientJournal(item);
                share.ShareAcl = BuildShareAcl(item);

                result.Add(share);
            }

            return result;
        }

        /// <summary>
        /// If the model's ShareAcl is null, this throws NullReferenceException and the whole
        /// GetShares call fails.
        /// </summary>
        private ShareACL BuildShareAcl(ShareDataModel shareDataModel)
        {
            return new ShareACL()
            {
                ShareId = shareDataModel.Id,
                AclToken = shareDataModel.ShareAcl.AclToken,
                AclType = shareDataModel.ShareAcl.AclType,
                ByUserId = shareDataModel.ShareAcl.ByUserId,
                ShareShareRights = shareDataModel.ShareAcl.ShareShareRights,
                FileShareRights = shareDataModel.ShareAcl.FileShareRights
            };
        }

        /// <summary>
        /// Copies five fields of each journal entry, in the order the collection yields them; the
        /// entry's link back to its share is not carried over.
        /// </summary>
        private List<LocalJournal> BuildLocalClientJournal(ShareDataModel shareDataModel)
        {
            var result = new List<LocalJournal>();

            foreach (var item in shareDataModel.LocalClientJournal)
            {
                var localJournal = new LocalJournal()
                {
                    JournalCreate = item.JournalCreate,
                    LocalJournalType = item.LocalJournalType,
                    OldName = item.OldName,
                    Transmitting = item.Transmitting,
                    UploadUrl = item.UploadUrl
                };

                result.Add(localJournal);
            }

            return result;
        }

        /// <summary>
        /// Opens its own context for each share and builds the whole tree from it.
        /// </summary>
        private VirtualFile GetRootVirtualFile(ShareDataModel shareDataModel)
        {
            using (var context = new SqLiteDbContext(_configuration.LocalStorageConnectionString))
            {
                // A root is a file of this share whose ParentId is null, empty or "Root"; no order
                // is given, so if several qualify, any one of them may be picked. With none, the
                // share gets a null Fileshare.
                var rootDataModel = context.Files
                   .FirstOrDefault(f => f.Share.Id == shareDataModel.Id && (string.IsNullOrEmpty(f.ParentId) || f.ParentId == RootParentId));

                if (rootDataModel != null)
                {
                    var rootEntry = ToVirtualFile(rootDataModel, shareDataModel);

                    // Direct entries are found by ParentId whatever share they belong to, while
                    // their own entries come from the Children navigation property; nothing below
                    // that level is added to the tree.
                    var dataModelFolders = context.Files.Where(f => f.ParentId == rootDataModel.Id);
                    foreach (var dataModelFolder in dataModelFolders)
                    {
                        var folder = ToVirtualFile(dataModelFolder, shareDataModel);
                        foreach (var dataModelChild in dataModelFolder.Children)
                        {
                            var child = ToVirtualFile(dataModelChild, shareDataModel);
                            // The ShareId of every built entry comes from the share being read,
                            // not from the file row.
                            folder.Context.mFileList.Add(child);
                        }
                        rootEntry.Context.mFileList.Add(folder);
                    }

                    return rootEntry;
                }
            }

            return null;
        }

        private Common.VirtualFile ToVirtualFile(VirtualFileDataModel file, ShareDataModel shareDataModel)
        {
            // Any Id containing "None" anywhere, for example "xNone1", becomes exactly "None".
            string id = file.Id.Contains("None") ? "None" : file.Id;

            return new Common.VirtualFile()
            {
                ShareId = shareDataModel.Id,
                InternalName = id,
                PublicName = file.PublicName,
                User = file.User,
                CancelDownload = file.CancelDownload,
                Deleted = file.Deleted,
                UploadUrl = file.UploadUrl,
                DiskName = file.DiskName,

                CancelDownloadTime = file.CancelDownloadTime,
                EndOfFile = file.EndOfFile,
                AllocationSize = file.AllocationSize,
                ArchivedFullName = file.ArchivedFullName,
                Attributes = file.Attributes,
                ChangeTrigger = file.ChangeTrigger,
                CreationTime = file.CreationTime,
                hash = file.Hash,
                ItMine = file.ItMine,
                LastAccessTime = file.LastAccessTime,
                LastWriteTime = file.LastWriteTime,
                Local = file.Local,
                LocalDate = file.LocalDate,
                LocalPos = file.LocalPos,
                LocalTemporaryID = file.LocalTemporaryID,
                Logged = file.Logged,
                Mime = file.Mime,
                OfficeFix = file.OfficeFix,
                ParrentId = file.ParentId,
                Sync = file.Sync,
                Tick = file.Tick,
                UploadName = file.UploadName,
                Context = new DirectoryEnumerationContext()
            };
        }

        /// <summary>
        /// ConflictInternalId is copied into a new list, so the ManagedShare does not share that
        /// list with the model; ToList throws ArgumentNullException if it is null.
        /// </summary>
        private ManagedShare ToManagedShare(ShareDataModel shareDataModel)
        {
            return new ManagedShare()
            {
                ShareId = shareDataModel.Id,
                ShareName = shareDataModel.Name,
                AliasName = shareDataModel.AliasName,
                AssociationType = shareDataModel.AssociationType,
                CompanyId = shareDataModel.CompanyId,
                CompanyName = shareDataModel.CompanyName,
                ConflictInternalId = shareDataModel.ConflictInternalId.ToList(),
                DomainId = shareDataModel.DomainId,
                GateWayUrl = shareDataModel.GateWayUrl,
                InternalName = shareDataModel.InternalName,
                SharingOrigin = shareDataModel.SharingOrigin,
                Status = shareDataModel.Status,
                LastApplyedJournalTick = shareDataModel.LastAppliedJournalTick,
                LastRecieve = shareDataModel.LastReceive,
                LastUpdate = shareDataModel.LastUpdate,
                Online = shareDataModel.Online,
                ParentShareId = shareDataModel.ParentShareId,
                ShareChanged = shareDataModel.ShareChanged,
                SharePath = shareDataModel.SharePath,
                ShareType = shareDataModel.ShareType,
                TransmitCounter = shareDataModel.TransmitCounter,
                TransmitId = shareDataModel.TransmitId,
                TransmitTimeout = shareDataModel.TransmitTimeout
            };
        }
    }
}
