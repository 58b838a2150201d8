/*
 * Takes one pending local journal for a managed share and either settles it on the client or sends
 * it to the server and acts on the reply. The journal is the one passed in, or otherwise the head
 * of LocalClientJournals. Reset journals go to the dev-tool check or reupload handlers or to
 * CatchUp, and zone-identifier files and hidden items are dropped on the client. Any other journal
 * is cloned into a FileJournalEvent, its size is matched to the upload file on disk, it is hashed
 * and it is passed to SendFileJournalEventNewApi. The reply's FileResponseCode decides whether the
 * journal is removed through RemoveFromManagerShare, kept for a later retry, or followed by events
 * added to ClientJournalQueue. The method works on the share's TransmitId, TransmitCounter,
 * TransmitTimeout and VFileIdIndex, and on the TransmitSleep and RecieveSleep wake-up collections,
 * and two layers of catch blocks turn failures into retries or transmit resets.
 */
using System;
using System.IO;
using RestSharp;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Reflection;
using System.Drawing.Imaging;
using System.Configuration;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Collections.Concurrent;
using OblaRo.DeviceId;
using Foundation;
using Foundation.Logging;
using OblaRo.Tracing;
using Common;
using System.Diagnostics;
using GatewayConnect;
using System.Resources;
using System.IO.Compression;
using System.Reflection.Emit;

