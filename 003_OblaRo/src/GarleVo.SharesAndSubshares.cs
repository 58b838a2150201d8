/*
 * Mounts shares on the virtual drive, saves the list of share paths, and passes journal events
 * from a share on to its related subshares. MountShare prepares a share's root folder and fresh
 * indexes and renames it if its alias is already in use, then adds it to Shares and the disk
 * context. CheckIsSubShareApplyJournal picks the child or sibling subshares of the share that
 * raised an event. For each one it either applies the event through ApplyJournal2 and advances
 * that subshare's tick, or falls back to CatchUp. Lookup and ACL helpers walk parent chains
 * through each share's VFileIdIndex, together with the Shares and sharesWithSubshares lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Foundation.Logging;
using Common;
using Foundation;
using Newtonsoft.Json;

namespace OblaRo
{
    public partial class GarleVo : IGarleVoEx, IGarleVo
    {
        #region MOUNT_SHARE

        /// <summary>
        /// Sets both the root Fileshare's InternalName and its ShareId to the share's ShareId,
        /// gives it the parent "Root" and adds ReadOnly to its existing attributes. It also
        /// replaces the index, download list and journal queue, so a remounted share starts with
        /// them empty.
        /// </summary>
        public void MountShare(ManagedShare managedShare)
        {
            try
            {
                managedShare.Fileshare.InternalName = managedShare.ShareId;
                managedShare.Fileshare.ParrentId = "Root";
                managedShare.Fileshare.ShareId = managedShare.ShareId;
                managedShare.Fileshare.ManagedShare = managedShare;

                managedShare.Fileshare.Attributes = managedShare.Fileshare.Attributes | FileAttributes.ReadOnly;

                managedShare.VFileIdIndex = new Dictionary<string, VirtualFile>();
                managedShare.DownloadList = new List<VirtualFile>();
                managedShare.ClientJournalQueue = new List<ClientJournalEvent>();

                // Must run before Shares.Add; otherwise the share would find its own alias in
                // Shares and would always be renamed.
                CheckShareDuplicates(managedShare);

                Shares.Add(managedShare);
                SetParrent(managedShare.Fileshare, managedShare);
                g_DiskContext.AddFile(managedShare.Fileshare);

                string icoFileDest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "folder-pc-client_share.ico");
                // Uses PublicName, so a share renamed by CheckShareDuplicates gets the icon on its
                // renamed folder; the path is the drive letter joined to that name with a
                // backslash.
                SetFolderIcon(icoFileDest, _configurationManager.Configuration.DriveLetter + "\\" + managedShare.Fileshare.PublicName, 0);

                managedShare.TransmitCounter = 0;

                UpdateShareStatusList(managedShare, true);

                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Info, $"Mound Share. Tick at: {managedShare.LastApplyedJournalTick}");
            }
            catch (Exception)
            {
                // Any exception in the steps above is logged as an error under the alias and is
                // not rethrown. If the failure comes after Shares.Add, the share stays in Shares.
                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Error, $"Mound Failed: ");
            }
        }

        /// <summary>
        /// Acts only when the folder has no desktop.ini, so an existing folder customisation is
        /// left untouched. It passes the icon path and index to the Windows shell call
        /// SHGetSetFolderCustomSettings. Exceptions are caught and ignored, and callers get no
        /// result.
        /// </summary>
        public void SetFolderIcon(string icoFile, string FolderPath, int index)
        {
            try
            {
                var desktopIniFile = FolderPath + "\\" + "desktop.ini";

                if (File.Exists(desktopIniFile) == false)
                {
                    LPSHFOLDERCUSTOMSETTINGS set = new LPSHFOLDERCUSTOMSETTINGS();
                    {
                        set.dwMask = FILE_WRITE_EA;
                        set.pszIconFile = icoFile;
                        set.iIconIndex = index;
                    };

                    const uint FCS_READ = 0x00000001;
                    const uint FCS_FORCEWRITE = 0x00000002;
                    // Combines the two flags into 0x3, read plus force-write.
                    uint flags = FCS_READ | FCS_FORCEWRITE;
                    string folderpath = FolderPath;
                    uint hr = SHGetSetFolderCustomSettings(ref set, folderpath, flags);
                }

                return;
            }
            catch (Exception)
            {
            }

            return;
        }


        #endregion

        #region CHECK_DUPLICATES_BY_ALIAS
        /// <summary>
        /// An empty alias falls back to ShareName. If any share already in Shares has the same
        /// alias, the alias gets " - " plus DateTime.Now.ToFileTime() appended, and PublicName is
        /// updated to match. For example, "Docs" becomes "Docs - " followed by a large tick count.
        /// The new name is not checked again, and PublicName is only changed in the duplicate case.
        /// </summary>
        public void CheckShareDuplicates(ManagedShare managedShare)
        {
            if (string.IsNullOrEmpty(managedShare.AliasName))
            {
                managedShare.AliasName = managedShare.ShareName;
            }

            var result = Shares.FirstOrDefault(s => s.AliasName == managedShare.AliasName);

            if (result != null)
            {
                managedShare.AliasName = managedShare.AliasName + " - " + DateTime.Now.ToFileTime();
                managedShare.Fileshare.PublicName = managedShare.AliasName; 
            }
        }
        #endregion

        #region Save List Of Shares To File

        /// <summary>
        /// Saves under SaveShareListLock so concurrent callers cannot interleave writes, and only
        /// while Started is true. It writes a JSON array of every SharePath in Shares order, such
        /// as ["C:\\A","D:\\B"], over SharesList.db in UserConfigPath.
        /// </summary>
        public void SaveShareList()
        {
            lock (SaveShareListLock)
            {
                try
                {
                    if (Started)
                    {
                        var pathList = new List<string>();

                        foreach (ManagedShare managedShare in Shares)
                        {
                            pathList.Add(managedShare.SharePath);
                        }

                        var serializedList = JsonConvert.SerializeObject(pathList);

                        try
                        {
                            // DecryptFile is called on the target with 0 before the overwrite; if
                            // it throws, the exception is logged and the write still goes ahead.
                            DecryptFile((Path.Combine(_configurationManager.Configuration.UserConfigPath, "SharesList.db")), 0);
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Decryptconfig failed");
                        }

                        File.WriteAllText(Path.Combine(_configurationManager.Configuration.UserConfigPath, "SharesList.db"), serializedList);

                        Log.LogInfo("Saved sharelist");
                    }
                    else
                    {
                        Log.LogInfo("Drive not started");
                    }

                }
                catch (Exception ex)
                {
                    // Any other failure, including the write itself, is logged with the assembly
                    // version and swallowed.
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Save failed");
                }

            }
        }

      
        #endregion


        #region SubsharesMethods

        /// <summary>
        /// Returns the file with ParrentId set to the subshare's ShareId when its parent already
        /// names that subshare by ShareId or InternalName; otherwise the input is returned as is.
        /// </summary>
        private RfVirtualFile UpdateParentToSubshare(ManagedShare subshare, RfVirtualFile rfVirtualFile)
        {
            if (IsParentSubshare(subshare, rfVirtualFile))
            {
                return UpdateParent(subshare, rfVirtualFile);
            }

            return rfVirtualFile;
        }


        /// <summary>
        /// True when any share of type Subshare has this share as its ParentShareId; an exception
        /// is mapped to false.
        /// </summary>
        private bool IsSubshareInShare(ManagedShare managedShare)
        {
            try
            {
                var subshare =
                    Shares.Find(s => s.ParentShareId == managedShare.ShareId && s.ShareType == ShareType.Subshare);

                return subshare != null;
            }
            catch (Exception)
            {
                return false;
            }
        }


     
        /// <summary>
        /// A Share hands the event to every share whose ParentShareId is its own ShareId, whatever
        /// their type. A Subshare hands it to its siblings under the same parent, excluding itself.
        /// Any other ShareType leaves the list empty, so nothing is applied.
        /// </summary>
        private void CheckIsSubShareApplyJournal(ManagedShare managedShare, ClientJournalEvent clientJournalEvent)
        {
            try
            {
                var subshares = new List<ManagedShare>();
                RfVirtualFile rfFileFromEvent = clientJournalEvent.RfVirtualFile;


                if (managedShare.ShareType == ShareType.Share)
                {
                    subshares = Shares.FindAll(s => s.ParentShareId == managedShare.ShareId);
                }

                if (managedShare.ShareType == ShareType.Subshare)
                {
                    subshares = Shares.FindAll(s => s.ParentShareId == managedShare.ParentShareId && s.ShareId != managedShare.ShareId);

                    AppendSubShareLog(2, managedShare, clientJournalEvent);
                }


                foreach (var subshare in subshares)
                {
                    // The file counts as present when a value in the subshare's index has the
                    // event file's InternalName. Its parent counts as present when it is in that
                    // index or is the subshare's own root InternalName.
                    bool isFileInSubshare =
                        subshare.VFileIdIndex.Values.ToList().Find(f => f.InternalName == rfFileFromEvent.InternalName) != null
                        ;

                    bool isParentSubshare = subshare.VFileIdIndex.Values.ToList().Find(p => p.InternalName == rfFileFromEvent.ParrentId) != null || subshare.InternalName == rfFileFromEvent.ParrentId; 

                    if (!isParentSubshare)
                    {
                        // A parent given as the source share's ShareId is rewritten to that
                        // share's InternalName and counted as a parent match.
                        if (rfFileFromEvent.ParrentId == managedShare.ShareId)
                        {
                            rfFileFromEvent.ParrentId = managedShare.InternalName; 
                            isParentSubshare = true;
                        }
                    }

                    // A sibling that touches neither the file nor its parent is skipped, and later
                    // siblings are still checked.
                    if (!isFileInSubshare && !isParentSubshare)
                    {
                        continue;
                    }

                    // Ticks only move forward: an event at or below the sibling's last applied
                    // tick is treated as already applied, and only this sibling is skipped.
                    if (subshare.LastApplyedJournalTick >= clientJournalEvent.ShareTick)
                    {
                        AppendSubShareLog(6, subshare, clientJournalEvent);
                        continue;
                    }

                    // When both the file and its parent are known, the event is applied directly.
                    if (isFileInSubshare && isParentSubshare)
                    {
                        ApllyJournalToSubshare(subshare, clientJournalEvent, SubApllyJournalType.BothMatches);
                    }
                    else
                    {
                        if (isParentSubshare)
                        {
                            // When only the parent is known, a directory rename triggers a full
                            // CatchUp of the subshare instead of a single apply; a file rename or
                            // any other event is applied directly.
                            if (clientJournalEvent.ClientJournalEventType == ClientJournalEventType.RenameVirtualFileEvent)
                            {
                                if ((rfFileFromEvent.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                                {
                                    AppendSubShareLog(4, subshare, clientJournalEvent, SubApllyJournalType.RenameDirectoryEvent);

                                    if (!CatchUp(subshare))
                                    {
                                        AppendSubShareLog(5, subshare, clientJournalEvent, SubApllyJournalType.RenameDirectoryEvent);
                                    }
                                }
                                else
                                {
                                    ApllyJournalToSubshare(subshare, clientJournalEvent, SubApllyJournalType.BothMatches);
                                }

                            }
                            else
                            {
                                ApllyJournalToSubshare(subshare, clientJournalEvent, SubApllyJournalType.BothMatches);
                            }
                        }
                        else
                        {
                            // The file is indexed in the subshare but its parent is not, so the
                            // subshare is resynchronised with CatchUp. Codes 4 and 5 log the start
                            // of CatchUp and a false result.
                            AppendSubShareLog(4, subshare, clientJournalEvent, SubApllyJournalType.OnlyInternalNameId);

                            if (!CatchUp(subshare))
                            {
                                AppendSubShareLog(5, subshare, clientJournalEvent, SubApllyJournalType.OnlyInternalNameId);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Logged under SSB100 and rethrown, so the caller sees that the event was not
                // fully handed on.
                string message = "Subshare ApplyJournal failed " + ex.Message;
                LogSpaceManagerDebug("SSB100", message);

                throw;
            }
        }


        /// <summary>
        /// Calls ApplyJournal2 with the flag values false, false, true. Only on success does it
        /// advance the subshare's tick and log code 1. On failure it logs code 2 and the tick stays
        /// put, so the event is not counted as applied.
        /// </summary>
        private void ApllyJournalToSubshare(ManagedShare subshare, ClientJournalEvent clientJournalEvent, SubApllyJournalType applyType)
        {
            if (ApplyJournal2(subshare, clientJournalEvent, false, false, true))
            {
                UpdateLastApplyedTick(subshare, clientJournalEvent, applyType);

                AppendSubShareLog(1, subshare, clientJournalEvent, applyType);
            }
            else
            {
                AppendSubShareLog(2, subshare, clientJournalEvent, applyType);
            }
        }
        /// <summary>
        /// Plain assignment, not a maximum. The caller has already skipped events at or below the
        /// stored tick, so the tick can only grow here.
        /// </summary>
        private void UpdateLastApplyedTick(ManagedShare subshare, ClientJournalEvent clientJournalEvent, SubApllyJournalType applyType)
        {
            subshare.LastApplyedJournalTick = clientJournalEvent.ShareTick;
        }


        /// <summary>
        /// Builds a message from codes 1 to 7; any other code leaves the message empty and it is
        /// still logged. "is Directory" appears only when Attributes equals Directory exactly, so
        /// Directory|Hidden prints nothing.
        /// </summary>
        public void AppendSubShareLog(int messageType, ManagedShare subshare, ClientJournalEvent clientJournalEvent, SubApllyJournalType applyType = SubApllyJournalType.DoNothing)
        {
            try
            {
                string message = "";

                string messageBody = $"file: '{clientJournalEvent?.RfVirtualFile.PublicName}' " + (clientJournalEvent?.RfVirtualFile.Attributes == FileAttributes.Directory ? "is Directory " : "");

                string applyTypeString = $"apply type: {applyType} ,";
                string subshareLastTick = $"subshare LastTick: {subshare?.LastApplyedJournalTick} ,";
                string journalTick = $"journal Tick: {clientJournalEvent?.ShareTick} ";

                switch (messageType)
                {
                    case 1:
                        message = "SSB001 Subshare ApllyJournal be updated, " + messageBody + applyTypeString+ subshareLastTick + journalTick;
                        break;
                    case 2:
                        message = "SSE002 Subshare ApllyJournal not be updated, " + messageBody + applyTypeString + subshareLastTick + journalTick;
                        break;
                    case 3:
                        message = "SSB003 Subshare missing journals (more than one), start catchup, " + messageBody + applyTypeString + subshareLastTick + journalTick;
                        break;
                    case 4:
                        message = "SSB004 Subshare applyJournal, rename directory, start catchup, " + messageBody + applyTypeString + subshareLastTick + journalTick;
                        break;
                    case 5:
                        message = "SSB005 Subshare applyJournal, catchup return false, " + messageBody + applyTypeString + subshareLastTick + journalTick;
                        break;
                    case 6:
                        // Shows ">" when the subshare's tick is higher and "=" otherwise. Example:
                        // tick 12 against event 10 gives ">", and 10 against 10 gives "=".
                        message = $"SSB006 Subshare applyJournal, subshare tick {(subshare?.LastApplyedJournalTick > clientJournalEvent?.ShareTick ? ">" : "=")} journalTick " + messageBody + subshareLastTick + journalTick;
                        break;
                    case 7:
                        message = "SSB002 Subshare applyJournal, signalR from subshare " + messageBody;
                        break;
                }


                // Every code is logged at Info under the subshare's alias. Failures here are
                // logged as SSB101 and not rethrown, so logging never breaks journal handling.
                ShareLog.AddMessage(subshare.AliasName, LogSeverity.Info, message);
            }
            catch (Exception ex)
            {
                string message = "Subshare AppendSubShareLog failed " + ex.Message;
                LogSpaceManagerDebug("SSB101", message);
            }
        }


        /// <summary>
        /// The result depends only on managedShare: the first Subshare in Shares order whose parent
        /// is this share, or null if there is none or an exception occurs.
        /// </summary>
        private ManagedShare GetNextSubshareToFile(ManagedShare managedShare, VirtualFile virtualFile)
        {
            try
            {
                var subshare =
                    Shares.Find(s => s.ParentShareId == managedShare.ShareId && s.ShareType == ShareType.Subshare);

                if (subshare != null) return subshare;
            }
            catch (Exception)
            {

                return null;
            }

            return null;
        }


        /// <summary>
        /// Same lookup and null behaviour as GetNextSubshareToFile, without the extra parameter.
        /// </summary>
        private ManagedShare GetSubshareFromShare(ManagedShare managedShare)
        {
            try
            {
                var subshare =
                     Shares.Find(s => s.ParentShareId == managedShare.ShareId && s.ShareType == ShareType.Subshare);

                return subshare;
            }
            catch (Exception)
            {

                return null;
            }
        }



        /// <summary>
        /// Sets the file's ParrentId to the subshare's ShareId and returns the file.
        /// </summary>
        private RfVirtualFile UpdateParent(ManagedShare subshare, RfVirtualFile rfVirtualFile)
        {
            RfVirtualFile updatedrfVirtualFile = rfVirtualFile;
            updatedrfVirtualFile.ParrentId = subshare.ShareId;

            return updatedrfVirtualFile;
        }

        /// <summary>
        /// Accepts either form of id because parent ids can hold a ShareId or an InternalName.
        /// MountShare sets the root's InternalName to ShareId, and the journal path rewrites
        /// ShareId to InternalName.
        /// </summary>
        private bool IsParentSubshare(ManagedShare subshare, RfVirtualFile rfVirtualFile)
        {
            if (rfVirtualFile.ParrentId == subshare.ShareId || rfVirtualFile.ParrentId == subshare.InternalName)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Finds the parent share, then finds subShare's root folder in that share's index by
        /// InternalName. It then walks upward, first through Parent and after that by ParrentId
        /// lookups, and returns the first share whose InternalName matches a folder on the way. The
        /// walk ends with null at the top, and a missing share or folder also gives null through
        /// the catch.
        /// </summary>
        private ManagedShare GeNextSubshareFromShare(ManagedShare subShare, RfVirtualFile rfVirtualFile)
        {
            try
            {
                var rfVirtualFileId = rfVirtualFile.ParrentId;
                var share =
                     Shares.Find(s => s.ShareId == subShare.ParentShareId);

                var virtualFile = share.VFileIdIndex.Values.ToList().Find(f => f.InternalName == subShare.InternalName);
                var parent = virtualFile.Parent;

                while (parent != null)
                {
                    var subshare =
                         Shares.Find(s => s.InternalName == parent.InternalName);

                    if (subshare != null) 
                    {
                        return subshare;
                    }

                    parent = share.VFileIdIndex.Values.ToList().Find(f => f.InternalName == parent.ParrentId);
                }

                return null;
            }
            catch (Exception)
            {

                return null;
            }
        }

        /// <summary>
        /// Returns the share whose InternalName equals the file's parent id when there is one.
        /// Otherwise it starts at that parent folder in managedShare's index and walks upward by
        /// ParrentId until a folder is some share's InternalName. It returns null when the chain
        /// runs out or a lookup throws.
        /// </summary>
        private ManagedShare GetFirstSubshareFromShare(ManagedShare managedShare, RfVirtualFile rfVirtualFile)
        {
            try
            {
                var rfVirtualFileId = rfVirtualFile.ParrentId;
                var subshare =
                     Shares.Find(s => s.InternalName == rfVirtualFileId);

                if (subshare != null) return subshare;

                var virtualFile = managedShare.VFileIdIndex.Values.ToList().Find(f => f.InternalName == rfVirtualFileId);

                var parent = virtualFile;

                while (parent != null)
                {
                    var subs =
                         Shares.Find(s => s.InternalName == parent.InternalName);

                    if (subs != null) return subs;

                    parent = Shares.Find(s => s.ShareId == managedShare.ShareId).VFileIdIndex.Values.ToList().Find(f => f.InternalName == parent.ParrentId);
                }

                return subshare;
            }
            catch (Exception)
            {

                return null;
            }
        }

        /// <summary>
        /// Removes any entry with the same ShareId before adding, so the list keeps at most one
        /// entry per id and the newest is last.
        /// </summary>
        private void AddToSubshareList(ManagedShare managedShare)
        {
            var share = sharesWithSubshares.Find(s => s.ShareId == managedShare.ShareId);
            if (share != null)
            {
                sharesWithSubshares.Remove(share);
            }
            sharesWithSubshares.Add(managedShare);
        }

        /// <summary>
        /// True only for a Subshare whose parent share is also in the given list.
        /// </summary>
        private bool ShouldBeSubshareRemoved(ManagedShare managedShare, List<ManagedShare> managedSharesList)
        {
            if (managedShare.ShareType == ShareType.Subshare && managedSharesList.Any(s => s.ShareId == managedShare.ParentShareId))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the file's InternalName against Subshare entries in sharesWithSubshares only,
        /// not against Shares.
        /// </summary>
        private bool IsSubshare(VirtualFile viritualFile)
        {
            var share = sharesWithSubshares.Find(s => s.InternalName == viritualFile.InternalName && s.ShareType == ShareType.Subshare);
            if (share != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the parent folder by InternalName in managedShare's index and returns the id
        /// chosen by FindShareWithRequestedRights. An unknown parent reaches that method as null
        /// and throws ArgumentNullException.
        /// </summary>
        private string SubShareWithRequestedRights(string virtualParentID, ManagedShare managedShare, ACLType type)
        {
            if (virtualParentID is null) throw new ArgumentNullException(nameof(virtualParentID));

            var vParent = Shares?
                                .Find(s => s.ShareId == managedShare.ShareId)
                                .VFileIdIndex.Values
                                .ToList().Find(f => f.InternalName == virtualParentID);

            return FindShareWithRequestedRights(vParent, type);
        }


        /// <summary>
        /// A share further up the chain with enough rights allows the operation outright. If the
        /// walk only falls back to the folder's own share, its own AclType decides. Example: no
        /// ancestor has AclType &gt;= type, so the fallback id equals ManagedShare.ShareId and the
        /// result is that share's AclType &gt;= type.
        /// </summary>
        private bool CheckIsOperationAllowedInShareSubshare(VirtualFile viritualParent, ACLType type)
        {
            if (viritualParent is null) throw new ArgumentNullException(nameof(viritualParent));

            if (FindShareWithRequestedRights(viritualParent, type) == viritualParent.ManagedShare.ShareId)
            {
                return viritualParent.ManagedShare.ShareAcl.AclType >= type;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Walks from the folder to the top. At each folder, an entry in sharesWithSubshares with
        /// the same InternalName wins if its AclType is at least the requested one. Entries with
        /// lower rights do not stop the walk. The comparison relies on the numeric order of
        /// ACLType.
        /// </summary>
        private string FindShareWithRequestedRights(VirtualFile virtualParent, ACLType type)
        {

            if(virtualParent is null) throw new ArgumentNullException(nameof(virtualParent));

            VirtualFile current = virtualParent;

            while (current != null)
            {
                var currentShareWithACL = sharesWithSubshares.Find(s => s.InternalName == current.InternalName);

                if(currentShareWithACL != null)
                {
                    if (currentShareWithACL.ShareAcl.AclType >= type)
                    {
                        return currentShareWithACL.ShareId;
                    }
                }

                // The next folder is looked up by ParrentId in the index of the share named by the
                // current folder's ShareId. The walk ends when no folder is found.
                current = Shares?
                            .Find(s => s.ShareId == current.ShareId)
                            .VFileIdIndex.Values
                            .ToList().Find(f => f.InternalName == current.ParrentId);
            }

            // With no entry granting the rights, the folder's own ShareId is returned.
            return virtualParent.ShareId;
        }

        /// <summary>
        /// Tests the index keys directly, a dictionary lookup, instead of scanning Values as the
        /// other helpers do. An unknown share or a null index gives false, and exceptions are
        /// logged as CGS201 and also give false.
        /// </summary>
        private bool FindFileByInternalNameOnShare(string internalName, string subshareShareId)
        {
            try
            {
                var share = Shares.FirstOrDefault(s => s.ShareId == subshareShareId);
                var result = share?.VFileIdIndex?.ContainsKey(internalName) ?? false;

                return result;
            }
            catch (Exception ex)
            {
                LogSpaceManagerDebug("CGS201", ex.Message);
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Null and directories are never treated as hidden, even when the Hidden bit is set. A
        /// file counts as hidden when its Hidden bit is set, so Hidden|ReadOnly gives true.
        /// </summary>
        private static bool IsHiddenItem(VirtualFile item)
        {
            if (item is null) return false;

            if ((item.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                return false;
            }

            return (item.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
        }

    }
}
