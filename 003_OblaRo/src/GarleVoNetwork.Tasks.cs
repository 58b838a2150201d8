/*
 * Runs the background loops that keep shares in step with the server: NetworkReciverTaskHandler2
 * applies incoming journals per share in strict tick order, UpdateSharesTaskHandler retries queued
 * catch-ups, DownloadTaskHandler fetches queued file content, NetworkTransmitTaskHandler sends
 * local journals one at a time per share, and CompileJournalsHandler runs queued actions. Each
 * loop polls the Stop flag and sleeps or waits on a wake-up collection between passes. A tick gap
 * puts a share and its related shares into _sharesMarkedForCatchup, which UpdateSharesTaskHandler
 * drains. UpdateVirtuelFile merges a remote file record into the local VirtualFile, relinks it in
 * the folder tree and clears local content when the upload changed.
 */
#region Imports

using Common;
using Common.Events;
using Common.Events.Messages;
using Foundation.Logging;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Newtonsoft.Json;
using OblaRo.DeviceId;
using OblaRo.Tracing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Windows;

#endregion Imports

namespace OblaRo
{
    public partial class GarleVo : IGarleVoEx
    {
        /// <summary>
        /// Merges the remote record rfVirtualFile into the local virtualFile. When the remote
        /// content differs, it first deletes the stale local copy. It then makes sure the parent
        /// exists in VFileIdIndex, attaches or moves the file under that parent, copies all
        /// metadata across and, when the upload name changed, resets the local state so the file
        /// counts as not downloaded. catchup suppresses the drive notification and folder path
        /// refresh. The method returns true on every path that does not throw.
        /// </summary>
        private bool UpdateVirtuelFile(VirtualFile virtualFile, RfVirtualFile rfVirtualFile, bool catchup, string originatorDevice)
        {
            // Holds the on-disk path of the local copy; it is set inside the delete loop and read
            // by its log message.
            string fullfilenameUpdateVF = "";
            // Only a file that is held locally and has content can have a stale copy to delete; a
            // zero-length or not yet downloaded file skips straight to relinking.
            if (virtualFile.Local && virtualFile.EndOfFile > 0)
            {
                if (virtualFile.UploadName != rfVirtualFile.UploadName)// Has the file changed
                {
                    // The three checks must all hold before deleting: a different upload name, a
                    // different tick, and a different hash or no remote hash at all. A matching
                    // hash keeps the local copy even when the upload name changed.
                    if (virtualFile.Tick != rfVirtualFile.Tick)
                    {
                        if (virtualFile.hash != rfVirtualFile.FilehHash || rfVirtualFile.FilehHash == null)
                        {
                            bool loop = true;
                            // The loop ends only when deletion succeeds or an unexpected error
                            // reaches the outer catch; a failed delete or a file still held open
                            // sleeps five seconds and tries again.
                            while (loop)  //wait till we find a state in that we delete the file
                            {

                                try
                                {
                                    // The entry is fetched again from VFileIdIndex on every pass.
                                    // If the key is missing, the current virtualFile is kept.
                                    VirtualFile indexedFile;
                                    // A key that is present but maps to null is treated the same
                                    // as a missing key.
                                    if (virtualFile.ManagedShare.VFileIdIndex.TryGetValue(rfVirtualFile.InternalName, out indexedFile) && indexedFile != null)
                                        virtualFile = indexedFile;

                                    if (!string.IsNullOrEmpty(virtualFile.DiskName))
                                    {
                                        FileStream fs = null;

                                        try
                                        {
                                            string tmpPath = GetVirtuelPath(virtualFile.Parent);

                                            // The open-file check is skipped when the change came
                                            // from this device, so a local edit does not wait on
                                            // its own handle.
                                            if (originatorDevice != _configurationManager.Configuration.OAuthDeviceId)
                                            {
                                                if (Helper.IsLegalPath(tmpPath))
                                                {
                                                    if (Helper.IsLegalName(virtualFile.PublicName))
                                                    {

                                                        tmpPath = GetVirtuelPath(virtualFile);

                                                        CoreTrace.TraceLegacyMessage(virtualFile, "Trying to check for open", tmpPath, LegacyTraceSeverity.Ts_30);
                                                        // The check runs only for a share with an ACL, a
                                                        // non-empty virtual path and a file without the
                                                        // ReadOnly attribute.
                                                        if (virtualFile.ManagedShare.ShareAcl.AclType != ACLType.None && !string.IsNullOrEmpty(tmpPath) && !virtualFile.Attributes.HasFlag(FileAttributes.ReadOnly))// the file have been updated, that the file isnt open for writing, and that we are not creator
                                                        {
                                                            // Opening with FileShare.None throws when any other
                                                            // handle on the file is open; that exception lands
                                                            // in the catch below, which turns on the conflict
                                                            // prompt and retries, so the delete waits until the
                                                            // user closes the file.
                                                            fs = new FileStream(_configurationManager.Configuration.DriveLetter + "\\" + tmpPath, FileMode.Open, FileAccess.Read, FileShare.None);
                                                            if (fs != null) fs.Close();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Error, "No delete the FileName is illigal: " + tmpPath);
                                                    }
                                                }
                                                else
                                                {
                                                    ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Error, "No delete the path is illigal: " + tmpPath);
                                                }
                                            }

                                            // FilePathD gives the backing file on disk, which is
                                            // what gets deleted, not the path on the virtual drive
                                            // checked above.
                                            fullfilenameUpdateVF = FilePathD(virtualFile, false);

                                            if (File.Exists(fullfilenameUpdateVF))
                                            {
                                                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Error, "Delete local file: " + fullfilenameUpdateVF);
                                                // The meta file is removed after the data file,
                                                // using the same path, so the two stay paired.
                                                File.Delete(fullfilenameUpdateVF);
                                                DeleteMetaFile(fullfilenameUpdateVF, virtualFile);
                                            }

                                            loop = false;
                                            // Success ends the loop and clears any conflict prompt
                                            // raised by an earlier failed pass.
                                            SignalConflictPromptToggle(virtualFile, rfVirtualFile, false);
                                        }
                                        catch (Exception ex)
                                        {
                                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Error, "Delete local file failed: " + ex.Message);
                                            LogShareDebug("DEL001 Delete failed: ", virtualFile.ManagedShare, true, Foundation.LogEntryType.Error);
                                            fs?.Close();
                                            // Shows the conflict prompt while the file stays
                                            // locked; the five-second sleep that follows is the
                                            // retry interval.
                                            SignalConflictPromptToggle(virtualFile, rfVirtualFile, true);
                                            Thread.Sleep(5000);
                                        }
                                        finally
                                        {
                                            // Closing again in finally covers an exception after
                                            // the stream opened but before the explicit Close.
                                            fs?.Close();
                                        }
                                    }
                                }
                                catch (Exception AEx)
                                {
                                    // Any error outside the inner try gives up on the delete for
                                    // good, clears the prompt and leaves the stale local copy in
                                    // place.
                                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, $"Error207: Cant delete local file {virtualFile.PublicName} - {virtualFile.InternalName}");
                                    loop = false;
                                    SignalConflictPromptToggle(virtualFile, rfVirtualFile, false);
                                    ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Error, "Delete local file failed 207");
                                }
                            }
                        }
                    }
                }
            }

            // An unknown parent, other than the share root, is added as a placeholder named
            // "Refreshing..." with ParrentId "DontKnow", so the index lookups below and in
            // UpdateParrentOnRename find an entry instead of throwing.
            if (!virtualFile.ManagedShare.VFileIdIndex.ContainsKey(rfVirtualFile.ParrentId))
            {
                if (rfVirtualFile.ParrentId != virtualFile.ManagedShare.ShareId)
                {
                    VirtualFile newVirtuelFile = new VirtualFile("Refreshing...")
                    {
                        ParrentId = "DontKnow",
                        InternalName = rfVirtualFile.ParrentId,
                        ManagedShare = virtualFile.ManagedShare
                    };
                    virtualFile.ManagedShare.VFileIdIndex.Add(newVirtuelFile.InternalName, newVirtuelFile);
                }

            }

            // A file not yet linked into the tree is attached either to the share's root Fileshare
            // or to a parent from the index.
            if (virtualFile.Parent == null)
            {
                if (rfVirtualFile.ParrentId == virtualFile.ManagedShare.ShareId)
                {
                    virtualFile.ManagedShare.Fileshare.AddFile(virtualFile);
                }
                else
                {
                    // A file whose own ParrentId is the placeholder marker "DontKnow" is attached
                    // to the parent named by the remote record instead.
                    if (virtualFile.ParrentId != "DontKnow")
                    {
                        virtualFile.Parent = virtualFile.ManagedShare.VFileIdIndex[virtualFile.ParrentId];
                    }
                    else
                    {
                        virtualFile.Parent = virtualFile.ManagedShare.VFileIdIndex[rfVirtualFile.ParrentId];
                    }
                    virtualFile.Parent.AddFile(virtualFile);
                }
            }

            // ParrentId is not changed here, so UpdateParrentOnRename below still sees the same
            // difference, breaks and relinks once more and then stores the new parent id.
            if (virtualFile.ParrentId != rfVirtualFile.ParrentId)
            {// We must have been moved, lets break the link between parent and child
                BreakParentLink(virtualFile);
                VirtualFile parent = virtualFile.ManagedShare.VFileIdIndex[rfVirtualFile.ParrentId];
                parent.AddFile(virtualFile);
            }

            // Clearing Local, LocalPos and DiskName marks the content as not downloaded; ItMine
            // and Deleted are reset so the new upload counts as a fresh remote file.
            if (virtualFile.UploadName != rfVirtualFile.UploadName) // We have, new content, lets queue a download
            {
                virtualFile.Local = false;
                virtualFile.LocalPos = 0;
                virtualFile.ItMine = false;
                virtualFile.Deleted = false;
                virtualFile.DiskName = "";
                virtualFile.UploadName = rfVirtualFile.UploadName;
            }

            UpdateParrentOnRename(virtualFile, rfVirtualFile.ParrentId); // For later use, inside method ..

            virtualFile.AllocationSize = rfVirtualFile.AllocationSize;
            virtualFile.ArchivedFullName = rfVirtualFile.ArchivedFullName;
            virtualFile.Attributes = rfVirtualFile.Attributes;
            virtualFile.CreationTime = rfVirtualFile.CreationTime;
            virtualFile.EndOfFile = rfVirtualFile.EndOfFile;
            virtualFile.LastAccessTime = rfVirtualFile.LastAccessTime;
            virtualFile.LastWriteTime = rfVirtualFile.LastWriteTime;
            // The MIME type comes from the remote name, so it matches the PublicName assigned on
            // the next line.
            virtualFile.Mime = GetMime(rfVirtualFile.PublicName);
            virtualFile.PublicName = rfVirtualFile.PublicName;
            virtualFile.UploadUrl = rfVirtualFile.UploadUrl;
            virtualFile.User = rfVirtualFile.User;
            virtualFile.Tick = rfVirtualFile.Tick;
            virtualFile.UploadName = rfVirtualFile.UploadName;
            UpdateFileLock(rfVirtualFile, virtualFile); // update the filelock indicator

            // Catch-up merges skip drive notifications, and zero-length entries never send code 3.
            if (!catchup && virtualFile.EndOfFile > 0)
                NotifyDriveFile(virtualFile, 3);

            // FolderPath depends on Parent, so it is refreshed only after all relinking above has
            // finished.
            if (!catchup)
                virtualFile.FolderPath = GetVirtuelPath(virtualFile.Parent);

            return true;
        }

        /// <summary>
        /// Handles at most one queued share every 15 seconds. A share whose CatchUp returns false
        /// goes back to the tail, so other queued shares get their turn before it is retried.
        /// </summary>
        private void UpdateSharesTaskHandler()
        {
            while (!Stop)
            {
                if (_sharesMarkedForCatchup.Count > 0)
                {
                    var managedShare = _sharesMarkedForCatchup.Dequeue();
                    if (!CatchUp(managedShare))
                        _sharesMarkedForCatchup.Enqueue(managedShare);
                }
                Thread.Sleep(15000);
            }
        }

        /// <summary>
        /// Handels incomming journals : Always running in a separate task
        /// </summary>
        public void NetworkReciverTaskHandler2()
        {
            try
            {
                bool BussyWithJournals = false;
                bool warning = false;
                string temporaryString = null;
                while (!Stop)
                {
                    // The lock is held for the whole pass, including the 30-second sleeps after a
                    // failed apply and the wait on RecieveSleep, so other code taking
                    // _signalrApplyLock is held off meanwhile.
                    lock (_signalrApplyLock)
                    {

                        try//for a true catchall
                        {
                            warning = false;
                            // The snapshot lets Shares change while this pass iterates.
                            ManagedShare[] msList = Shares.ToArray(); // We need to create a copy

                            foreach (ManagedShare managedShare in msList)
                            {
                                // The first sweep publishes the incoming state for every Idle
                                // share with waiting journals before any journal is applied.
                                if (managedShare.Status == ManagedShareStatusCodes.Idel && managedShare.ClientJournalQueue.Any()) // Heartbeat handle
                                {
                                    _eventPublisher.Publish(new SetShareStateMessage(managedShare.ShareId, true, ShareState.Incoming));
                                }
                            }

                            foreach (ManagedShare managedShare in msList)
                            {
                                if (managedShare.Status == ManagedShareStatusCodes.Active || managedShare.Status == ManagedShareStatusCodes.Idel)
                                {
                                    // A share waiting for a full catch-up is left alone; its
                                    // queued journals stay put until that finishes.
                                    if (managedShare.DoFullCathUp) continue;
                                    if (managedShare.ClientJournalQueue.Any())
                                    {
                                        managedShare.LastRecieve = DateTime.Now;
                                        if (!BussyWithJournals)
                                        {
                                            // Only the head of the queue is taken, which keeps
                                            // journals in arrival order; the rest wait for later
                                            // passes.
                                            ClientJournalEvent clientJournalEvent = managedShare.ClientJournalQueue[0];
                                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Error, "Journal Detected, Type:" + clientJournalEvent.ClientJournalEventType);
                                            var isTeam = managedShare.ShareType == ShareType.Team;

                                            // For team shares, a journal is dropped unless its
                                            // parent is another share, an index entry that is not
                                            // a "Refreshing..." placeholder, or this share's own
                                            // root. The list scan over VFileIdIndex.Values runs
                                            // once per journal.
                                            if (isTeam && clientJournalEvent.RfVirtualFile != null) 
                                            {
                                                var parrentIdManaged = msList.Any(s => s.InternalName == clientJournalEvent.RfVirtualFile.ParrentId);
                                                var parrentIdVirtual = managedShare.VFileIdIndex.Values.ToList().Find(p => p.InternalName == clientJournalEvent.RfVirtualFile.ParrentId);
                                                var vfParent = (parrentIdVirtual != null && parrentIdVirtual.PublicName != "Refreshing...") ||  managedShare.InternalName == clientJournalEvent.RfVirtualFile.ParrentId;
                                                if (!(parrentIdManaged || vfParent))
                                                { 
                                                    managedShare.ClientJournalQueue.Remove(clientJournalEvent); 
                                                    _eventPublisher.Publish(new SetShareStateMessage( 
                                                        managedShare.ShareId, false, ShareState.Incoming)); 
                                                    continue; 
                                                }
                                            }

                                            // Stays false until the journal has been applied and
                                            // removed; the catch block uses it to decide whether
                                            // the journal still has to be dropped.
                                            bool clientJournalRemoved = false; //Start with Assumption that the journal will fail
                                            try
                                            {
                                                if (IgnoreIncomming)
                                                {
                                                    managedShare.ClientJournalQueue.Remove(clientJournalEvent);
                                                    // With IgnoreIncomming set, the journal is discarded
                                                    // without applying it or advancing the tick.
                                                    continue;
                                                }
                                                if (clientJournalEvent.ClientJournalEventType == ClientJournalEventType.CatchUpNeeded)
                                                {
                                                    // A failed catch-up keeps the event at the head and
                                                    // sleeps 30 seconds while still holding the lock.
                                                    if (CatchUp(managedShare))
                                                    {
                                                        managedShare.ClientJournalQueue.Remove(clientJournalEvent);

                                                    }
                                                    else
                                                    {
                                                        Thread.Sleep(30000);
                                                    }

                                                    continue;
                                                }

                                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Error,
                                                    string.Format("Handling incomming Journal: {0} - {1}", clientJournalEvent.ClientJournalEventType, clientJournalEvent.RfVirtualFile.PublicName + ", ID: " + clientJournalEvent.RfVirtualFile.InternalName));
                                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Error, "Incomming Journal tick: " + clientJournalEvent.ShareTick + " - LastApplied tick: " + managedShare.LastApplyedJournalTick);
                                                // With LastApplyedJournalTick 41, a journal with
                                                // tick 42 is applied, tick 45 sends the share and
                                                // its related shares to catch-up, and tick 40 or 41
                                                // is removed as already applied.
                                                if (clientJournalEvent.ShareTick == managedShare.LastApplyedJournalTick + 1)
                                                {
                                                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Error, "We got the next one  clientJournalEvent.ShareTick == managedShare.LastApplyedJournalTick + 1");
                                                    // No toast is shown for journals made by this
                                                    // device; a null DisableIncomingFilesToasts counts
                                                    // as false, so toasts are shown.
                                                    bool showToast = clientJournalEvent.DeviceId != _deviceIdProvider.GetDeviceId() && !(_configurationManager.Configuration.DisableIncomingFilesToasts ?? false);

                                                    if (ApplyJournal2(managedShare, clientJournalEvent, showToast, false, isTeam))
                                                    {
                                                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Error, "Set lastapplied to clientjournal share tick(not mine). Last = " +
                                                            managedShare.LastApplyedJournalTick + " - journal: " + clientJournalEvent.ShareTick);
                                                        // The tick advances only after ApplyJournal2
                                                        // succeeds, so a failed journal keeps its place and
                                                        // is retried next pass.
                                                        managedShare.LastApplyedJournalTick = clientJournalEvent.ShareTick;
                                                        CheckIsSubShareApplyJournal(managedShare, clientJournalEvent);
                                                        try
                                                        {
                                                            managedShare.ClientJournalQueue.Remove(clientJournalEvent);
                                                        }
                                                        catch (Exception AEx)
                                                        {
                                                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Error, "Remove of the Journal from the In queue failed: " + AEx.Message);
                                                        }
                                                        clientJournalRemoved = true; //Remove the default failed assumtion and claim sucsess
                                                        SendShareEventMessage(managedShare, ManagedShareEventType.LastRecieveChanged);
                                                        // These flags tell other code that the share and the
                                                        // file system changed.
                                                        managedShare.ShareChanged = true;

                                                        FilesystemChanged = true;

                                                        //Resolve Conflicts
                                                        if (clientJournalEvent.ClientJournalEventType != ClientJournalEventType.RenameComplete)
                                                        {
                                                            RemoveConflictFile(managedShare, clientJournalEvent.RfVirtualFile.InternalName);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A failed apply leaves the journal at the head; the
                                                        // sleep spaces out retries.
                                                        Thread.Sleep(30000); //We are blocked, wait before trying again
                                                    }
                                                }
                                                else
                                                {
                                                    if (clientJournalEvent.ShareTick > managedShare.LastApplyedJournalTick)
                                                    {
                                                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Error,
                                                            "Missing journals , start catchup, Last = " + managedShare.LastApplyedJournalTick + " - journal: " +
                                                                                                           clientJournalEvent.ShareTick);
                                                        CatchupShareBranch(managedShare, clientJournalEvent);
                                                    }
                                                    else
                                                        managedShare.ClientJournalQueue.Remove(clientJournalEvent); //Already Applied
                                                }

                                                // Setting warning skips the wait at the end of the
                                                // pass, so queued journals are worked on without
                                                // delay.
                                                if (managedShare.ClientJournalQueue.Count > 0)
                                                {
                                                    warning = true;
                                                    Log.LogInfo("Still : {0} to go...", managedShare.ClientJournalQueue.Count);
                                                }
                                            }
                                            catch (Exception AEx)
                                            {
                                                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, "");
                                                // A journal that threw before it was removed is
                                                // dropped, so one bad event cannot block the queue
                                                // forever.
                                                if (!clientJournalRemoved)
                                                {
                                                    Log.LogError("Event not added:{0} {1} {2}", managedShare.ShareName, clientJournalEvent.RfVirtualFile?.PublicName, clientJournalEvent.ClientJournalEventType);

                                                    managedShare.ClientJournalQueue.Remove(clientJournalEvent);
                                                }
                                            }

                                        }
                                    }
                                    else
                                    { //Status Control of Idle, an who is valid for new transmits
                                        // When the queue is empty, an Idle share that received
                                        // something within the last ten minutes becomes Active;
                                        // for example, five minutes after LastRecieve an Idle
                                        // share turns Active.
                                        if (managedShare.LastRecieve.AddMinutes(10) < DateTime.Now)
                                        {
                                            if (managedShare.Status == ManagedShareStatusCodes.Unknown)
                                                managedShare.Status = ManagedShareStatusCodes.Idel;
                                        }
                                        else
                                            if (managedShare.Status == ManagedShareStatusCodes.Idel)
                                            managedShare.Status = ManagedShareStatusCodes.Active;

                                        // The incoming state is cleared for every share whose
                                        // queue was empty this pass.
                                        _eventPublisher.Publish(new SetShareStateMessage(managedShare.ShareId, false, ShareState.Incoming));
                                    }
                                }
                            }
                            if (!warning)
                            {
                                RecieveSleep.TryTake(out temporaryString, 30000);
                            }
                        }
                        catch (Exception AEx)
                        {
                            // This catch keeps the loop running after any error in a pass; the
                            // outer catch ends the handler.
                            Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, "");
                        }
                    }
                }
            }
            catch (Exception AEx)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, "NetworkReciverTaskHandler2 general exception");
            }
        }

        /// <summary>
        /// Catches up the share itself, its child shares, its parent share and shares with the same
        /// parent, and removes the triggering journal from each of their queues.
        /// </summary>
        private void CatchupShareBranch(ManagedShare managedShare, ClientJournalEvent clientJournalEvent)
        {
            var shares = Shares.Where(s => s.ShareId == managedShare.ShareId || s.ParentShareId == managedShare.ShareId || s.ShareId == managedShare.ParentShareId || s.ParentShareId == managedShare.ParentShareId);

            foreach (var share in shares)
            {
                CatchupAndCancelJournal(share, clientJournalEvent);
            }
        }

        /// <summary>
        /// Queues the share for catch-up at most once and removes the journal from the share's
        /// queue. A failure to remove is only logged. Any other error sets the share Active and is
        /// logged.
        /// </summary>
        private void CatchupAndCancelJournal(ManagedShare managedShare, ClientJournalEvent clientJournalEvent)
        {
            try
            {
                if (!_sharesMarkedForCatchup.Contains(managedShare))
                {
                    _sharesMarkedForCatchup.Enqueue(managedShare);
                }
                try
                {
                    managedShare.ClientJournalQueue.Remove(clientJournalEvent);
                }
                catch (Exception AEx)
                {
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Error, "Remove of the Catchup from the In queue failed: " + AEx.Message);
                }
            }
            catch (Exception AEx)
            {
                managedShare.Status = ManagedShareStatusCodes.Active;
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, "Catchup failed, creating a new catchup..");
            }
        }

        /// <summary>
        /// Records internalName as a conflict once per share and raises ConflictEvent with true
        /// only for a newly added id and only while not stopping.
        /// </summary>
        private void AddConflictFile(ManagedShare managedShare, string internalName)
        {
            try
            {
                if (!managedShare.ConflictInternalId.Contains(internalName))
                {
                    managedShare.ConflictInternalId.Add(internalName);
                    if (ConflictEvent != null && !Stop)
                    {
                        ConflictEvent?.Invoke(managedShare, internalName, true); //ConflictPromptShow in GarleVo
                    }
                }
            }
            catch (Exception AEx)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, "Fail Conflict remove.");
                return;
            }
        }

        /// <summary>
        /// Remove a single marking for a share that we have a conflict
        /// </summary>
        /// <param name="managedShare"></param>
        /// <param name="internalName"></param>
        private void RemoveConflictFile(ManagedShare managedShare, string internalName)
        {
            try
            {
                if (managedShare.ConflictInternalId.Contains(internalName))
                {
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Error, "Remove a conflict");

                    managedShare.ConflictInternalId.Remove(internalName);
                    if (ConflictEvent != null && !Stop)
                    {
                        ConflictEvent?.Invoke(managedShare, internalName, false); //ConflictPromptShow in GarleVo
                    }
                }
            }
            catch (Exception AEx)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, "Fail Conflict remove");
                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Error, "Fail Conflict remove");
                return;
            }
        }

        /// <summary>
        /// Acts only when the stored ParrentId differs from parentId. It first walks up the current
        /// parent chain to the entry whose ParrentId is "Root", filling any missing Parent links
        /// from VFileIdIndex and building the path on the way; a missing parent stops the walk. It
        /// then moves the file under the new parent, stores the new id and sends drive notification
        /// 1.
        /// </summary>
        private void UpdateParrentOnRename(VirtualFile localVirtuelFile, string parentId)
        {
            VirtualFile tph = null;

            if (localVirtuelFile.ParrentId != parentId)
            {
                VirtualFile wlp = localVirtuelFile;
                string NewPath = wlp.PublicName;
                // For a.txt under Docs under Work, where Work's ParrentId is "Root", NewPath
                // becomes Docs\a.txt and then Work\Docs\a.txt before the walk stops.
                while (wlp.ParrentId != "Root")
                {
                    if (wlp.Parent == null)
                    {
                        if (localVirtuelFile.ManagedShare.VFileIdIndex.ContainsKey(wlp.ParrentId))
                        {
                            wlp.Parent = localVirtuelFile.ManagedShare.VFileIdIndex[wlp.ParrentId];
                            Log.LogError(Assembly.GetExecutingAssembly().GetName().Version.ToString(), "Parent added?");
                        }
                        else
                        {
                            Log.LogError(Assembly.GetExecutingAssembly().GetName().Version.ToString(), "Parent missing?");
                            break;
                        }
                    }
                    wlp = wlp.Parent;
                    NewPath = Path.Combine(wlp.PublicName, NewPath);
                }
                BreakParentLink(localVirtuelFile);
                // The index lookup throws for an unknown parentId; UpdateVirtuelFile adds a
                // placeholder beforehand for that case.
                tph = localVirtuelFile.ManagedShare.VFileIdIndex[parentId];
                tph.AddFile(localVirtuelFile);
                localVirtuelFile.ParrentId = parentId;
                NotifyDriveFile(localVirtuelFile, 1);
            }
        }

        /// <summary>
        /// Downloads the head of the share's DownloadList and removes it from the list whether or
        /// not the download worked. DownloadInProgress is set for the duration, so
        /// DownloadTaskHandler starts no other download. Zero-length entries count as done without
        /// a download; desktop.ini is marked local but skips the success updates.
        /// </summary>
        private void StartDownloadFromQueue(ManagedShare managedShare)
        {
            try
            {
                DownloadInProgress = true;
                VirtualFile virtualFile = managedShare.DownloadList[0];

                // Starts true, so a zero-length entry, which skips the download, still takes the
                // success path below.
                bool Success = true;

                //Forsaker ved directory og metadata filer
                if (virtualFile.EndOfFile != 0 && virtualFile?.PublicName != "desktop.ini")
                {
                    try
                    {
                        Success = StartSynchDownload(virtualFile, managedShare);
                    }
                    catch (Exception AEx)
                    {
                        Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, $"Exception outside StartSynchDownload for {virtualFile.PublicName}");
                        Success = false;
                    }
                }

                if ((virtualFile?.PublicName) == "desktop.ini")
                {
                    virtualFile.Local = true;
                    // desktop.ini is marked Local but kept off the success path, so its date,
                    // attributes and notification are left alone.
                    Success = false;
                    managedShare.Downloadtotal = 0;
                }

                if (Success)
                {
                    virtualFile.LocalDate = DateTime.Now;
                    virtualFile.Local = true;
                    // Clearing Offline marks the content as present locally.
                    virtualFile.Attributes = virtualFile.Attributes & ~FileAttributes.Offline;
                    if (virtualFile.Sync == SyncType.Uploading)
                    {
                        virtualFile.Sync = SyncType.Idle;
                    }
                    NotifyDriveFile(virtualFile, 4);
                    managedShare.Downloadtotal = 0;
                    // Both flags are set only when FilesystemChanged was not already set.
                    if (!FilesystemChanged)
                    {
                        FilesystemChanged = true;
                        managedShare.ShareChanged = true;
                    }
                }
                managedShare.DownloadList.Remove(virtualFile);

                // A file marked deleted while it was downloading has its local files removed right
                // away.
                if (virtualFile.Deleted)
                {
                    DeleteLocalFiles(virtualFile);
                }
            }
            catch (Exception AEx)
            {
                LogSpaceManagerDebug("Error processing download queue", AEx.Message, true, Foundation.LogEntryType.Error);
            }

            // These run after the catch as well, so a failed download still releases
            // DownloadInProgress and reports progress.
            DownloadInProgress = false;
            SignalIdleDownload(managedShare.ShareId, false);
            SendShareEventMessage(managedShare, ManagedShareEventType.CategoryProgress);
        }

        /// <summary>
        /// Each pass downloads one queued file for each Active share, provided none is already in
        /// progress. After a pass that downloaded something the loop goes straight on; otherwise it
        /// sets DownloadIdel and waits up to 20 seconds on IdleDownload, which another thread can
        /// end early.
        /// </summary>
        public void DownloadTaskHandler()
        {
            string tempString = null;
            while (!Stop)
            {
                bool folderWithoutFilesOrFilename = false;
                try
                {
                    if (machineNetworkStatus == GeneralNetworkStatusCodes.Offline)
                    {
                        Log.LogInfo("SMN101 Download paused: MachineNetworkStatus Offline");
                        // Going offline returns from the handler, ending this loop rather than
                        // waiting.
                        return;
                    }
                    if (!PauseTransmit)
                    {
                        foreach (ManagedShare share in Shares)
                        {
                            if (share.Status == ManagedShareStatusCodes.Active)
                            {
                                if (!DownloadInProgress)
                                {
                                    if (share.DownloadList.Count > 0)
                                    {
                                        SendShareEventMessage(share, ManagedShareEventType.LastRecieveChanged);
                                        StartDownloadFromQueue(share);
                                        SendShareEventMessage(share, ManagedShareEventType.LastRecieveChanged);
                                        // Set whenever a download ran, so the next pass starts
                                        // without the idle wait.
                                        folderWithoutFilesOrFilename = true;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception AEx)
                {
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, "DownloadTaskHandler() error");
                }
                if (!folderWithoutFilesOrFilename)
                {
                    DownloadIdel = true;
                    IdleDownload.TryTake(out tempString, 20000);
                    DownloadIdel = false;
                }
            }
        }

        /// <summary>
        /// Sends local journals to the server, one in flight per share, tracked by
        /// share.TransmitId. A share with no TransmitId gets its head journal sent under a new
        /// GUID; a share with a TransmitId is resent once TransmitTimeout has passed. Adding "Go
        /// Again" to TransmitSleep wakes the next pass, and the thread runs at below-normal
        /// priority until the handler ends.
        /// </summary>
        private void NetworkTransmitTaskHandler()
        {
            try
            {
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; //settings the priority to high, will only cuase issues with focus

                DateTime BigVolume = DateTime.Now; // check for store things, that maybe should be moved, to not put stress on the disk

                string TemporaryString = null;
                bool TotalStatus = false;
                while (!Stop) // Until we are asked to halt, we will loop...
                {
                    // BigVolume marks the start of this pass; only journals created before it are
                    // sent, so a journal still being written waits at least one pass.
                    BigVolume = DateTime.Now;
                    try
                    {
                        int totalToUpload = calculateTotalUpload();
                        // Uploads wait while _compileJournalsQueue has actions, so journals being
                        // compiled are finished before sending starts.
                        if (totalToUpload > 0 && _compileJournalsQueue.Count == 0)
                        {
                            TotalStatus = false;
                            #region Calculate total workload
                            _eventPublisher.Publish(new NetworkTransmitMessage(true, totalToUpload));

                            #endregion Calculate total workload

                            if (!PauseTransmit)
                            {
                                foreach (ManagedShare share in Shares)
                                {
                                    if (machineNetworkStatus == GeneralNetworkStatusCodes.Offline)
                                    {
                                        Log.LogInfo("SMN101 Upload task interrupted, MachineNetworkStatus offline");
                                        return;
                                    }
                                    
                                    if (share.Status == ManagedShareStatusCodes.Active && !share.DoFullCathUp)
                                    {
                                        // An empty TransmitId means nothing is in flight for this
                                        // share, so a new journal can start.
                                        if (string.IsNullOrEmpty(share.TransmitId))
                                        {
                                            if (share.LocalClientJournals.Count > 0)
                                            {
                                                if (blnPauseUpload)
                                                {
                                                    // Polls every 100 ms while uploads are paused,
                                                    // logging the pause once until it ends.
                                                    while (blnPauseUpload)
                                                    {
                                                        if (blnPauseUpload && !blnPauseLog)
                                                        {
                                                            Log.LogInfo("QUP001 UploadQue paused");
                                                            blnPauseLog = true;
                                                        }
                                                        Helper.DelayForMiliseconds(100);
                                                    }
                                                    blnPauseLog = false;
                                                }
                                                try
                                                {
                                                    // A locked head file is moved behind others when
                                                    // unlocked files are queued, and a file still being
                                                    // edited is moved behind others when more than one
                                                    // journal is queued.
                                                    if ((share.LocalClientJournals[0].vFile.IsFileLocked &&
                                                       AreThereUnlokedFilesInQue(share, share.LocalClientJournals[0].vFile)) || 
                                                        (share.LocalClientJournals.Count > 1 && share.LocalClientJournals[0].vFile.IsEditing)) 
                                                    {
                                                        MoveFilesJournalsToEndOfQueue(share, share.LocalClientJournals[0].vFile);
                                                    }
                                                    LocalJournal temporaryVariable = share.LocalClientJournals[0];
                                                    if (temporaryVariable.JournalCreate < BigVolume)
                                                    {
                                                        lock (share.LocalClientJournalSync)
                                                        {
                                                            if (temporaryVariable.LocalJournalType == ClientJournalEventType.Create)
                                                            {
                                                                // A Create journal without an upload name is dropped
                                                                // and its transfer session cancelled, then the loop
                                                                // moves on to the next share.
                                                                if (string.IsNullOrEmpty(temporaryVariable.vFile.UploadName))
                                                                {
                                                                    Log.LogError("Missing file upload name in journal ({0} created {1}). Affecting : {2} ({3})", Assembly.GetExecutingAssembly().GetName().Version.ToString(), temporaryVariable.LocalJournalType, temporaryVariable.JournalCreate, temporaryVariable.vFile.PublicName, temporaryVariable.vFile.InternalName);
                                                                    LogCancelPendingTransferSessionEvent(temporaryVariable.vFile, temporaryVariable.LocalJournalType, "Dropping corrupt journal");
                                                                    share.LocalClientJournals.RemoveAt(0);
                                                                    continue;
                                                                }
                                                            }
                                                            // The new TransmitId is also recorded on the file,
                                                            // and the journal is flagged as transmitting, under
                                                            // the share's journal lock.
                                                            share.TransmitId = Guid.NewGuid().ToString();
                                                            temporaryVariable.vFile.TransmitIdList.Add(share.TransmitId);
                                                            temporaryVariable.Transmitting = true;
                                                        }
                                                        SendLocalJournal2(share, null);
                                                        TransmitSleep.Add("Go Again");
                                                    }
                                                    else
                                                    {
                                                        // The head journal is too new for this pass, so the
                                                        // loop waits up to a second, then re-arms the
                                                        // wake-up.
                                                        TransmitSleep.TryTake(out TemporaryString, 1000);
                                                        TransmitSleep.Add("Go Again");
                                                    }
                                                }
                                                catch (Exception AEx)
                                                {
                                                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, "SMN503");
                                                    if (share.LocalClientJournals[0] == null)
                                                    {
                                                        share.LocalClientJournals.RemoveAt(0);
                                                        LogCancelPendingTransferSessionEvent(share.LocalClientJournals[0].vFile, share.LocalClientJournals[0].LocalJournalType, null);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A transmission that has outlived TransmitTimeout is
                                            // sent again under the same TransmitId.
                                            if (share.TransmitTimeout < BigVolume)
                                            {
                                                SendLocalJournal2(share, null);
                                                TransmitSleep.Add("Go Again");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        { //cleanup that should happend when queue is empty
                            // These flags reset only while nothing is waiting to upload.
                            _temporaryDirCreated = false;
                            _showToastOnce = false;
                        }

                        // TotalStatus makes the "done" message publish once per idle period; it
                        // resets whenever upload work appears.
                        if (!TotalStatus && totalToUpload == 0)
                        {
                            _eventPublisher.Publish(new NetworkTransmitMessage(false, 0));
                            TotalStatus = true;
                        }
                    }
                    catch (Exception AEx)
                    {
                        Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, "SMN101");
                    }
                    try
                    {
                        // Draining TransmitSleep down to one item merges several wake-ups into
                        // one; the final take then returns at once if a wake-up is left, or waits
                        // up to 10 seconds.
                        while (TransmitSleep.Count() > 1)
                        {
                            TransmitSleep.TryTake(out TemporaryString, 500);
                        }
                        TransmitSleep.TryTake(out TemporaryString, 10000);
                    }
                    catch (Exception AEx)
                    {
                        Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), AEx, "SMN111");
                    }
                }
            }
            finally
            {
                Thread.CurrentThread.Priority = ThreadPriority.Normal; //Back to normal
            }
        }

        /// <summary>
        /// Runs queued actions one at a time in queue order, and checks again after one second when
        /// the queue is empty.
        /// </summary>
        private void CompileJournalsHandler()
        {
            while (!Stop)
            {
                if (_compileJournalsQueue.Count > 0)
                {
                    var action = _compileJournalsQueue.Dequeue();
                    action();
                }
                else
                    Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Clears the given flags with a bitwise AND of their complement; ReadOnly|Hidden (3) minus
        /// Hidden (2) gives ReadOnly (1).
        /// </summary>
        private static FileAttributes RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {
            return attributes & ~attributesToRemove;
        }
    }
}