namespace OblaRo
{
    public partial class GarleVo : IGarleVoEx, IGarleVo
    {
        /// <summary>
        /// When localJournal is null, LocalClientJournals must hold at least one entry. On an empty
        /// list the [0] index throws ArgumentOutOfRangeException, and the outer catch then finds no
        /// journals and resets the share's transmit state.
        /// </summary>
        private void SendLocalJournal2(ManagedShare managedShare, LocalJournal localJournal = null)
        {
            // The using block disposes the trace scope on every exit from the method, including
            // the early returns for zone-identifier and hidden items.
            using (CoreTrace.TraceSendLocalJournal(managedShare))
            {
                var reScan = false;
                try
                {
                    // With no explicit journal, the head of the share's queue is processed, so
                    // callers that pass nothing always work on the oldest pending entry.
                    if (localJournal == null)
                    {
                        localJournal = managedShare.LocalClientJournals[0];
                    }
                    CoreTrace.TraceSendLocalJournal(managedShare, localJournal);
                    try
                    {
                        // Reset journals are never sent to the server; they are resolved on the
                        // client and then taken off the queue.
                        if (localJournal.LocalJournalType == ClientJournalEventType.ResetJorunal) // @CHECKFILE or @REUPLOAD
                        {
                            // && binds tighter than ||, so this reads as (CHECKFILE and -999) or
                            // (REUPLOAD and -999). A "@CHECKFILE" entry with any other EndOfFile
                            // goes to CatchUp instead.
                            if (localJournal.vFile.PublicName == "@CHECKFILE" && localJournal.vFile.EndOfFile == -999 || localJournal.vFile.PublicName == "@REUPLOAD" && localJournal.vFile.EndOfFile == -999)
                            {
                                try
                                {
                                    if (localJournal.vFile.PublicName == "@CHECKFILE")
                                    {
                                        DevToolsLocalJournalCheckFile(managedShare);
                                    }
                                    if (localJournal.vFile.PublicName == "@REUPLOAD")
                                    {
                                        DevToolsLocalJournalReupload(managedShare);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failure in a dev-tool action is shown to the user and not
                                    // rethrown, so the journal removal after it still runs.
                                    ShowMessageBox(e.Message);
                                }

                                managedShare.LocalClientJournals.Remove(localJournal);
                                LogCancelPendingTransferSessionEvent(localJournal.vFile, localJournal.LocalJournalType, null);
                            }
                            else
                            {
                                // Real Catchup
                                CatchUp(managedShare);
                            }

                            // Once the dev-tool action or CatchUp has run, the reset journal
                            // leaves LocalClientJournals and is logged as a cancelled transfer, so
                            // the next pass does not pick it up again.
                            managedShare.LocalClientJournals.Remove(localJournal);
                            LogCancelPendingTransferSessionEvent(localJournal.vFile, localJournal.LocalJournalType, null); // CatchUp OR DevToolsLocalJournal OR LocalJournalCheckFile
                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "SendLocalJournal2 My Manuel Catchup, remove local Transmit: " + localJournal.vFile.PublicName);
                            // Asks the UI to reload the share's items, because CatchUp or the dev
                            // tools may have changed them.
                            SendShareEventMessage(managedShare, ManagedShareEventType.RefreshAndReplaceItems);
                        }
                        else
                        {
                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "SendLocalJournal2 StartSend of Journal: " + localJournal.LocalJournalType);

                            // jev keeps the journal type as it was when sending began. The
                            // MissingCreateEvent handler below changes
                            // localJournal.LocalJournalType, but jev does not follow it.
                            ClientJournalEventType jev = localJournal.LocalJournalType;
                            VirtualFile vFile = localJournal.vFile;

                            // Never send a ZoneIdentifier, 
                            if (vFile.PublicName.ToUpper().EndsWith(".IDENTIFIER"))
                            {
                                // Remove the file
                                // When indexed, the zone-marker entry is removed from its own share's index and
                                // from the tree before its journal is dropped. It is never sent to
                                // the server.
                                if (managedShare.VFileIdIndex.TryGetValue(vFile.InternalName, out VirtualFile parentVFile))
                                {
                                    parentVFile.ManagedShare.VFileIdIndex.Remove(parentVFile.InternalName);
                                    Remove(parentVFile);
                                }

                                // Remove local journal 
                                managedShare.LocalClientJournals.Remove(localJournal);
                                LogCancelPendingTransferSessionEvent(localJournal.vFile, localJournal.LocalJournalType, null);

                                // Set up for next try
                                managedShare.TransmitId = null;
                                // These three fields are reset together to clear the share's
                                // in-flight transmit. The hidden-item branch and both catch blocks
                                // clear the same fields.
                                managedShare.TransmitCounter = 0;
                                managedShare.TransmitTimeout = DateTime.MinValue;

                                // Wake up the worker
                                TransmitSleep.Add("Go");
                                // Marks the share and the file system as changed before returning,
                                // so the dropped item is reflected.
                                managedShare.ShareChanged = true;
                                FilesystemChanged = true;
                                Log.LogInfo("SendLocalJournal2 Removed a ZoneIdentifier");
                                SendShareEventMessage(managedShare, ManagedShareEventType.RefreshAndReplaceItems);
                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "Ignored as this is a ZoneIdentifier");
                                // Returns before any server call; no FileJournalEvent is built for
                                // zone-identifier files.
                                return;
                            }

                            // Stays null when the item is not in VFileIdIndex. It is looked up
                            // again after a successful reply, and the requeue decision at the end
                            // depends on it.
                            VirtualFile serverVFile = null;

                            // VFileIdIndex is keyed by InternalName. Finding the entry means the
                            // item is already known to the share's index.
                            if (managedShare.VFileIdIndex.ContainsKey(vFile.InternalName))  // Normal, logical 
                            {
                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "SendLocalJournal2, File been found in VFileIdIndex");
                                serverVFile = managedShare.VFileIdIndex[vFile.InternalName];

                                // For items marked ItMine, the journal's copy takes the indexed
                                // Tick, so the tick sent and the tick compared with the reply are
                                // the index's. For example, index Tick 7 makes vFile.Tick 7, and a
                                // reply with Tick 8 then counts as the expected next tick.
                                if (serverVFile.ItMine)
                                {
                                    vFile.Tick = serverVFile.Tick;
                                }

                                // Check if file is hidden 
                                if (IsHiddenItem(serverVFile))
                                {
                                    // A hidden item is not uploaded. Its journal is dropped and
                                    // the transmit fields are reset, the same as for zone
                                    // identifiers.
                                    managedShare.LocalClientJournals.Remove(localJournal);
                                    LogCancelPendingTransferSessionEvent(localJournal.vFile, localJournal.LocalJournalType, null); // hidden
                                    managedShare.TransmitId = null;
                                    managedShare.TransmitTimeout = DateTime.MinValue;
                                    managedShare.TransmitCounter = 0;
                                    Log.LogInfo("SendLocalJournal2 It's a hidden file now, so we ignore it");
                                    SendShareEventMessage(managedShare, ManagedShareEventType.RefreshAndReplaceItems);
                                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "SendLocalJournal2 Move it, it's hidden");

                                    try
                                    {
                                        // Move the upload file to Hidden, so re it unnormal
                                        var hiddenPath = System.IO.Path.Combine(_configurationManager.Configuration.FilePath, "Hidden");
                                        // Makes sure a "Hidden" folder exists under the configured
                                        // FilePath before any upload file is moved into it.
                                        CreateDirectory(hiddenPath);
                                        //Check if uploadname is empty, so we don't delete a whole share, which is not nice and very unintended?
                                        if (!string.IsNullOrEmpty(localJournal.vFile.UploadName))
                                        {
                                            // The pattern UploadName + "*" matches the upload file
                                            // and any file whose name starts with it, in the top
                                            // folder of FilePath only, because EnumerateFiles
                                            // searches just that folder by default.
                                            var list = Directory.EnumerateFiles(_configurationManager.Configuration.FilePath, localJournal.vFile.UploadName + "*").ToList();
                                            // At most two matches are moved. For example, "abc"
                                            // and "abc.tmp" are both moved, but if "abc1" also
                                            // exists there are three matches, nothing moves and
                                            // only a log line is written.
                                            if (list.Count() <= 2)
                                            {
                                                foreach (var path in list)
                                                {

                                                    try
                                                    {
                                                        // The moved file keeps its own name inside Hidden.
                                                        // File.Move throws if that name already exists
                                                        // there, and that is caught for that file alone, so
                                                        // the remaining files still move.
                                                        var hiddenFile = System.IO.Path.Combine(hiddenPath, System.IO.Path.GetFileName(path));
                                                        System.IO.File.Move(path, hiddenFile);
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "SendLocalJournal2 Move to hidden failed: " + e.Message);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "SendLocalJournal2 More than 2 files");
                                            }
                                        }
                                        else
                                        {
                                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "SendLocalJournal2 No upload name, then no delete");
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "SendLocalJournal2 Move to hidden2 failed: " + e.Message);
                                    }
                                    // Returns even when some or all moves failed. The journal has
                                    // already been removed, so the item is not sent.
                                    return;
                                }
                            }
                            else
                            {
                                // A missing index entry is expected for Delete and reset journals,
                                // and these are still sent to the server.
                                if (jev == ClientJournalEventType.Delete || jev == ClientJournalEventType.ResetJorunal)
                                {
                                    // This is OK,  it's already deleted
                                }
                                else
                                {
                                    // Any other type without an index entry is logged as an error.
                                    // Non-directory items are removed and the method returns,
                                    // while directories go on to be sent.
                                    Log.LogError(MethodBase.GetCurrentMethod().DeclaringType.Assembly.GetName().Version.ToString(), "SendLocalJournal2 Conflict detected, but no file?");

                                    //Just checking, but folders only can be oversharing,  as they don't have a TMP or UploadName.  7-2023
                                    if (localJournal.vFile.Attributes != System.IO.FileAttributes.Directory)
                                    {
                                        // The attribute test compares for exact equality with
                                        // Directory, so a folder whose attributes also carry other
                                        // flags takes this removal path with EntityNotFound.
                                        RemoveFromManagerShare(managedShare, localJournal, false, FileResponseCode.EntityNotFound); 
                                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "Error, Conflict, but no file");
                                        return;
                                    }
                                }
                            }

