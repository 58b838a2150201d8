/*
 * Serves a virtual drive's rename/move, read and write callbacks against an in-memory tree of
 * VirtualFile nodes rooted at g_DiskContext, with file content kept in a local cache folder. Each
 * callback resolves the path to a VirtualFile (FindVirtualFile, FindVirtualDirectory or a file
 * context), updates its cache state, and reports the outcome through e.ResultCode, mapping
 * CBFSConnectCustomException to its own code and other failures to 59. Renames move nodes between
 * parent contexts, carry locks across temporary-file saves and add journal events. Reads come from
 * the cache file when it covers the requested range, otherwise they wait on the download queue and
 * then download directly. Writes are serialised by fileWriteLock and journal an update once the
 * final batch lands.
 */
namespace OblaRo
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Threading;

    using callback.CBFSConnect;

    using Common;
    using Common.Events;
    using Common.Events.Messages;
    using Common.Skinning;


    using Foundation.Logging;

    using OblaRo.VirtualDriveManagement;

    using File = System.IO.File;

    /// <summary>
    /// The rf space management.
    /// </summary>
    public partial class GarleVo : IGarleVoEx, IGarleVo
    {
        #region CbFsRenameOrMoveFile

        /// <summary>
        /// Moves or renames one node: it resolves the source and the destination parent, refuses
        /// moves the destination disallows or that cross shares, deletes any same-named entry at
        /// the target, applies the temporary-file save handling, then relinks the node under the
        /// new parent and adds one journal event. Failures never escape; they become e.ResultCode,
        /// with custom exceptions keeping their code.
        /// </summary>
        private void CbFsRenameOrMoveFile(object sender, CbfsRenameOrMoveFileEventArgs e)
        {
            // The snapshot taken before any change and the per-call gid let every DebugLogEvent
            // line of this call be correlated and compared with the final state.
            var eventArgsBeforeChange = e.Logify();
            var eventArgsAfterChange = string.Empty;
            var gid = Guid.NewGuid().ToString();
            var shortFileName = System.IO.Path.GetFileName(e.FileName);

            DebugLogEvent("RenameOrMoveFile", shortFileName, eventArgsBeforeChange, "-", "Start", gid);
            string pubName;
            VirtualFile vFile = null;
            VirtualFile destinationDir = null;
            try
            {
                // An unknown source path reports 2 and logs the exit before anything has been
                // touched.
                if (!FindVirtualFile(e.FileName, ref vFile))
                {
                    e.ResultCode = 2;
                    eventArgsAfterChange = e.Logify();
                    DebugLogEvent("RenameOrMoveFile", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Exiting because not found", gid);
                    return;
                }

                // The old public name is kept because PublicName is overwritten below and
                // RenameMetaData still needs the previous name to find the existing metadata.
                pubName = vFile.PublicName;

                // Checked on the old name: a source name with '~' (for example "~WRL0001.tmp"
                // renamed to "report.docx") is journaled as a Create further down instead of a
                // Rename.
                bool hasTildeExtension = pubName.Contains('~');

                // Runs before the permission and share checks, so lock state moves between the old
                // and new names even when the rename is then refused.
                PreserveLockInCaseOfRename(e.FileName, e.NewFileName, vFile);

                SetParentFolderPath(vFile);

                // Resolves the parent of the target path, so "\\Share\\Docs\\a.txt" yields the
                // Docs node; the last segment is taken separately by GetFileName.
                FindVirtualDirectory(e.NewFileName, ref destinationDir);
                
                Log.LogInfo("ELDOS106: CbFsRenameOrMoveFile NewFileName: {0}", e.NewFileName);

                // if the file exists, remove it.
                var newfileNameOnly = GetFileName(e.NewFileName);

                // This runs before the duplicate at the target name is deleted, so a
                // refused move keeps that file.
                if (!AreOperationsAllowed(destinationDir, vFile.PublicName, vFile)) //this is to check for drop equipped scenarios.
                {
                    DebugLogEvent("RenameOrMoveFile", shortFileName, eventArgsBeforeChange, "-", "Throwing access denied custom CBFS exception because operations not allowed", gid);
                    throw new CBFSConnectCustomException(5);
                }
                // Moves between different managed shares are refused with 5 after a toast is
                // raised for the file; only renames and moves inside one share continue.
                if (vFile.ManagedShare.ShareId != destinationDir.ManagedShare.ShareId)
                {
                    AddToastEventUi(new ToastEvent
                    {
                        ToastEventType = ToastEventType.ErrorNotification,
                        MessageId = "FILEERROR400",
                        Timer = 20,
                    }, vFile);
                    DebugLogEvent("RenameOrMoveFile", shortFileName, eventArgsBeforeChange, "-", "Throwing access denied custom CBFS exception because file was moved to another share", gid);
                    throw new CBFSConnectCustomException(5);
                }

                // An existing entry with the target name is deleted before the node is added, so
                // the destination never holds two entries with one public name.
                var duplicateFileNameFound = destinationDir.Context.mFileList.FirstOrDefault(f => f.PublicName == newfileNameOnly);
                if (duplicateFileNameFound != null)
                    if (duplicateFileNameFound.PublicName == newfileNameOnly)
                        DeleteFile(duplicateFileNameFound);

                // The temporary-file handling below applies only to files; directories go straight
                // to relinking.
                if (!vFile.Attributes.HasFlag(FileAttributes.Directory))
                {
                    var ext = Path.GetExtension(e.NewFileName).ToLower();

                    // Renaming to ".tmp" marks the file by storing its current public name in
                    // OfficeFix, so a later rename of another file to that name can be matched to
                    // it.
                    if (ext == ".tmp")
                    {
                        //The files goes out of scope and when uploaded we check if a file matching its UploadName exists.
                        //If it does, we check whether the file is fixed now and show a conflict event.
                        vFile.OfficeFix = vFile.PublicName;
                        // Deletes the cached content under the upload name and its metadata file,
                        // which is named cache path + "-" + public name + ".RFMETA"; for
                        // UploadName "abc" and PublicName "report.docx" that is
                        // "abc-report.docx.RFMETA" in the cache folder.
                        if (!string.IsNullOrEmpty(vFile.UploadName))
                        {
                            var localSourceFile = Path.Combine(_configurationManager.Configuration.FilePath, vFile.UploadName);
                            if (File.Exists(localSourceFile))
                                File.Delete(localSourceFile);

                            // This is required to remove the meta data when the display file is not final
                            string localMetaFile = localSourceFile + "-" + vFile.PublicName + ".RFMETA";
                            if (File.Exists(localMetaFile))
                                File.Delete(localMetaFile);
                        }
                    }
                    else
                    {
                        //Test if the destination directory already contains a file
                        //with the expected "real" name because it was previously flagged as
                        //Keep and Share The Original.
                        //But first do a check that that file was coming from this client...
                        var filename = GetFileName(e.NewFileName);
                        // Looks for a node whose OfficeFix equals the new name, i.e. one that was
                        // renamed to .tmp from this name earlier. Example: "report.docx" (A)
                        // became "x.tmp" with OfficeFix "report.docx"; now "y.tmp" (B) is renamed
                        // to "report.docx" and A matches.
                        var officeMatchingFile = destinationDir.Context.mFileList.FirstOrDefault(o => o.OfficeFix == filename);

                        if (officeMatchingFile != null)
                        {
                            // Making sure the file has been provided by the same client (parent)
                            if (officeMatchingFile.ParrentId == vFile.ParrentId)
                            {
                                // The internal names are swapped so the renamed node takes over
                                // the original file's identity and cache entry, and both index
                                // entries are rewritten so VFileIdIndex points at the node now
                                // owning each name.
                                var temp = vFile.InternalName;
                                vFile.InternalName = officeMatchingFile.InternalName;
                                officeMatchingFile.InternalName = temp;

                                // File with the same local cache file get double codes. The VFileIdIndex needs to be updates as well
                                vFile.ManagedShare.VFileIdIndex[vFile.InternalName] = vFile;
                                officeMatchingFile.ManagedShare.VFileIdIndex[officeMatchingFile.InternalName] = officeMatchingFile;

                                //Also set the tick so that the file will overwrite the file with the same name
                                vFile.Tick = officeMatchingFile.Tick;

                                //Set the flag so that the update will be sent, the temp file will be removed
                                //and the binary content will be copied to the share when the share is
                                //refreshed.
                                vFile.OfficeFix = "UPDATE";

                                //Removing the placeholder file from the disk is not required. The file is read-only to users
                                //and since the file is going to be NOT restored on the local cache after the copy of the
                                //binary content of the temp file to the original file, it will be not saved on the disc since the context will not be restored.
                                officeMatchingFile.OfficeFix = "";
                            }
                        }
                        else
                        {
                            // No earlier .tmp rename matches this name, so a leftover OfficeFix
                            // from an unfinished save sequence is dropped.
                            if (!string.IsNullOrEmpty(vFile.OfficeFix))
                                //the last rename operation has poblems... forget about it and do nothing!
                                vFile.OfficeFix = "";
                        }
                    }
                }

                // Unlinking happens before PublicName changes and before AddFile, so the node is
                // removed from its old parent's context and then attached once to the destination.
                BreakParentLink(vFile); //IT GETS BACK IN AddFile()
                vFile.PublicName = GetFileName(e.NewFileName);
                vFile.Mime = GetMime(vFile.PublicName);

                // ShareId and ManagedShare are set after AddFile so the node carries the
                // destination's share; since cross-share moves were refused earlier, this is the
                // same share the node came from.
                destinationDir.AddFile(vFile);
                vFile.ShareId = destinationDir.ShareId;
                vFile.ManagedShare = destinationDir.ManagedShare;

                // The destination's sync mode is pushed onto the node and, recursively, onto
                // everything beneath it.
                SetSyncType(vFile, destinationDir.Sync);

                // "UPDATE" is set only by the match above; the swapped node is journaled as an
                // update of the old path and the marker is cleared so the next rename starts
                // fresh.
                if (vFile.OfficeFix == "UPDATE")
                {
                    AddLocalJournalEvent(vFile, ClientJournalEventType.Update, e.FileName);
                    vFile.OfficeFix = "";
                }
                else
                {
                    if (hasTildeExtension)
                        AddLocalJournalEvent(vFile, ClientJournalEventType.Create, string.Empty);
                    else
                        AddLocalJournalEvent(vFile, ClientJournalEventType.Rename, e.FileName);
                }
                // Rename also the meta data.
                RenameMetaData(pubName, vFile);

                Log.LogInfo("ELDOS105: fileName: Renamed or moved {0}", e.FileName);

                eventArgsAfterChange = e.Logify();
                DebugLogEvent("RenameOrMoveFile", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Success", gid);
            }
            catch (CBFSConnectCustomException ccfex)
            {
                // Custom exceptions set their own ResultCode. Any other exception sets the
                // handler-failed code and is logged.
                e.ResultCode = ccfex.ErrorCode;
                eventArgsAfterChange = e.Logify();
                DebugLogEvent("RenameOrMoveFile", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, $"Failed cbfs custom: {ccfex.Message}", gid);
            }
            catch (Exception ex)
            {
                // Any exception that is not a custom one reports 59 and is logged with the
                // assembly version; partial changes made before the failure are not undone here.
                e.ResultCode = 59; //HandlerFailed
                eventArgsAfterChange = e.Logify();
                DebugLogEvent("RenameOrMoveFile", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, $"Failed: {ex.Message}", gid);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "ELDOS105:CbFsRenameOrMoveFile failed.");
            }
        }

        /// <summary>
        /// Carries a file lock across the save sequence that goes through a .tmp name. A locked
        /// file renamed to .tmp stores its lock in _fileLockStore under the old name; a later
        /// rename to a name that has a stored entry applies that lock to the renamed node and
        /// removes the entry. Example: locked "report.docx" becomes "x.tmp" and its lock is stored
        /// under "report.docx"; then "y.tmp" becomes "report.docx" and y gets the lock.
        /// </summary>
        private void PreserveLockInCaseOfRename(string fileInfoToBeRenamed, string newFileName, VirtualFile foundVirtualFile)
        {
            if (string.IsNullOrEmpty(newFileName))
                return;

            // An unlocked file renamed to .tmp falls to the else branch and only looks up an entry
            // under its .tmp name.
            if (foundVirtualFile.FileLock != null && Path.GetExtension(newFileName).ToLower() == ".tmp") // Move the lock to the .tmp.
            {
                var newFileLockStoreItem = new FileLockStoreItem(fileInfoToBeRenamed, foundVirtualFile.FileLock, foundVirtualFile.LockFile);
                _fileLockStore.Add(newFileLockStoreItem);
            }
            else // copy the .tmp lock into the renamed file.
            {
                // No entry for the new name means there is nothing to restore, so the node keeps
                // its current lock fields.
                var itemToBeRenamed = _fileLockStore.FindByFileName(newFileName);
                
                if (itemToBeRenamed == null)
                    return;

                foundVirtualFile.FileLock = itemToBeRenamed.FileLock;
                
                if (itemToBeRenamed.LockFile != null)
                {
                    foundVirtualFile.LockFile = itemToBeRenamed.LockFile;
                    // When a lock file came with the entry its lock state is used; otherwise the
                    // state comes from the transferred FileLock.
                    foundVirtualFile.IsFileLocked = itemToBeRenamed.LockFile.FileLock.IsLocked;
                }
                else
                {
                    foundVirtualFile.IsFileLocked = foundVirtualFile.FileLock.IsLocked;
                }

                // The entry is removed once applied, so each stored lock is restored to at most
                // one rename.
                _fileLockStore.Remove(itemToBeRenamed);
            }
        }

        #region ChangeSyncOptions

        /// <summary>
        /// Sets the active syncronization mode for the virtual file's share.
        /// </summary>
        /// <param name="vfile">Virtual File which triggers the synctype change.</param>
        ///<param name="syncType">Sync Type</param>
        private void SetSyncType(VirtualFile vfile, SyncType syncType)
        {
            // Sets the mode and calls AutoDownload with false on every node of the subtree,
            // recursing depth-first through Context.mFileList.
            vfile.Sync = syncType;
            AutoDownload(vfile, false);

            // for each child
            foreach (VirtualFile vFileChild in vfile.Context.mFileList)
            {
                SetSyncType(vFileChild, syncType);
            }
        }
        #endregion

        #region BreakParentLink

        /// <summary>
        /// Breaks links between parent collection and child node
        /// </summary>
        /// <param name="virtualFile">Virtual File.</param>
        public void BreakParentLink(VirtualFile virtualFile)
        {
            // remove moved VirtualFile from old context and old parent
            try
            {
                // remove from source parent.
                virtualFile.Parent?.Context.Remove(virtualFile);
                // Parent is cleared even when there was none, so a node leaving this method is
                // always detached until AddFile links it again.
                virtualFile.Parent = null;
                NotifyDriveFile(virtualFile, 2);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the caller continues and re-adds the node to the
                // destination regardless.
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, $"Could not break parent link for {virtualFile.PublicName}");
            }
        }

        #endregion

        #endregion

        #region CbFsReadFile2

        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        private void CbFsReadFile2(object sender, CbfsReadFileEventArgs e)
        {
            // Fills e.Buffer with up to BytesToRead bytes at e.Position. Content comes from the
            // cache file when LocalPos covers the range; otherwise the file is queued for
            // download, the cache is polled for up to 10 seconds, and then the range is fetched
            // directly. Generated desktop.ini content is served from memory.
            string eventArgsBeforeChange = e.Logify();
            var eventArgsAfterChange = string.Empty;
            var gid = Guid.NewGuid().ToString();
            var shortFileName = System.IO.Path.GetFileName(e.FileName);
            DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, "-", "Start", gid);
            // During shutdown the call returns before the try block, so ResultCode is left as it
            // is and the finally block does not run.
            if (this.Stop)
                return; // Services shuts down driver either due to an update or because the app was shut down

            // Every read counts as drive activity for the virtual drive manager's timeout.
            _virtualDriveManager.ResetDriveTimeout();

            VirtualFile vFile = null;
            // The staging buffer is sized to the request; every path copies from it into the
            // unmanaged e.Buffer with Marshal.Copy.
            var readBuf = new byte[e.BytesToRead];
            try
            {
                e.BytesRead = 0;
                // A zero context means no context has been assigned yet, so one is created;
                // otherwise the given context is checked against the path. Both calls also resolve
                // vFile.
                if (e.FileContext.Equals(System.IntPtr.Zero))
                {
                    e.FileContext = GetNewFileContext(e.FileName, ref vFile, gid);
                    DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, "-", $"Set new file context because the one from cbfs args was 0 ({e.FileContext})", gid);
                }
                else
                {
                    e.FileContext = GetCorrectFileContext(e.FileContext, e.FileName, ref vFile, gid);
                    DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, "-", $"Set correct file context just in case ({e.FileContext})", gid);
                }

                // Unresolved files and Thumbs.db are both reported as not found (2).
                if (vFile == null || vFile.PublicName.EndsWith("Thumbs.db"))
                {
                    e.BytesRead = 0;
                    e.ResultCode = 2;
                    eventArgsAfterChange = e.Logify();
                    DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Exiting because not found", gid);
                    return;
                }

                // Deny copy black, explorer tries to copy the desktop ini files, 
                // do not return desktopOnly for desktop.ini, check full name.
                if (_skinningLabels.DenyCopy)
                {
                    // With DenyCopy on, any read whose originating process name contains
                    // "explorer.exe" is refused with 5, except desktop.ini files, so the shell can
                    // still apply folder customisation.
                    var cbfs = (Cbfs)sender;
                    var originatingApp = cbfs.GetOriginatorProcessName();
                    if (originatingApp.Contains("explorer.exe") && !vFile.PublicName.Contains("desktop.ini"))
                    {
                        e.ResultCode = 5;
                        eventArgsAfterChange = e.Logify();
                        DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Exiting because \"drive locked\"", gid);
                        return;
                    }
                }
                // A download cancelled less than 2 seconds ago makes reads report not found, so
                // the read does not immediately start a new download.
                if (vFile.CancelDownloadTime > DateTime.Now.AddSeconds(-2))
                {
                    e.ResultCode = 2;
                    eventArgsAfterChange = e.Logify();
                    DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Exiting because download was cancelled", gid);
                    return;
                }

                // The cache file name falls back to UploadName, then InternalName; the write
                // callback applies the same rule so both address the same cache file.
                if (string.IsNullOrEmpty(vFile.DiskName))
                {
                    if (string.IsNullOrEmpty(vFile.UploadName))
                        vFile.DiskName = vFile.InternalName;
                    else
                        vFile.DiskName = vFile.UploadName;
                }

                var filePath = FilePathD(vFile);

                // LocalPos is refreshed from the cache file: a missing or empty file means nothing
                // is cached (0), otherwise its length, e.g. 10000 bytes cached gives LocalPos
                // 10000.
                if (!File.Exists(filePath))
                {
                    vFile.Local = false;
                    vFile.LocalPos = 0;
                    if (vFile.PublicName == "desktop.ini")
                    {
                        // A desktop.ini missing from the cache is reported as not found, except
                        // under an attached debugger, where it falls through to the checks below.
                        if (!Debugger.IsAttached)
                        {
                            e.ResultCode = 2;
                            eventArgsAfterChange = e.Logify();
                            DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Exiting because did not find desktop ini in cache", gid);
                            return;
                        }
                    }
                }
                else
                {
                    vFile.LastAccessTime = DateTime.Now;
                    var info = new FileInfo(filePath);
                    if (info.Length > 0)
                    {
                        vFile.LocalPos = info.Length;
                    }
                    else
                    {
                        vFile.LocalPos = 0;
                        vFile.Local = false;
                    }
                }

                // A node flagged as local, and any desktop.ini, is treated as fully cached up to
                // EndOfFile.
                if (vFile.Local || vFile.PublicName == "desktop.ini")
                {
                    vFile.LocalPos = vFile.EndOfFile;
                    vFile.Local = true;
                }

                //Let's do this only in the shares "root" directory.
                if (vFile.DiskName == "@desktop.ini")
                {
                    // In the share's root folder the generated desktop.ini depends on the sync
                    // mode; in subfolders desktopOn is always used.
                    if (vFile.ParrentId == vFile.ShareId)
                    {
                        if (vFile.Sync == SyncType.SyncLocal)
                        {
                            // CopyTo needs readBuf to be at least as long as the in-memory
                            // content; a smaller request throws and ends in the general catch with
                            // 59.
                            desktopOn.CopyTo(readBuf, 0);
                            e.BytesRead = desktopOn.Length;
                            System.Runtime.InteropServices.Marshal.Copy(readBuf, 0, e.Buffer, (int)e.BytesRead);
                            eventArgsAfterChange = e.Logify();
                            DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, $"Exiting because desktop ini (on) was provided", gid);
                            return;
                        }
                        else
                        {
                            desktopShare.CopyTo(readBuf, 0);
                            e.BytesRead = desktopShare.Length;
                            System.Runtime.InteropServices.Marshal.Copy(readBuf, 0, e.Buffer, (int)e.BytesRead);
                            eventArgsAfterChange = e.Logify();
                            DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, $"Exiting because desktop ini (share) was provided", gid);
                            return;
                        }
                    }
                    else
                    {
                        desktopOn.CopyTo(readBuf, 0);
                        e.BytesRead = desktopOn.Length;
                        System.Runtime.InteropServices.Marshal.Copy(readBuf, 0, e.Buffer, (int)e.BytesRead);
                        eventArgsAfterChange = e.Logify();
                        DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, $"Exiting because desktop ini (on) was provided in case of non-root file", gid);
                        return;
                    }
                }

                // A cache at least as long as the file is clamped to EndOfFile and the node is
                // marked local.
                if (vFile.LocalPos >= vFile.EndOfFile)
                {
                    vFile.LocalPos = vFile.EndOfFile;
                    vFile.Local = true;
                }

                // Zero-length files succeed with no bytes and are never downloaded; they are also
                // marked not local.
                if (vFile.EndOfFile == 0)
                {
                    e.BytesRead = 0;
                    e.ResultCode = 0;
                    vFile.LocalPos = 0;
                    vFile.Local = false;
                    eventArgsAfterChange = e.Logify();
                    DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "File size was 0. Returning", gid);
                    return;
                }

                // Cache hit when the cached length covers the end of the request: Position 4096
                // and BytesToRead 4096 need LocalPos of at least 8192.
                if (vFile.LocalPos >= e.Position + e.BytesToRead)
                {
                    long newread = 0;

                    Read(readBuf, e.Position, e.BytesToRead, ref newread, filePath, vFile);

                    e.BytesRead = newread;
                    System.Runtime.InteropServices.Marshal.Copy(readBuf, 0, e.Buffer, (int)e.BytesRead);

                    eventArgsAfterChange = e.Logify();
                    DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Copied bytes from local cache", gid);

                    // A short read is compared with the cache file length; when that length
                    // differs from EndOfFile the node is marked offline and partially cached and
                    // FilesystemChanged is raised.
                    if (e.BytesToRead != e.BytesRead) // properly update disk information without notifications.
                    {
                        if (File.Exists(filePath))
                        {
                            var filepath = new FileInfo(filePath);
                            if (filepath.Length != vFile.EndOfFile)
                            {
                                vFile.Local = false;
                                vFile.LocalPos = filepath.Length;
                                vFile.Attributes = vFile.Attributes | FileAttributes.Offline;
                                FilesystemChanged = true;
                            }
                        }
                    }
                }
                else
                { // Read from directly from the server.
                    // An offline share cannot supply the missing range, so the read reports not
                    // found (2).
                    if (!vFile.ManagedShare.Online)
                    {
                        e.BytesRead = 0;
                        e.ResultCode = 2;
                        eventArgsAfterChange = e.Logify();
                        DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Offline and requested range is not in cache", gid);
                        return;
                    }

                    try
                    {
                        // Seems empty files are also local files           
                        if (vFile.LocalPos < vFile.EndOfFile)
                        {
                            // Try not to add the same file multiple times.                
                            var match = this.DirectDownloadQueueList.Find(f => f.InternalName == vFile.InternalName);
                            // The queue list is checked by InternalName so a file is queued once;
                            // a token is added to DirectDownloadQueue on each new entry. Failures
                            // here are swallowed so the read still goes on.
                            if (match == null)
                            {
                                this.DirectDownloadQueueList.Add(vFile);
                                this.DirectDownloadQueue.Add("triger");

                                eventArgsAfterChange = e.Logify();
                                DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Requested range not in local cache. Added to download queue", gid);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Wait up to 10 seconds for the direct download queue.
                    // Perhaps the queue will download the file we are looking for.
                    var dummyBag = new BlockingCollection<int>();
                    // Polls roughly every 500 ms: TryTake on the empty dummyBag blocks for the
                    // timeout, which serves as the delay between checks of the cache file length.
                    var chunkwatch = new Stopwatch();
                    chunkwatch.Start();

                    try
                    {
                        // The loop also ends when Stop is set; the code then falls through to the
                        // direct download.
                        while (!this.Stop) // small 500 wait
                        {
                            dummyBag.TryTake(out var dummy, 500);
                            if (File.Exists(filePath))
                            {
                                var info = new FileInfo(filePath);
                                vFile.LocalPos = info.Length;
                            }
                            else
                            {
                                vFile.LocalPos = 0;
                            }

                            // The queued download has grown the cache file far enough, so the
                            // range is served locally and no direct download happens.
                            if (vFile.LocalPos >= e.Position + e.BytesToRead)
                            {
                                long newread = 0;

                                Read(readBuf, e.Position, e.BytesToRead, ref newread, filePath, vFile);

                                e.BytesRead = newread;
                                System.Runtime.InteropServices.Marshal.Copy(readBuf, 0, e.Buffer, (int)e.BytesRead);

                                eventArgsAfterChange = e.Logify();
                                DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Requested was in local cache. Copied from local cache", gid);

                                return;
                            }

                            // Sometimes the first time we download the file, it can be very slow due to
                            // MS Defender or due to a slow/sluggish host machine.
                            // We'll wait here for 10 seconds so as to avoid downloading the file directly again
                            // (which may cause the file been downloaded twice).
                            // Directly downloading the file here may be desirable to reduces connection errors in case of an unstable connection.
                            if (chunkwatch.ElapsedMilliseconds > 10000)
                            {
                                // After about 10 seconds, or about 20 polls, waiting stops and the
                                // range is downloaded directly.
                                chunkwatch.Stop();
                                break;
                            }
                        }
                    }
                    catch // dummyBag can be disposed by TryTake
                    {
                    }

                    eventArgsAfterChange = e.Logify();
                    DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Requested range not in local cache. Downloading directly from the server", gid);
                    long readChunk = 0;

                    // readChunk starts at 0 and only changes for gateway shares, so for any other
                    // connector the read completes with 0 bytes.
                    DirectDownload(e.Position, readBuf, e.BytesToRead, ref readChunk, vFile, chunkwatch);

                    DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, "-", "Requested range not in local cache. Downloaded", gid);

                    LogSessionDownloadEnd(vFile, null, false);
                    // A successful direct download marks the share as online and synching.
                    _eventPublisher.Publish(new SetShareStateMessage(vFile.ShareId, isOffline: false, state: ShareState.Synching));

                    e.BytesRead = readChunk;
                    System.Runtime.InteropServices.Marshal.Copy(readBuf, 0, e.Buffer, (int)e.BytesRead);

                    eventArgsAfterChange = e.Logify();
                    DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Success", gid);
                }
            }
            catch (System.Net.WebException webException)
            {
                // Web failures log the message, raise a toast for status 542, and turn 404
                // protocol errors and name-resolution failures into custom not-found exceptions;
                // other web failures report 59.
                var response = webException.Response as HttpWebResponse;
                string webErrorMessage = "";
                if (webException != null)
                    LogSpaceManagerDebug("ELDOS108.1", $"{"FileName:" + e.FileName} {webErrorMessage + webException.Message}", true);

                if (response != null)
                {
                    webErrorMessage = $"response.StatusCode:{response.StatusCode} response.StatusDescription:{response.StatusDescription} ";
                    if (response != null && (int)response.StatusCode == 542)
                    {
                        AddToastEventUi(new ToastEvent()
                        {
                            ToastEventType = ToastEventType.ErrorNotification,
                            MessageId = "FILEERROR101",
                        }, vFile);
                    }

                    if (webException.Status == System.Net.WebExceptionStatus.ProtocolError)
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            DebugLogEvent("Readfile2", shortFileName, eventArgsBeforeChange, "-", "Throwing file not found custom CBFS exception because not found on server", gid);
                            throw new CBFSConnectCustomException(2);
                        }
                    }

                    if (webException.Status == System.Net.WebExceptionStatus.NameResolutionFailure)
                    {
                        DebugLogEvent("Readfile2", shortFileName, eventArgsBeforeChange, "-", "Throwing file not found custom CBFS exception because no internet connection", gid);
                        throw new CBFSConnectCustomException(2);
                    }
                }

                // Reached only when no custom exception was thrown above; the read reports 59 with
                // no bytes.
                e.BytesRead = 0;
                e.ResultCode = 59; //HandlerFailed

                eventArgsAfterChange = e.Logify();
                DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, $"Failed web exception: {webException.Message}", gid);
            }
            catch (CBFSConnectCustomException ccfex)
            {
                // Custom exceptions, such as those from DirectDownload, keep their own error code
                // and report no bytes.
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ccfex, $"ELDOS106.1: {e.FileName}");
                e.BytesRead = 0;
                e.ResultCode = ccfex.ErrorCode;

                eventArgsAfterChange = e.Logify();
                DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, $"Failed cbfs custom: {ccfex.Message}", gid);
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, $"ELDOS106: {e.FileName}");
                e.BytesRead = 0;
                e.ResultCode = 59; //HandlerFailed

                eventArgsAfterChange = e.Logify();
                DebugLogEvent("ReadFile2", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, $"Failed: {ex.Message}", gid);
            }
            finally
            {
                // Runs on every exit after the Stop check, including early returns, and can
                // receive a null vFile when the file was not resolved.
                SetParentFolderPath(vFile);
            }
        }

        /// <summary>
        /// Fetches [position, position + bytesToRead) from the server into buffer and sets
        /// bytesRead. desktop.ini is never downloaded, and a zero-byte result clears the node's
        /// cache state and throws code 54. A share-offline exception shows a toast and is rethrown
        /// to the read callback.
        /// </summary>
        private void DirectDownload(long position, byte[] buffer, long bytesToRead, ref long bytesRead, VirtualFile vfile, Stopwatch chunkwatch)
        {
            try
            {
                if (vfile.PublicName.ToLowerInvariant() == "desktop.ini")
                {
                    throw new CBFSConnectCustomException(2, "Tried to direct download desktop.ini");
                }

                // Only GatewayConnector shares are downloaded; for other connectors bytesRead is
                // left unchanged.
                if (vfile.ManagedShare.GatewayConnector is GatewayConnect.GatewayConnector)
                {

                    bytesRead = ChunkReadDownload(vfile, position, position + bytesToRead, buffer);

                    // Zero bytes from the gateway is treated as the file being absent on the
                    // server, so the cache state is reset before failing.
                    if (bytesRead == 0)
                    {
                        vfile.LocalPos = 0;
                        vfile.Local = false;
                        Log.LogError("File not there?:{0} - share: {1} Id: {2}", vfile.PublicName, vfile.ShareId, vfile.InternalName);
                        throw new CBFSConnectCustomException(54);
                    }
                }
            }
            catch (ManagedShareIsOfflineException)
            {
                // The toast points the user at the file; rethrowing lets the read callback's
                // general catch report 59.
                AddToastEventUi(new ToastEvent()
                {
                    ToastEventType = ToastEventType.ErrorNotification,
                    MessageId = "FILEERROR101",
                }, vfile);
                throw;
            }
        }

        /// <summary>
        /// Reads one block from the cache file at the given offset into readBuf. A missing file or
        /// any exception resets the node to not cached; bytesRead is then 0 when missing and keeps
        /// its incoming value after an exception.
        /// </summary>
        private void Read(byte[] readBuf, long position, long bytesToRead, ref long bytesRead, string path, VirtualFile virtualFile)
        {
            try
            {
                if (File.Exists(path))
                {
                    // FileShare.ReadWrite lets the read proceed while a download or write still
                    // has the cache file open.
                    using (FileStream infile = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        infile.Position = position;
                        bytesRead = infile.Read(readBuf, 0, (int)bytesToRead);
                    }
                }
                else
                {
                    // make sure we're updating the record correctly.
                    bytesRead = 0;
                    // A missing cache file clears Local and LocalPos so later reads take the
                    // download path.
                    virtualFile.Local = false;
                    virtualFile.LocalPos = 0;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; the caller sees bytesRead unchanged, which the
                // read callback passes as 0.
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, $"ELDOS106:Read faild????{path}");
                virtualFile.Local = false;
                virtualFile.LocalPos = 0;
            }
        }

        #endregion

        #region CbFsWriteFile

        /// <summary>
        /// Writes one batch into the cache file under fileWriteLock. Locked files are refused with
        /// 5 and a message. The node stays IsEditing until a batch ends exactly at EndOfFile; that
        /// batch adds an Update journal event unless the file is locked by then. Any short write
        /// reports 59.
        /// </summary>
        private void CbFsWriteFile(object sender, CbfsWriteFileEventArgs e)
        {
            string eventArgsBeforeChange = e.Logify();
            var eventArgsAfterChange = string.Empty;
            var gid = Guid.NewGuid().ToString();
            var shortFileName = System.IO.Path.GetFileName(e.FileName);
            DebugLogEvent("WriteFile", shortFileName, eventArgsBeforeChange, "-", "Start", gid);
            // The unmanaged buffer is copied out before taking the lock, so the copy does not hold
            // up other writers.
            byte[] writeBuf = new byte[e.BytesToWrite];
            System.Runtime.InteropServices.Marshal.Copy(e.Buffer, writeBuf, 0, (int)e.BytesToWrite);

            _virtualDriveManager.ResetDriveTimeout();

            // fileWriteLock allows one write callback at a time across all files.
            lock (fileWriteLock)
            {
                try
                {
                    VirtualFile vFile = null;

                    // Resolves the context the same way as the read callback: a zero context gets
                    // a new one, otherwise it is checked against the path.
                    e.FileContext = e.FileContext.Equals(System.IntPtr.Zero) ? GetNewFileContext(e.FileName, ref vFile, "") : GetCorrectFileContext(e.FileContext, e.FileName, ref vFile, "");

                    if (vFile == null || vFile.PublicName.EndsWith("Thumbs.db"))
                    {
                        e.BytesWritten = 0;
                        e.ResultCode = 2;
                        eventArgsAfterChange = e.Logify();
                        DebugLogEvent("WriteFile", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Exiting because it's not found or thumbs.db", gid);
                        return;
                    }

                    SetParentFolderPath(vFile);

                    // The lock message is shown and its time recorded before refusing with 5.
                    if (CheckIsFileLocked(vFile))
                    {
                        ViewFileLockMessageAndSetTime(vFile);
                        e.ResultCode = 5;
                        eventArgsAfterChange = e.Logify();
                        DebugLogEvent("WriteFile", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Exiting because file is locked", gid);
                        return;
                    }
                    // Intermediate batches leave IsEditing set so they are not treated as
                    // completed changes.
                    vFile.IsEditing = true;

                    if (string.IsNullOrEmpty(vFile.DiskName))
                    {
                        if (string.IsNullOrEmpty(vFile.UploadName))
                            vFile.DiskName = vFile.InternalName;
                        else
                            vFile.DiskName = vFile.UploadName;
                    }
                    long lBytesWritten = 0;

                    // Write leaves lBytesWritten at 0 after all retries fail, so the check below
                    // turns that into a 59 failure.
                    Write(writeBuf, e.Position, e.BytesToWrite, ref lBytesWritten, vFile);
                    if (lBytesWritten != e.BytesToWrite)
                        throw new CBFSConnectCustomException(59);
                    e.BytesWritten = lBytesWritten;

                    vFile.ChangeTrigger = true;
                    vFile.Local = true;

                    // Do not treat this as a change unless its the last batch.
                    if (e.Position + e.BytesToWrite == vFile.EndOfFile)
                    {
                        // Example: EndOfFile 10000 written as 8192 bytes at 0 and 1808 bytes at
                        // 8192; only the second batch satisfies 8192 + 1808 = 10000 and finishes
                        // the edit. A batch of the right size arriving out of order also ends it.
                        vFile.IsEditing = false;
                        Log.LogInfo($"+++++ Adding update journal for {vFile.PublicName} because the last batch was written to it");
                        // The lock is checked again so a file locked during the write is not
                        // journaled.
                        if (!CheckIsFileLocked(vFile))
                            AddLocalJournalEvent(vFile, ClientJournalEventType.Update);
                    }

                    eventArgsAfterChange = e.Logify();
                    DebugLogEvent("WriteFile", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, "Success", gid);
                }
                catch (CBFSConnectCustomException ccfex)
                {
                    e.BytesWritten = 0;
                    e.ResultCode = ccfex.ErrorCode;
                    eventArgsAfterChange = e.Logify();
                    DebugLogEvent("WriteFile", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, $"Failed cbfs custom: {ccfex.Message}", gid);
                }
                catch (Exception ex)
                {
                    e.BytesWritten = 0;
                    e.ResultCode = 59; //HandlerFailed
                    eventArgsAfterChange = e.Logify();
                    DebugLogEvent("WriteFile", shortFileName, eventArgsBeforeChange, eventArgsAfterChange, $"Failed: {ex.Message}", gid);
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "ELDOS105:WriteFile failed");
                }
            }
        }

        /// <summary>
        /// Writes a buffer into the cache file at the given offset, retrying up to 5 times with 500
        /// ms pauses, and reports the count as the stream position minus the starting offset.
        /// </summary>
        private void Write(byte[] writeBuf, long position, long bytesToWrite, ref long bytesWritten, VirtualFile virtualFile)
        {
            try
            {
                var bytesBefore = position;
                var path = FilePathD(virtualFile);

                var busy = true;
                int tryBusy = 0;
                // Each failed attempt, such as the file being held by another process, waits 500
                // ms; five failures take about 2.5 seconds and log once.
                while (busy && tryBusy < 5)
                {
                    try
                    {
                        // File.OpenWrite creates the cache file when it is missing and does not
                        // truncate it, so bytes outside the written range are kept.
                        using (var filestream = File.OpenWrite(path))
                        {
                            filestream.Position = position;
                            filestream.Write(writeBuf, 0, (int)bytesToWrite);

                            // For a write of 4096 bytes at position 8192 the stream ends at 12288,
                            // giving 4096.
                            bytesWritten = int.Parse((filestream.Position - bytesBefore).ToString());
                        }
                        busy = false;
                    }
                    catch (Exception)
                    {
                        // tryBusy counts failures; reaching 5 ends the loop with bytesWritten
                        // unchanged.
                        tryBusy++;
                        Thread.Sleep(500);
                        if (tryBusy == 5)
                            Log.LogError("Write fail on 5 retries: {0}", path);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Write failed");
            }
        }
        #endregion

        #region Common VirtualFile tools

        /// <summary>
        /// Walks the backslash-separated path from g_DiskContext one segment at a time through each
        /// node's Context.GetFile, moving down only on a match, and returns the match result of the
        /// last segment. Exceptions during the walk restart it, up to 51 attempts before returning
        /// false.
        /// </summary>
        public bool FindVirtualFile(string fileName, ref VirtualFile vfile)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;
            // Paths without a backslash are rejected, so every accepted path has at least two
            // segments after the split.
            if (!fileName.Contains("\\"))
                return false;

            // counter survives restarts; the walk is retried from the root after each exception.
            var counter = 0;
            while (true)
            {
                try
                {
                    bool found = true;

                    int i = 0;
                    VirtualFile current = g_DiskContext;

                    vfile = current;

                    // The root path resolves to g_DiskContext itself.
                    if (fileName == "\\")
                    {
                        return true;
                    }

                    // A leading backslash gives an empty first segment: "\\Share\\a.txt" splits
                    // into "", "Share" and "a.txt".
                    string[] path = fileName.Split('\\');

                    // A segment that is not found leaves current unchanged and the walk continues;
                    // only the last segment's result is returned.
                    while (i < path.Length)
                    {
                        found = current.Context.GetFile(path[i], ref vfile);
                        if (found)
                            current = vfile;
                        i++;
                    }
                    return found;
                }
                catch (Exception ex)
                {
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Find virtual file failed.");
                    counter++;
                    // The 51st exception ends the retries: the error is logged and false is
                    // returned.
                    if (counter > 50)
                    {
                        Log.LogError(Assembly.GetExecutingAssembly().GetName().Version.ToString(), "Counter: {0}", counter);
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the parent directory of a path by walking every segment except the last from
        /// g_DiskContext; on any exception vfile is set to null and the error is logged.
        /// </summary>
        public void FindVirtualDirectory(string fileName, ref VirtualFile vfile)
        {
            try
            {
                int i = 0;
                VirtualFile current = g_DiskContext;
                vfile = current;

                // A null fileName makes Split throw, which the catch turns into a null vfile.
                string[] path = fileName.Split('\\');
                
                // Stops one short of the end: "\\Share\\Docs\\a.txt" walks "", "Share" and "Docs"
                // and leaves out "a.txt".
                while (i < path.Length - 1)
                {
                    if (current.Context.GetFile(path[i], ref vfile))
                        current = vfile;
                    i++;
                }
            }
            catch (Exception ex)
            {
                // Callers then see null; the rename callback dereferences the result without a
                // null check, so a failed lookup surfaces there as an exception.
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Find virtual directory failed.");
                vfile = null;
            }

        }

        /// <summary>
        /// Returns the last path segment, e.g. "\\Share\\Docs\\a.txt" gives "a.txt"; a trailing
        /// backslash gives an empty name.
        /// </summary>
        private string GetFileName(string fullpath)
        {
            try
            {
                // Drive paths are written with backslashes; on Windows this is the same path.
                return System.IO.Path.GetFileName(fullpath.Replace('\\', System.IO.Path.DirectorySeparatorChar));
            }
            catch (Exception ex)
            {
                // A null path or a failure logs and returns an empty name, which callers then use
                // as the public name.
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Getting file name failed.");
                return "";
            }
        }

        #endregion

        #region Share CallBacks

        /// <summary>
        /// The setter is public and the getter private, so only code outside the class assigns the
        /// callback and only this class can invoke it.
        /// </summary>
        public Action<ManagedShare, bool> UpdateShareStatusList
        {
            private get; set;
        }

        public event Action<string, string> MessageShowEvent;
        public event Action<ManagedShare, string, bool> ConflictEvent;

        #endregion Share CallBacks

        /// <summary>
        /// Publishes a toast. With a file given, it finds the shares indexing a file with the same
        /// InternalName, takes the first whose ACL is not Guest, and attaches that share's indexed
        /// VirtualFile when present, otherwise the passed file.
        /// </summary>
        private void AddToastEventUi(ToastEvent toastEvent, VirtualFile vFile = null)
        {
            if (vFile == null)
            {
                _eventPublisher.Publish(toastEvent);
                return;
            }

            var containingShares = GetContainingShares(vFile);
            // Example: a file indexed in a Guest share and in an Owner share is attached to the
            // toast as the Owner share's instance; with no non-Guest share the passed node is
            // used.
            var ownedShare = containingShares.FirstOrDefault(s => s.ShareAcl.AclType != ACLType.Guest);
       
            if (ownedShare != null)
            {
                // A non-Guest share that no longer indexes this InternalName falls back to the
                // passed node.
                if (ownedShare.VFileIdIndex.ContainsKey(vFile.InternalName))
                {
                    var originalFile = ownedShare.VFileIdIndex[vFile.InternalName];
                    toastEvent.VirtualFile = originalFile;
                }
                else
                {
                    toastEvent.VirtualFile = vFile;
                }
            }
            else
            {
                toastEvent.VirtualFile = vFile;
            }


           _eventPublisher.Publish(toastEvent);
        }

        /// <summary>
        /// Scans every indexed file of every share, so the cost grows with the total number of
        /// indexed files; a share is listed once however many of its entries match.
        /// </summary>
        private List<ManagedShare> GetContainingShares(VirtualFile virtualFile)
        {
            return Shares.Where(s => s.VFileIdIndex.Values.Any(f => f.InternalName == virtualFile.InternalName)).ToList();
        }
    }
}
