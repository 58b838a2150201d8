/*
 * Writes an in-memory share and its file tree into the SQLite store through Entity Framework, with
 * one context per call. WriteShare looks the share up by id and either inserts it or updates the
 * stored row, then commits everything with a single SaveChanges. Both paths build new journal
 * entries and a new ACL from the domain object. They flatten the file tree depth-first into data
 * models and attach the files either to the root share, found by following ParentShare links, or
 * to a subshare. File and share identity is by Id, which the matching and Except steps rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using DataAccess.Models;

namespace DataAccess.ShareDataAccess
{
    public class SqliteShareWriter
    {
        /// <summary>
        /// Only the connection string is kept; each public method opens and disposes its own
        /// context, so no tracked entity outlives a call.
        /// </summary>
        private readonly ClientPcConfiguration _configuration;

        public SqliteShareWriter(ClientPcConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void WriteShare(ManagedShare domainShare)
        {
            using (var ctx = new SqLiteDbContext(_configuration.LocalStorageConnectionString))
            {
                // Find returns an already tracked entity or queries by key; a hit goes through
                // change-tracked updating, a miss through insertion, and nothing is written before
                // SaveChanges.
                ShareDataModel dbShare = ctx.Shares.Find(domainShare.ShareId);
                if (dbShare != null)
                {
                    UpdateShare(dbShare, domainShare, ctx);
                }
                else
                {
                    InsertShare(domainShare, ctx);
                }

                try
                {
                    // One save commits share, journals, ACL and file changes together; on failure
                    // the exception is printed and rethrown, so callers still receive it.
                    ctx.SaveChanges();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    throw;
                }
            }
        }

        private void InsertShare(ManagedShare domainShare, SqLiteDbContext ctx)
        {
            // The share is built from scalar fields only, so its ParentShare navigation stays null
            // here even when ParentShareId is set.
            ShareDataModel share = FromManagedShare(domainShare);
            // Build and insert data models for owned types in share
            share.LocalClientJournal = BuildLocalClientJournalDataModel(domainShare.LocalClientJournals, share);
            share.ShareAcl = BuildShareAclDataModel(domainShare.ShareAcl);

            // Adding the share lets the context track it along with the journal entries and ACL
            // already attached to it.
            ctx.Shares.Add(share); // Add new share to the context. The context now tracks the share

            // GetMainShare follows ParentShare links; when ParentShare is null the new share is
            // its own main share and isMainShare is true.
            ShareDataModel mainShare = GetMainShare(share);
            //Prep 'current files' for correct algorithm
            List<VirtualFileDataModel> currentFiles = mainShare?.Files.ToList() ?? new List<VirtualFileDataModel>();
            //Build file model/tree
            ICollection<VirtualFileDataModel> domainFiles = BuildFileListDataModel(domainShare.Fileshare);

            // Decides the ownership link for every file: main shares own files through Share, and
            // other shares join the file's SubShares set.
            bool isMainShare = mainShare?.Id == share.Id;
            foreach (VirtualFileDataModel file in domainFiles)
            {
                // Matching is by Id; a match reuses the existing tracked entity instead of adding
                // a second object with the same key.
                VirtualFileDataModel currentFile = currentFiles.FirstOrDefault(f => f.Id == file.Id);
                if (currentFile != null)
                {
                    //The file is touched by another share
                    UpdateVirtualFileDataModel(currentFile, file); //Update to latest info
                    // Tracking is detected and occurs automatically http://www.entityframeworktutorial.net/entityframework6/change-tracking.aspx
                    if (isMainShare)
                    {
                        currentFile.Share = share;
                    }
                    else
                    {
                        currentFile.SubShares.Add(share);
                    }
                }
                else
                {
                    // New file
                    if (isMainShare)
                    {
                        file.Share = share;
                    }
                    else
                    {
                        file.SubShares.Add(share);
                    }
                    // Only unmatched files are added; matched ones came from an existing share's
                    // Files collection, and their copied values are picked up as modifications.
                    ctx.Files.Add(file); // Add for tracking
                }
            }
        }

        private void UpdateShare(ShareDataModel dbShare, ManagedShare domainShare, SqLiteDbContext ctx)
        {
            // The root is resolved from the stored ParentShare chain before UpdateShareDataModel
            // overwrites the scalar fields, ParentShareId among them.
            ShareDataModel mainShare = GetMainShare(dbShare);

            UpdateShareDataModel(dbShare, domainShare);
            // Journal entries and the ACL are replaced with new objects carrying fresh GUID ids on
            // every write, not merged with the stored ones.
            dbShare.LocalClientJournal = BuildLocalClientJournalDataModel(domainShare.LocalClientJournals, dbShare);
            dbShare.ShareAcl = BuildShareAclDataModel(domainShare.ShareAcl);


            ICollection<VirtualFileDataModel> domainFiles = BuildFileListDataModel(domainShare.Fileshare);
            List<VirtualFileDataModel> currentFiles = mainShare?.Files.ToList() ?? new List<VirtualFileDataModel>();
            // Files present in both the new tree and the main share's files get the new field
            // values in place; files only in the new tree are handled below.
            UpdateFrom(domainFiles, currentFiles);

            // A share counts as a subshare only when it has a ParentShareId and its root is a
            // different share; otherwise it is handled as a main share.
            if (dbShare.ParentShareId != null && dbShare.Id != mainShare?.Id)
            {
                // This is a subshare
                List<VirtualFileDataModel> obsoleteFiles = dbShare.SubShareFiles.Except(domainFiles).ToList();
                foreach (VirtualFileDataModel file in obsoleteFiles)
                {
                    // For a subshare, removal only unlinks the file from SubShareFiles; the file
                    // entity itself is not deleted.
                    dbShare.SubShareFiles.Remove(file);
                }
                IEnumerable<VirtualFileDataModel> newFiles = domainFiles.Except(dbShare.SubShareFiles);
                foreach (VirtualFileDataModel file in newFiles)
                {
                    dbShare.SubShareFiles.Add(file);
                }
            }
            else
            {
                // This is a mainshare share
                List<VirtualFileDataModel> obsoleteFiles = dbShare.Files.Except(domainFiles).ToList();
                foreach (VirtualFileDataModel file in obsoleteFiles)
                {
                    // For a main share, an obsolete file is removed from the context, which
                    // deletes its row on save.
                    ctx.Files.Remove(file);
                }
                IEnumerable<VirtualFileDataModel> newFiles = domainFiles.Except(dbShare.Files);
                foreach (VirtualFileDataModel file in newFiles)
                {
                    // Example: stored files {A, B} and new tree {B, C}: A is deleted, B keeps the
                    // values copied by UpdateFrom, and the built C is added.
                    dbShare.Files.Add(file);
                }
            }
        }

        /// <summary>
        /// Inner join on Id: files found on only one side are skipped, and a duplicate Id on either
        /// side yields one pair per combination, each copying onto the stored file.
        /// </summary>
        private void UpdateFrom(ICollection<VirtualFileDataModel> domainFiles, List<VirtualFileDataModel> dbFiles)
        {
            IEnumerable<(VirtualFileDataModel domainFile, VirtualFileDataModel dbFile)> fileCombinations = domainFiles.Join(dbFiles, domainFile => domainFile.Id, dbFile => dbFile.Id,
                (domainFile, dbFile) => (domainFile, dbFile));
            foreach ((VirtualFileDataModel domainFile, VirtualFileDataModel dbFile) in fileCombinations)
            {
                UpdateVirtualFileDataModel(dbFile, domainFile);
            }
        }

        /// <summary>
        /// Recurses up the ParentShare chain to the share that has no parent; the chain must be
        /// finite, since a cycle would overflow the stack.
        /// </summary>
        private ShareDataModel GetMainShare(ShareDataModel dbShare)
        {
            ShareDataModel mainShare = dbShare;

            if (dbShare.ParentShare != null)
            {
                mainShare = GetMainShare(dbShare.ParentShare);
            }

            return mainShare;
        }

        /// <summary>
        /// Copies descriptive fields from info onto the stored file; Id, ShareId, Share, Parent,
        /// Children and SubShares are left unchanged, so ownership links change only in the
        /// callers.
        /// </summary>
        private void UpdateVirtualFileDataModel(VirtualFileDataModel file, VirtualFileDataModel info)
        {
            file.ParentId = info.ParentId;
            file.AllocationSize = info.AllocationSize;
            file.ArchivedFullName = info.ArchivedFullName;
            file.Attributes = info.Attributes;
            file.CancelDownload = info.CancelDownload;
            file.CancelDownloadTime = info.CancelDownloadTime;
            file.ChangeTrigger = info.ChangeTrigger;
            file.CreationTime = info.CreationTime;
            file.Deleted = info.Deleted;
            file.DiskName = info.DiskName;
            file.EndOfFile = info.EndOfFile;
            file.Hash = info.Hash;
            file.ItMine = info.ItMine;
            file.LastAccessTime = info.LastAccessTime;
            file.LastWriteTime = info.LastWriteTime;
            file.Local = info.Local;
            file.LocalDate = info.LocalDate;
            file.LocalPos = info.LocalPos;
            file.LocalTemporaryID = info.LocalTemporaryID;
            file.Logged = info.Logged;
            file.Mime = info.Mime;
            file.OfficeFix = info.OfficeFix;
            file.PublicName = info.PublicName;
            file.Sync = info.Sync;
            file.Tick = info.Tick;
            file.UploadName = info.UploadName;
            file.User = info.User;
            file.UploadUrl = info.UploadUrl;
        }

        /// <summary>
        /// Copies the share's scalar fields; Id, ParentShare, ShareAcl and the file and journal
        /// collections are not touched here.
        /// </summary>
        private void UpdateShareDataModel(ShareDataModel shareToUpdate, ManagedShare share)
        {
            shareToUpdate.Name = share.ShareName;
            shareToUpdate.AliasName = share.AliasName;
            shareToUpdate.AssociationType = share.AssociationType;
            shareToUpdate.CompanyId = share.CompanyId;
            shareToUpdate.CompanyName = share.CompanyName;
            shareToUpdate.ConflictInternalId = share.ConflictInternalId;
            shareToUpdate.DomainId = share.DomainId;
            shareToUpdate.GateWayUrl = share.GateWayUrl;
            shareToUpdate.InternalName = share.InternalName;
            shareToUpdate.SharingOrigin = share.SharingOrigin;
            shareToUpdate.Status = share.Status;
            shareToUpdate.LastAppliedJournalTick = share.LastApplyedJournalTick;
            shareToUpdate.LastReceive = share.LastRecieve;
            shareToUpdate.LastUpdate = share.LastUpdate;
            shareToUpdate.Online = share.Online;
            shareToUpdate.ParentShareId = share.ParentShareId;
            shareToUpdate.ShareChanged = share.ShareChanged;
            shareToUpdate.SharePath = share.SharePath;
            shareToUpdate.ShareType = share.ShareType;
            shareToUpdate.TransmitCounter = share.TransmitCounter;
            shareToUpdate.TransmitId = share.TransmitId;
            shareToUpdate.TransmitTimeout = share.TransmitTimeout;
        }

        /// <summary>
        /// Builds a detached share with the same fields UpdateShareDataModel copies, plus Id; its
        /// collections start empty.
        /// </summary>
        private ShareDataModel FromManagedShare(ManagedShare managedShare)
        {
            ShareDataModel share = new ShareDataModel
            {
                Id = managedShare.ShareId,
                Name = managedShare.ShareName,
                AliasName = managedShare.AliasName,
                AssociationType = managedShare.AssociationType,
                CompanyId = managedShare.CompanyId,
                CompanyName = managedShare.CompanyName,
                ConflictInternalId = managedShare.ConflictInternalId,
                DomainId = managedShare.DomainId,
                GateWayUrl = managedShare.GateWayUrl,
                InternalName = managedShare.InternalName,
                SharingOrigin = managedShare.SharingOrigin,
                Status = managedShare.Status,
                LastAppliedJournalTick = managedShare.LastApplyedJournalTick,
                LastReceive = managedShare.LastRecieve,
                LastUpdate = managedShare.LastUpdate,
                Online = managedShare.Online,
                ParentShareId = managedShare.ParentShareId,
                ShareChanged = managedShare.ShareChanged,
                SharePath = managedShare.SharePath,
                ShareType = managedShare.ShareType,
                TransmitCounter = managedShare.TransmitCounter,
                TransmitId = managedShare.TransmitId,
                TransmitTimeout = managedShare.TransmitTimeout
            };
            return share;
        }

        /// <summary>
        /// Each call creates a new ACL with a fresh GUID id, so the share references a different
        /// ACL object after every write.
        /// </summary>
        private AclDataModel BuildShareAclDataModel(ShareACL shareAcl)
        {
            return new AclDataModel
            {
                Id = Guid.NewGuid().ToString(),
                AclToken = shareAcl.AclToken,
                AclType = shareAcl.AclType,
                ByUserId = shareAcl.ByUserId,
                FileShareRights = shareAcl.FileShareRights,
                ShareShareRights = shareAcl.ShareShareRights
            };
        }

        /// <summary>
        /// Each entry gets a fresh GUID id and is linked to the share by both ShareId and Share; an
        /// empty source list yields an empty collection.
        /// </summary>
        private ICollection<LocalJournalDataModel> BuildLocalClientJournalDataModel(List<LocalJournal> localJournals, ShareDataModel share)
        {
            List<LocalJournalDataModel> localJournalDataModels = new List<LocalJournalDataModel>();
            foreach (LocalJournal localJournal in localJournals)
            {
                LocalJournalDataModel localJournalDataModel = new LocalJournalDataModel
                {
                    Id = Guid.NewGuid().ToString(),
                    JournalCreate = localJournal.JournalCreate,
                    LocalJournalType = localJournal.LocalJournalType,
                    OldName = localJournal.OldName,
                    ShareId = share.Id,
                    Share = share,
                    Transmitting = localJournal.Transmitting,
                    UploadUrl = localJournal.UploadUrl
                };
                localJournalDataModels.Add(localJournalDataModel);
            }

            return localJournalDataModels;
        }

        /// <summary>
        /// Flattens the tree in preorder; for example, root R listing file F and folder S, with S
        /// listing G, gives [R, F, S, G].
        /// </summary>
        private ICollection<VirtualFileDataModel> BuildFileListDataModel(VirtualFile file)
        {
            List<VirtualFileDataModel> result = new List<VirtualFileDataModel>();
            TraverseTree(file, virtualFileDataModel => result.Add(virtualFileDataModel));
            return result;
        }

        /// <summary>
        /// The current node is passed to action before any check, so a plain-file root is still
        /// included; recursion enters only entries flagged Directory and reads children from
        /// Context.mFileList.
        /// </summary>
        private void TraverseTree(VirtualFile file, Action<VirtualFileDataModel> action)
        {
            action.Invoke(FromVirtualFile(file));

            if (!file.Attributes.HasFlag(System.IO.FileAttributes.Directory))
                return;

            foreach (VirtualFile vfile in file.Context.mFileList)
                TraverseTree(vfile, action);
        }

        private VirtualFileDataModel FromVirtualFile(VirtualFile file)
        {
            // An internal name of "None" gets an Id made of a new GUID plus " None", so such files
            // never match stored ones and count as new on each write.
            string id = file.InternalName == "None" ? $"{Guid.NewGuid()} None" : file.InternalName;

            // Id, ShareId and ParentId come from the source file; Share, Parent, Children and
            // SubShares keep their defaults for the callers to set.
            VirtualFileDataModel model = new VirtualFileDataModel
            {
                Id = id,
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
                Hash = file.hash,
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
                ParentId = file.ParrentId,
                Sync = file.Sync,
                Tick = file.Tick,
                UploadName = file.UploadName,
                ShareId = file.ShareId
            };
            return model;
        }

        public void DeleteDataBase()
        {
            // A context is opened on the configured store only to call its DropDataBase, and it is
            // disposed afterwards.
            using (SqLiteDbContext ctx = new SqLiteDbContext(_configuration.LocalStorageConnectionString))
            {
                ctx.DropDataBase();
            }
        }
    }
}