                            // Stamps the event with the configured user and this device's id, so
                            // the server can tell which client produced it.
                            var journalEvent = new FileJournalEvent() { UserOrigin = _configurationManager.Configuration.UserId, DeviceId = _deviceIdProvider.GetDeviceId() };

                            // A local Conflict journal is sent to the server as a Create. The
                            // local journal keeps its Conflict type.
                            if (jev == ClientJournalEventType.Conflict)
                            {
                                journalEvent.ClientJournalEventType = ClientJournalEventType.Create;
                            }
                            else
                            {
                                journalEvent.ClientJournalEventType = jev;
                            }

                            // Each send attempt raises TransmitCounter and pushes TransmitTimeout
                            // one minute ahead of now.
                            managedShare.TransmitCounter++;
                            managedShare.TransmitTimeout = DateTime.Now.AddMinutes(1);

                            // Make a copy of the file
                            var rfVirtualFile = new RfVirtualFile();
                            // The JSON round trip yields a new RfVirtualFile, and it replaces the
                            // empty one created above. The EndOfFile and FilehHash changes below
                            // land only on this copy, so vFile keeps its own values.
                            rfVirtualFile = Newtonsoft.Json.JsonConvert.DeserializeObject<RfVirtualFile>(ShallowVfileJson(vFile)); // a.k.a Clone it. 

                            rfVirtualFile.ShareId = managedShare.ShareId;
                            // The share's ACL token and the current TransmitId go with the event.
                            // TransmitId may be null here after one of the resets above.
                            journalEvent.ShareToken = managedShare.ShareAcl.AclToken;
                            journalEvent.RfVirtualFile = rfVirtualFile;
                            journalEvent.TransmitId = managedShare.TransmitId;
                            journalEvent.TransmitDate = DateTime.UtcNow.Ticks;
                            journalEvent.UploadUrl = localJournal.UploadUrl;

                            // Edited 01-03-2021,  we can get updates from files, where the file isn't closed, so we get an update with a size.
                            // We are just 1 minor update before close and removing the TMP tag.
                            if ((journalEvent.RfVirtualFile.Attributes & System.IO.FileAttributes.Directory) != System.IO.FileAttributes.Directory)
                            {
                                if (!string.IsNullOrEmpty(journalEvent.RfVirtualFile.UploadName))
                                {
                                    // The upload file lives directly under the configured
                                    // FilePath, named by UploadName.
                                    var path = System.IO.Path.Combine(_configurationManager.Configuration.FilePath, journalEvent.RfVirtualFile.UploadName);
                                    if (File.Exists(path))
                                    {
                                        FileInfo d = new System.IO.FileInfo(path);
                                        // The length on disk wins over the recorded EndOfFile. For
                                        // example, a V-EOF of 1000 with a 1200-byte file sends
                                        // 1200, while vFile still says 1000.
                                        if (d.Length != journalEvent.RfVirtualFile.EndOfFile)
                                        {
                                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Any, "SendLocalJournal2 EOF ajusted 1, file is: " + d.Length + " and V-EOF is: " + journalEvent.RfVirtualFile.EndOfFile + " Uploadname: " + journalEvent.RfVirtualFile.UploadName);
                                            journalEvent.RfVirtualFile.EndOfFile = d.Length;
                                        }
                                    }
                                }
                            }

                            // Hashing runs only for non-directories whose EndOfFile is still above
                            // zero after the size adjustment, so empty files go out without a
                            // hash.
                            if ((journalEvent.RfVirtualFile.Attributes & System.IO.FileAttributes.Directory) != System.IO.FileAttributes.Directory && journalEvent.RfVirtualFile.EndOfFile > 0)
                            {
                                // Update and Create needs a hash for the cratedLog
                                if (journalEvent.ClientJournalEventType == ClientJournalEventType.Update || journalEvent.ClientJournalEventType == ClientJournalEventType.Create)
                                {
                                    // Hash the file 
                                    try
                                    {
                                        // vFile.hash is cleared before hashing. If opening or
                                        // reading the upload file fails, the error is only logged
                                        // and the event is sent without FilehHash.
                                        vFile.hash = null;
                                        using (var md5 = MD5.Create())
                                        {
                                            // The file opened is the same UploadName path used for
                                            // the size check. A null UploadName makes Path.Combine
                                            // throw, and that is logged by the catch below.
                                            using (var stream = File.OpenRead(System.IO.Path.Combine(_configurationManager.Configuration.FilePath, journalEvent.RfVirtualFile.UploadName)))
                                            {
                                                var hash = md5.ComputeHash(stream);

                                                // ComputeHash gives 16 bytes, and BitConverter
                                                // writes them as dash-separated upper-case pairs.
                                                // Removing the dashes and lower-casing gives 32
                                                // lower-case hex characters.
                                                journalEvent.RfVirtualFile.FilehHash = BitConverter.ToString(hash).Replace("-", "").ToLower();
                                                // If vFile is not in VFileIdIndex this indexer
                                                // throws after FilehHash is already set on the
                                                // event. The catch logs it and the event still
                                                // carries the hash.
                                                managedShare.VFileIdIndex[vFile.InternalName].hash = journalEvent.RfVirtualFile.FilehHash;
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "SendLocalJournal2 HASH failed: " + e.Message + " file:" + (journalEvent.RfVirtualFile.UploadName != null ? journalEvent.RfVirtualFile.UploadName : "is null"));
                                    }
                                }
                            }

                            var st = "";
                            var jss = "";
                            // A zero-size Update is logged in full as indented JSON before it goes
                            // out.
                            if (journalEvent.RfVirtualFile.EndOfFile == 0 && journalEvent.ClientJournalEventType == ClientJournalEventType.Update)
                            {
                                st = JsonConvert.SerializeObject(journalEvent.RfVirtualFile, Formatting.Indented);
                                jss = "Viritual File: " + Environment.NewLine + st;
                                st = "SendLocalJournal2 0 size update next to be sent";
                                LogSpaceManagerDebug(st, jss, true, LogEntryType.Debug, "SendLocalJournal2", 465);
                            }

                            // 08-02-2021 set uploading only on LocalVirtual
                            var uploadfile = managedShare.VFileIdIndex.Values.FirstOrDefault(f => f.InternalName == vFile.InternalName);
                            // The index entry is marked as uploading for the length of the send.
                            // In this method the flag is cleared only on the Success, Conflict or
                            // Duplicate path when the entry is found again.
                            if (uploadfile != null) uploadfile.Uploading = true;

                            LogSessionUploadStart(journalEvent.RfVirtualFile, journalEvent.ClientJournalEventType);
                            // The upload session is logged first and the event is then sent. A
                            // null reply means nothing usable came back and is handled in the else
                            // branch at the end.
                            var dto = SendFileJournalEventNewApi(journalEvent, managedShare);
                            if (dto != null)
                            {
                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, "My transmission, Type: " + dto.Code);
                                // Each response code either removes the journal, keeps it for
                                // retry, or changes it. A null Code matches no case and falls to
                                // default.
                                switch (dto.Code)

                                {
                                    // Only a toast is raised here. The journal stays at the head
                                    // of the queue and is tried again later.
                                    case FileResponseCode.StorageLimitExceeded:
                                        AddToastEventUi(new ToastEvent()
                                        {
                                            MessageId = "l_Storage_Limit_Excedeed",
                                            ToastEventType = Common.ToastEventType.Generic,
                                            Data1 = managedShare.AliasName,
                                            Data2 = journalEvent.RfVirtualFile.PublicName,
                                            Timer = 5,
                                            HandleType = ToastHandleType.Remove
                                        }, null);
                                        break;

                                    case FileResponseCode.FileIsLocked:
                                        try
                                        {

                                            // File locked, but downloaded, so we don't recieved EOF, cause the file is open. Issue, where we can't detecte download error,   ((we need to return this "FileResponseCode.FileIsLocked" with return instead of recive close.))
                                            // This give a loop,  so try()

                                            managedShare.VFileIdIndex.TryGetValue(rfVirtualFile.InternalName, out VirtualFile oldfile);

                                            // This empty FileLock is used only when the item has
                                            // no index entry.
                                            FileLock fileLock = new FileLock();
                                            //Show message, baloon and icon
                                            if (oldfile != null)
                                            {
                                               // Takes the lock details from the reply, or an
                                               // "unknown" lock from MadeFileLockUnknow when the
                                               // reply has none.
                                               oldfile.FileLock = dto.FileLock != null ? dto.FileLock : MadeFileLockUnknow();
                                                // The message and lock icon appear only when the
                                                // file goes from unlocked to locked, so repeated
                                                // locked replies do not raise them again.
                                                if (!oldfile.IsFileLocked) // only show if going from not locked
                                                {
                                                    ViewFileLockMessage(oldfile, FileLockMessage.FileIsLockedBy);
                                                    oldfile.IsFileLocked = true;
                                                    ChangeFileLockIcon(oldfile, true);
                                                }
                                            }
                                            else
                                            {
                                                localJournal.vFile.FileLock = fileLock;
                                                ViewFileLockMessage(localJournal.vFile, FileLockMessage.FileIsLockedBy);
                                            }

                                            // Don't update locked files, but move them to the end of the send que,  so we can send on unlocked files
                                            // Only update, data and delete journals
                                            if (journalEvent.ClientJournalEventType == ClientJournalEventType.Update || journalEvent.ClientJournalEventType == ClientJournalEventType.Data || journalEvent.ClientJournalEventType == ClientJournalEventType.Delete)
                                            {
                                                // Only Update, Data and Delete journals get their
                                                // create times moved. They are moved to the end of
                                                // the queue only when AreThereUnlokedFilesInQue
                                                // finds other files that can be sent, and Create
                                                // journals are left where they are.
                                                MoveCreateTimeOnFilesJournals(managedShare, oldfile != null ? oldfile : vFile);
                                                if (AreThereUnlokedFilesInQue(managedShare, oldfile != null ? oldfile : vFile))
                                                {
                                                    MoveFilesJournalsToEndOfQueue(managedShare, oldfile != null ? oldfile : vFile);
                                                }
                                            }

                                            // Don't remove local journal, so we wait until the file becomes uploadble
                                        }
                                        catch (Exception e)
                                        {
                                            Log.LogException(MethodBase.GetCurrentMethod().DeclaringType.Assembly.GetName().Version.ToString(), e, "Error in FileIsLocked response.");
                                        }
                                        break;

                                    case FileResponseCode.DeniedAccess:
                                    case FileResponseCode.InsufficientData:
                                    case FileResponseCode.ParentNotFound:
                                        // The file is lost server side, with out us knowing. We move it to tmp folder, so we don't loose data. A thing add a better handling, like ask the user oR resend every!!! DeniedAccess days
                                        // Session syncID 20y81m09d13h49m15s66.71938687, and tick
                                        
                                        if (localJournal.LocalJournalType == ClientJournalEventType.Create || localJournal.LocalJournalType == ClientJournalEventType.Update)
                                        {
                                            // For Create and Update the user is told and the local
                                            // file is moved to the temporary folder before the
                                            // journal is dropped.
                                            ShowMoveFilesToTempToast(localJournal, dto, managedShare, false);
                                            MoveFileToTemporaryFolder(localJournal.vFile, managedShare);
                                        }

                                        // A Delete is only reported to the user, since there is no
                                        // content to move.
                                        if (localJournal.LocalJournalType == ClientJournalEventType.Delete)
                                        {
                                            // Inform the user, but no moving
                                            ShowMoveFilesToTempToast(localJournal, dto, managedShare, false);
                                        }

                                        // Every journal reaching this case is removed, and
                                        // MissingCreateEvent is passed as the reason whichever of
                                        // the three codes came back.
                                        RemoveFromManagerShare(managedShare, localJournal, true, FileResponseCode.MissingCreateEvent);
                                        break;

                                    // File isn't completely in sandy, so data, close or combine .There sync problem, so updating a file what isn't uploaded...
                                    case FileResponseCode.MissingCreateEvent:
                                        // Update and Data throw MissingCreateEvent. The matching
                                        // catch below turns the journal into a Create and sets
                                        // TransmitTimeout to now, and the journal stays queued so
                                        // it is resent as a Create.
                                        if (journalEvent.ClientJournalEventType == ClientJournalEventType.Update || journalEvent.ClientJournalEventType == ClientJournalEventType.Data)
                                        {
                                            throw new MissingCreateEvent();
                                        }

                                        // A Delete the server cannot match is removed. A Create
                                        // with this code leaves the journal unchanged.
                                        if (journalEvent.ClientJournalEventType == ClientJournalEventType.Delete)
                                        {
                                            RemoveFromManagerShare(managedShare, localJournal, true, FileResponseCode.MissingCreateEvent);
                                        }
                                        break;

                                    //Missing tempfile,    Only uploadURL that is missing!!!!
                                    case FileResponseCode.EntityNotFound:
                                        // Clears the UploadUrl of the head of LocalClientJournals,
                                        // which is localJournal when no journal was passed in.
                                        managedShare.LocalClientJournals[0].UploadUrl = null;

                                        //201906211205
                                        //Prevent the entityNOTFound resulting in 404 beating
                                        //Checking json incident that triggered this, we change the modified time to prevent the attemps
                                        localJournal.JournalCreate = DateTime.Now.AddMinutes(1);
                                        // Moves the journal's JournalCreate to one minute from
                                        // now, so it is not retried straight away.
                                        break;

                                    // AlreadyExists and IgnoreDelete is there, because the logic, and that we try to delete files, what if we are not up to date.
                                    // AlreadyExists comes from the ApplyJournal logic ,  and we call remove(), what is causing some error,  "The item for this file is already removed" - can't remove it TWICE
                                    case FileResponseCode.AlreadyExist:
                                    case FileResponseCode.IgnoreDelete:
                                    case FileResponseCode.JournalAlreadyExists:
                                        //201906211211:  Here we remove the journal despite it's never being consumed.
                                        //It point to a conflict between jserver DB state and what it's expecting.
                                        //It explains the continous retry from everyone.
                                        RemoveFromManagerShare(managedShare, localJournal, false, FileResponseCode.Conflict);
                                        break;

                                    case FileResponseCode.FailedTalkingToServer:
                                        //Add one minute because failed talking to server 201906211218
                                        localJournal.JournalCreate = DateTime.Now.AddMinutes(1);
                                        break;

                                    case FileResponseCode.Success:
                                    case FileResponseCode.Conflict:
                                    case FileResponseCode.Duplicate:
                                        // These three codes carry the server's resulting journal
                                        // in dto.Data.ClientJournalEvent. A null dto.Data would
                                        // throw here and be handled by the generic inner catch.
                                        if (dto.Data.ClientJournalEvent != null)
                                        {
                                            try
                                            {
                                                // Full Catch-up localjournal and upload is dialed at this point, but we need to apply the journal, the same way as signalR gives us an journal.
                                                // So we can have an virtuelFile in VFileIdIndex and update the Tick, as we changed it to 0, until 1
                                                // Remember ApplyJournal2_Three also handles bind to folder, so we don't have to do that yourself ever........

                                                VirtualFile parentVirtuel = null;
                                                // When the item is not in the index yet, the
                                                // server's journal is applied through ApplyJournal2
                                                // as if it had arrived from the server push. Errors
                                                // are only logged, and handling goes on.
                                                if (!managedShare.VFileIdIndex.TryGetValue(localJournal.vFile.InternalName, out parentVirtuel))
                                                {
                                                    Log.LogInfo("Full catchUP upload detected, apply journal like signal R, ClientJournalEvent type: {0}", dto.Data.ClientJournalEvent.ClientJournalEventType);
                                                    ApplyJournal2(managedShare, dto.Data.ClientJournalEvent, false, false, false);
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Log.LogException(MethodBase.GetCurrentMethod().DeclaringType.Assembly.GetName().Version.ToString(), e, "Full Catch-up failed.");
                                            }

                                            // A server-side Conflict queues a ResetJorunal event,
                                            // wakes the receive worker with RecieveSleep, and then
                                            // removes the local journal.
                                            if (dto.Data.ClientJournalEvent.ClientJournalEventType == ClientJournalEventType.Conflict)
                                            {
                                                VirtualFile foundvFile2 ;
                                                if (managedShare.VFileIdIndex.TryGetValue(localJournal.vFile.InternalName, out foundvFile2))
                                                {
                                                    // Conflict, something has gone completly wrong
                                                    // Would create another conflict ??
                                                    // remove, but must be this??
                                                }

                                                Log.LogInfo("Conflict detected");
                                                managedShare.ClientJournalQueue.Add(new ClientJournalEvent() { ClientJournalEventType = ClientJournalEventType.ResetJorunal });
                                                RecieveSleep.Add("GO");
                                                RemoveFromManagerShare(managedShare, localJournal, false, dto.Code != null ? dto.Code.Value : 0);
                                            }
                                            else
                                            {
                                                //201906211225:  only if this taggeted file has been updated we update the tags
                                                //Prevent any retry from catchUp marking a tagged  file with untag action.
                                                if (managedShare.VFileIdIndex.TryGetValue(vFile.InternalName, out serverVFile))
                                                {
                                                    if (serverVFile != null)
                                                    {
                                                        // The index entry takes the server's UploadName when
                                                        // it differs.
                                                        if (serverVFile.UploadName != dto.Data.ClientJournalEvent.RfVirtualFile.UploadName)
                                                        {
                                                            serverVFile.UploadName = dto.Data.ClientJournalEvent.RfVirtualFile.UploadName;
                                                        }

                                                        // Tick and UploadUrl are accepted only when the
                                                        // server's tick is exactly one more. For example,
                                                        // local 7 and server 8 update the entry; server 9
                                                        // leaves it as it was.
                                                        if (vFile.Tick + 1 == dto.Data.ClientJournalEvent.RfVirtualFile.Tick)
                                                        {
                                                            serverVFile.Tick = dto.Data.ClientJournalEvent.RfVirtualFile.Tick;
                                                            serverVFile.UploadUrl = dto.Data.ClientJournalEvent.RfVirtualFile.UploadUrl;
                                                        }
                                                        if (uploadfile != null) uploadfile.Uploading = false;
                                                    }
                                                }

                                                // Whenever the tick did not advance by exactly one,
                                                // a ResetJorunal event is queued so the item is
                                                // brought back in line with the server.
                                                if (vFile.Tick + 1 != dto.Data.ClientJournalEvent.RfVirtualFile.Tick)
                                                {
                                                    // This is a bit unexpected, but then we need to reupload, the file are not the same in Sandy as Tick is wrong and maybe UploadName os wrong.
                                                    // We can't really fix this (jet) ,as we can't break the que flow, bu we to get uploaded just the same, jsut maybe not upload so fast, (wrong upload oder)

                                                    // Small fix so the file is still beeing uploaded, until we have the next journal
                                                    managedShare.ClientJournalQueue.Add(new ClientJournalEvent() { ClientJournalEventType = ClientJournalEventType.ResetJorunal });
                                                }

                                                // The sent journal is removed with the flag set to
                                                // true, and the received code is passed as the
                                                // reason.
                                                RemoveFromManagerShare(managedShare, localJournal, true, dto.Code != null ? dto.Code.Value : 0);

                                                // The file has to be stored back in send-Que
                                                // Only when UploadName is the same in server as Client
                                                if (serverVFile != null && serverVFile.UploadName == dto.Data.ClientJournalEvent.RfVirtualFile.UploadName)
                                                {
                                                    managedShare.ClientJournalQueue.Add(dto.Data.ClientJournalEvent); // Full catchup, for  signalR resend
                                                }
                                                ///18-03-22
                                                reScan = true;
                                            }
                                        }
                                        else
                                        {
                                            // A success-type code with no returned journal is
                                            // logged, and the local journal is removed without
                                            // further handling.
                                            Log.LogError(MethodBase.GetCurrentMethod().DeclaringType.Assembly.GetName().Version.ToString(), "The return is null");
                                            RemoveFromManagerShare(managedShare, localJournal, false, dto.Code != null ? dto.Code.Value : 0);
                                        }
                                        break;

                                    default:
                                        Log.LogError(MethodBase.GetCurrentMethod().DeclaringType.Assembly.GetName().Version.ToString(), "FileResponseCode is unknown");
                                        // Unknown codes and a null Code throw here. The generic
                                        // inner catch logs the error and leaves the journal in the
                                        // queue.
                                        throw new Exception();
                                }

                                //Toast
                                if (dto.Data.ClientJournalEvent != null && dto.Data.ClientJournalEvent.ClientJournalEventType == ClientJournalEventType.Conflict)
                                {
                                    AddToastEventUi(new ToastEvent()
                                    {
                                        MessageId = "FILE510",
                                        ToastEventType = ToastEventType.GenericFile,
                                        HandleType = ToastHandleType.Remove
                                    }, vFile);
                                }
                            }
                            else
                            {
                                // If the file can't be found, in the file cache, then remove it,  this is for service restart jet????
                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Any, "Сan't find file in file cache, remove localJournal");
                                // A null reply removes the journal with NoRequest as the reason
                                // instead of retrying it.
                                RemoveFromManagerShare(managedShare, localJournal, false, FileResponseCode.NoRequest );
                            }

                            // Refreshes the share's items after any reply has been handled. Early
                            // returns and exceptions skip this refresh.
                            SendShareEventMessage(managedShare, ManagedShareEventType.RefreshAndReplaceItems);
                        }
                    }
                    catch (FailedTalkingToApi fta)
                    {
                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Any, "FailedTalkingToApi exception, add one minute to Journal, and try again: ");
                        // The journal stays queued and its JournalCreate moves one minute later
                        // than its current value.
                        localJournal.JournalCreate = localJournal.JournalCreate.AddMinutes(1);
                    }
                    catch (MissingCreateEvent mce)
                    {
                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Any, "MissingCreateEvent exception, change to create, set TransmitTimeout to now, and try again: ");
                        // The retry is allowed at once. The type change makes the next send go out
                        // as a Create, and the jev captured for this attempt stays as it was.
                        managedShare.TransmitTimeout = DateTime.Now;
                        localJournal.LocalJournalType = ClientJournalEventType.Create;
                    }
                    catch (InternalNameException ine)
                    {
                        Log.LogError(MethodBase.GetCurrentMethod().DeclaringType.Assembly.GetName().Version.ToString(), "Internalname the same, as parent name");

                        // Create and Update items are moved to the temporary folder with a toast
                        // before the journal is removed. Other types are only removed.
                        if (localJournal.LocalJournalType == ClientJournalEventType.Create || localJournal.LocalJournalType == ClientJournalEventType.Update)
                        {
                            ShowMoveFilesToTempToast(localJournal, null, managedShare, false);
                            MoveFileToTemporaryFolder(localJournal.vFile, managedShare);
                        }

                        // DeniedAccess is passed as the reason for every journal reaching this
                        // catch.
                        RemoveFromManagerShare(managedShare, localJournal, false, FileResponseCode.DeniedAccess);
                    }
                    catch (Exception e)
                    {
                        Log.LogException(MethodBase.GetCurrentMethod().DeclaringType.Assembly.GetName().Version.ToString(), e, "Sending local journal failed.");

                        // Transmit state is reset only when the queue is empty while a TransmitId
                        // is still set. Otherwise the journal stays queued for the next attempt.
                        if (managedShare.LocalClientJournals.Any() == false && string.IsNullOrEmpty(managedShare.TransmitId) == false)
                        {
                            // Reset the transmit status
                            managedShare.TransmitId = null;
                            managedShare.TransmitCounter = 0;
                            managedShare.TransmitTimeout = DateTime.MinValue;
                            managedShare.ShareChanged = true;
                            FilesystemChanged = true;
                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Any, "Transmit is on the share but none in the queue: " + e.Message);
                            SetMangedShareToDefaultView(managedShare, ManagedShareEventType.RefreshAndReplaceItems);
                        }
                        else
                        {
                            // No retry message is written when the network status is
                            // OfflinePowerline.
                            if (machineNetworkStatus != GeneralNetworkStatusCodes.OfflinePowerline)
                            {
                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Any, "Send failed: " + e);
                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Any, "About one minute it try again: ");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Catches failures outside the inner try, such as indexing an empty queue or
                    // the second trace call, and anything thrown inside the inner catch blocks.
                    Log.LogException(MethodBase.GetCurrentMethod().DeclaringType.Assembly.GetName().Version.ToString(), e, "Sending local journal failed.");

                    // While journals remain, the retry is pushed one minute out. With none left,
                    // the transmit fields are reset as in the inner catch.
                    if (managedShare.LocalClientJournals.Any() == true)
                    {
                        // Retry
                        managedShare.TransmitTimeout = DateTime.Now.AddMinutes(1);
                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Any, "Journal failed?" + e.Message);
                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Any, "Add one minute to TransmitTimeout, and try again: ");
                    }
                    else
                    {
                        // Reset the transmit status
                        managedShare.TransmitId = null;
                        managedShare.TransmitCounter = 0;
                        managedShare.TransmitTimeout = DateTime.MinValue;
                        managedShare.ShareChanged = true;
                        FilesystemChanged = true;
                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Any, "Transmit is on the share but none in the queue: " + e.Message);
                        SetMangedShareToDefaultView(managedShare, ManagedShareEventType.RefreshAndReplaceItems);
                    }
                }
            }
        }
    }
}
