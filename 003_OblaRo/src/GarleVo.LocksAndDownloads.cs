/*
 * Handles file locking against the server and the download of file contents from the gateway.
 * `SendFileLockToServer` sends a lock or unlock journal event under a fresh `TransmitId` held on
 * the share, then maps the response code to a `FileLockReturnType` and updates the file's lock
 * state and icon. For downloads, `DirectDownloadTaskHandler` loops until `Stop` and works on the
 * head of `DirectDownloadQueueList` through `DirectDownloadFile`. That method compares the on-disk
 * length with `EndOfFile` and calls `InternalDownloadFile` to stream the missing bytes from
 * `LocalPos` onward. `CancelDownload` flags the head item, and the streaming loop checks that flag
 * before each read. `ChunkReadDownload` fetches one byte range into a buffer, and
 * `StartDownloadFileCheckNewApi` wraps it to turn failures into negative codes.
 */
using Common;
using Common.Events;
using Common.Events.Messages;
using Common.Skinning;
using DataAccess.Interfaces;
using DataAccess.Models;
using Foundation;
using Foundation.Logging;
using GatewayConnect;
using Newtonsoft.Json;
using OblaRo.DeviceId;
using OblaRo.Tracing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;

namespace OblaRo
{
    /// <summary>
    /// manager of the RFSpace shares 
    /// </summary>
    public partial class GarleVo : IGarleVoEx, IGarleVo
    {
        /// <summary>
        /// Returns `UserOffline` or `ShareOffline` before anything is sent. Otherwise it sends a
        /// `LockFile` or `UnlockFile` event and returns one value per response code. A null
        /// response, an unknown code or any exception ends in `ProgramError`. The machine check
        /// comes first, so an offline machine reports `UserOffline` even when the share is also
        /// offline.
        /// </summary>
        public FileLockReturnType SendFileLockToServer(VirtualFile virtualFile, bool lockOrUnlock)
        {
            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information,
                    $"FILELOCK: Send file lock to server, lockOrUnlock = {lockOrUnlock}, FILE: {virtualFile.PublicName}");

            var fileJournalEvent = new FileJournalEvent();

            try
            {
                if (machineNetworkStatus == GeneralNetworkStatusCodes.Offline)
                {
                    return FileLockReturnType.UserOffline;
                }

                if (virtualFile.ManagedShare.Status == ManagedShareStatusCodes.Offline)
                {
                    return FileLockReturnType.ShareOffline;
                }

                fileJournalEvent.ClientJournalEventType = lockOrUnlock ? ClientJournalEventType.LockFile : ClientJournalEventType.UnlockFile;

                // The device id goes with the event, so the lock can be tied to this machine as
                // well as to the user.
                fileJournalEvent.DeviceId = _deviceIdProvider.GetDeviceId();

                // A new GUID is stored on the share and copied into the event. The share keeps it
                // only while the send runs: it is cleared after the call returns and in both catch
                // blocks.
                virtualFile.ManagedShare.TransmitId = Guid.NewGuid().ToString();

                fileJournalEvent.TransmitId = virtualFile.ManagedShare.TransmitId;

                var rfvirtualFile = new RfVirtualFile();

                // The mapper copies the local file's fields into the transport object. If that
                // leaves `ShareId` empty, the share's own id is used so the event is never sent
                // without one.
                Mapper.MapObjects(virtualFile, rfvirtualFile);

                if (string.IsNullOrEmpty(rfvirtualFile.ShareId))
                {
                    rfvirtualFile.ShareId = virtualFile.ManagedShare.ShareId;
                }

                fileJournalEvent.RfVirtualFile = rfvirtualFile;

                // This is a synchronous call. A null result skips the switch and reaches the
                // FLC002 log line and `ProgramError` below.
                var returnEvent = SendFileJournalEventNewApi(fileJournalEvent, virtualFile.ManagedShare);

                // The transmit id and timeout are reset on the normal path; both catch blocks
                // repeat this reset.
                virtualFile.ManagedShare.TransmitId = null;
                virtualFile.ManagedShare.TransmitTimeout = DateTime.MinValue;

                if (returnEvent != null)
                {
                    switch (returnEvent.Code)
                    {
                        case FileResponseCode.Success:
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information,
                                $"FILELOCK: success, lockOrUnlock = {lockOrUnlock}, FILE: {virtualFile.PublicName}");
                            // On success, `FileLock` comes from the journal event echoed back in
                            // `Data`. `IsFileLocked`, however, is set to the requested state and
                            // not read from that lock.
                            virtualFile.FileLock = returnEvent.Data.ClientJournalEvent.RfVirtualFile.FileLock;
                            virtualFile.IsFileLocked = lockOrUnlock;

                            ChangeFileLockIcon(virtualFile, lockOrUnlock);

                            // If the server returned no lock object, a placeholder from
                            // `MadeFileLockUnknow` is stored, so `FileLock` is non-null after
                            // every success.
                            if (virtualFile.FileLock == null)
                            {
                                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information,
                                  $"FILELOCK: NULL, lockOrUnlock = {lockOrUnlock}, FILE: {virtualFile.PublicName}");

                                virtualFile.FileLock = MadeFileLockUnknow();
                            }

                            return FileLockReturnType.Success;

                        case FileResponseCode.FileIsLocked:
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information,
                                $"FILELOCK: file is already locked, lockOrUnlock = {lockOrUnlock}, FILE: {virtualFile.PublicName}");

                            // Here the lock comes from the response itself, not from `Data`, with
                            // the same placeholder as fallback. The file is marked locked only
                            // when that lock reports `IsLocked`. Otherwise `IsFileLocked` keeps
                            // its old value, and `FileIsAlredyLocked` is returned either way.
                            virtualFile.FileLock = returnEvent.FileLock ?? MadeFileLockUnknow();

                            if (virtualFile.FileLock.IsLocked) //when lock failed since it already locked
                            {
                                virtualFile.IsFileLocked = true;
                                ChangeFileLockIcon(virtualFile, true);
                            }

                            return FileLockReturnType.FileIsAlredyLocked;

                        // All of these codes collapse into `ServerError`, with no log entry and no
                        // change to the file's lock fields.
                        case FileResponseCode.DeniedAccess:
                        case FileResponseCode.Conflict:
                        case FileResponseCode.Duplicate:
                        case FileResponseCode.NoRequest:
                        case FileResponseCode.NotYetImplemented:
                        case FileResponseCode.InsufficientData:
                        case FileResponseCode.AlreadyExist:
                        case FileResponseCode.EntityNotFound:
                        case FileResponseCode.ParentNotFound:
                        case FileResponseCode.JournalAlreadyExists:
                        case FileResponseCode.MissingCreateEvent:
                            return FileLockReturnType.ServerError;
                        case FileResponseCode.FailedTalkingToServer:
                            return FileLockReturnType.FailedTalkingToServer;

                        // The file is marked unlocked and given a `FileLock` whose `LockedBy` is
                        // the fixed marker string below, so later code can recognise this case by
                        // that value.
                        case FileResponseCode.OneFileLockHack:
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information,
                                $"FILELOCK: FLC002 disable, ONE domain , FILE: {virtualFile.PublicName}");

                            virtualFile.IsFileLocked = false;
                            virtualFile.FileLock = new FileLock { LockedBy = "one.hack.one" };
                            return FileLockReturnType.OneFileLockHack;

                        // An unknown code is logged and breaks out of the switch. It then reaches
                        // the log line below and returns `ProgramError`.
                        default:
                            Log.LogError(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                                "FileResponseCode is unknown");
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information,
                                $"FILELOCK: FLC001 fail, FileResponseCode is unknown, FILE: {virtualFile.PublicName}");
                            break;
                    }
                }

                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information,
                  $"FILELOCK:FLC002 fail  returnEvent is null, FILE: {virtualFile.PublicName}");
            }
            catch (InternalNameException)
            {
                // The transmit id is cleared here too, so a failed send does not leave the share
                // holding a stale id.
                virtualFile.ManagedShare.TransmitId = null;
                virtualFile.ManagedShare.TransmitTimeout = DateTime.MinValue;

                Log.LogError(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                    "FILELOCK:Internalname the same as parent name");
            }
            catch (Exception e)
            {
                // This is the same reset as in the catch above, for any other exception. The
                // exception message goes to the share log, and the method falls through to
                // `ProgramError`.
                virtualFile.ManagedShare.TransmitId = null;
                virtualFile.ManagedShare.TransmitTimeout = DateTime.MinValue;

                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information,
                  $"FILELOCK:FLC003 fail, e : {e.Message}, FILE: {virtualFile.PublicName}");
            }

            return FileLockReturnType.ProgramError;

        }

        /// <summary>
        /// Copies the server's lock state onto the local file and sets or removes the device
        /// attribute to match. A null `FileLock` is treated as unlocked: the attribute is removed,
        /// but `IsFileLocked` and `FileLock` keep their old values.
        /// </summary>
        private void UpdateFileLock(RfVirtualFile rfVirtualFile, VirtualFile virtualFile)
        {
            if (rfVirtualFile.FileLock != null)
            {
                virtualFile.IsFileLocked = rfVirtualFile.FileLock.IsLocked;
                virtualFile.FileLock = rfVirtualFile.FileLock;

                if (virtualFile.IsFileLocked)
                    SetDeviceAttribute(virtualFile, false);
                else
                    RemoveDeviceAttribute(virtualFile, false);
            }
            else
                RemoveDeviceAttribute(virtualFile, false);
        }

        /// <summary>
        /// Builds one disk-level share log line for a lock change. Every type other than `LockFile`
        /// is labelled `UnlockFile`. Any exception, such as a `NullReferenceException` from a null
        /// `fileLock`, is swallowed so logging cannot break the caller.
        /// </summary>
        private void LogLockSignalRMessage(VirtualFile virtualFile, ClientJournalEventType type, FileLock fileLock)
        {
            try
            {
                string lck = type == ClientJournalEventType.LockFile ? "LockFile" : "UnlockFile";

                string logMessage =
                    "SIGNAL R FileLock: " +
                    $"File: '{virtualFile.PublicName}'; " +
                    $"Type :{lck}; " +
                    $"LockedBy: {fileLock.LockedBy}; " +
                    $"DeviceId: {fileLock.DeviceId}; " +
                    $"UploadName: {virtualFile.InternalName}";

                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.LoggingDisk, logMessage);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// check if we need to recheck download 
        /// </summary>
        public int StartDownloadFileCheckNewApi(VirtualFile virtualFile, ManagedShare managedShare, long pos, long chunk)
        { 
            // Returns the number of bytes read on success. A status of 542 returns -1, and a 404
            // or any other failure returns -100. `ChunkReadDownload` stops once the buffer is
            // full, so a success never exceeds `chunk`.
            int result = 0;
            try
            {
                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Debug,
                    "ClearCache - Start DownloadFileCheckNewApi");
                // Reads the range from `pos` to `pos + chunk` into a new buffer of `chunk` bytes;
                // the data itself is discarded and only the count is kept.
                result = ChunkReadDownload(virtualFile, pos, pos + chunk, new byte[chunk]);
                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Debug,
                    "ClearCache - End DownloadFileCheckNewApi,  result:" + result);
                return result;
            }
            catch (WebException d)
            {
                // `Response` is null when the failure happened before any HTTP reply arrived, such
                // as a connection error. In that case only the DFCH202 log runs, and the result is
                // -100.
                HttpWebResponse httpResponse = d.Response as HttpWebResponse;
                string body = "";
                if (httpResponse != null)
                {
                    body = $"response.StatusCode:{httpResponse.StatusCode} response.StatusDescription:{httpResponse.StatusDescription} ";
                    ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Debug,
                            "DFCH201 Check failed " + body + " Vfil: " + virtualFile.PublicName);

                    // Status 542 is checked before the 404 case and is the only way to get -1, so
                    // callers can tell it apart from every other failure.
                    if (httpResponse.StatusCode == (HttpStatusCode)542)
                    {
                        return -1;
                    }

                    // A protocol-error 404 returns -100, the same value as the general fallback
                    // below, so the two cannot be told apart by the returned number.
                    if (d.Status == WebExceptionStatus.ProtocolError)
                    {
                        var resp = d.Response as HttpWebResponse;
                        if (resp.StatusCode == HttpStatusCode.NotFound)
                        {
                            return -100; // file not found
                        }
                    }
                }

                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Debug,
                        "DFCH202 Check failed " + d.Message + " Vfil: " + virtualFile.PublicName);
                return -100;
            }
            catch (Exception de)
            {
                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Debug,
                        "DFCH203 " + de.Message + " Vfil: " + virtualFile.PublicName);
                return -100;
            }
        }

        /// <summary>
        ///thread called by main  
        /// </summary>
        public void DirectDownloadTaskHandler()
        {
            // Runs until `Stop` is set. Each pass waits up to 4000 ms on `DirectDownloadQueue` and
            // then handles only the head of `DirectDownloadQueueList`. The value taken from the
            // queue is not used, so the queue works only as a wake-up signal and the list holds
            // the actual work.
            Log.LogInfo("DirectDownload Queue Started");
            VirtualFile virtualFile = null;

            while (!Stop)
            {
                try
                {
                    CoreTrace.TraceLegacyMessage(null,
                        "DirectFileDownload of file ",
                        "LOOPED: ", LegacyTraceSeverity.Ts_15);

                    string absoluteUploadName = null; // to make backward compatibility with old app need download queue
                    DirectDownloadQueue.TryTake(out absoluteUploadName, 4000); // wait for new downloads if there is none

                    // The variable is reset each pass, so the outer catch traces this pass's head
                    // item or an empty placeholder, never the previous file.
                    virtualFile = new VirtualFile();

                    if (DirectDownloadQueueList.Any())
                    {
                        try
                        {
                            virtualFile = DirectDownloadQueueList[0];

                            // Only files on a `GatewayConnector` share are downloaded. Other items
                            // are still removed from the list below without any download.
                            // `LocalDate` is stamped only when the download was not cancelled.
                            if (virtualFile.ManagedShare.GatewayConnector is GatewayConnector)
                            {
                                DirectDownloadFile(virtualFile);

                                if (!virtualFile.CancelDownload)
                                {
                                    virtualFile.LocalDate = DateTime.Now;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // After a failure the file's local state is reset, so the next request
                            // for it starts from byte 0.
                            if (virtualFile != null)
                            {
                                virtualFile.LocalPos = 0;
                                virtualFile.Local = false;
                            }

                            CoreTrace.TraceLegacyMessage(virtualFile,
                                "DirectFileDownload of file ",
                                "Failed: " + e.Message, LegacyTraceSeverity.Ts_99);
                            Log.LogException(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, "DirectDownload100");
                        }

                        // The head is removed whether the download succeeded, failed or was
                        // cancelled. On cancel the flag is also cleared, so the same `VirtualFile`
                        // can be downloaded again later.
                        if (!virtualFile.CancelDownload)
                        {
                            DirectDownloadQueueList.RemoveAt(0);
                        }
                        else
                        {
                            // just remove current download #KP-2483
                            DirectDownloadQueueList.RemoveAt(0);
                            virtualFile.CancelDownload = false;
                        }
                    }
                }
                catch (Exception de)
                {
                    CoreTrace.TraceLegacyMessage(virtualFile,
                        "DirectFileDownload of file loop ",
                        "Failed: " + de.Message, LegacyTraceSeverity.Ts_99);
                    Log.LogException(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), de, "DirectDownload100.3");
                }
            }

            Log.LogInfo("DirectDownload Queue Stopped");

        }
        /// <summary>
        /// Sums the counts of `LocalClientJournals` over all shares. A null collection counts as 0,
        /// and a null `Shares` returns 0. For example, shares holding 3, 0 and null journals give
        /// 3.
        /// </summary>
        public int calculateTotalUpload()
        {
            int totalUploads = 0;
            if (Shares == null) return totalUploads;

            foreach (ManagedShare share in Shares)
            {
                int localClientJournals = share.LocalClientJournals?.Count ?? 0;
                totalUploads += localClientJournals;
            }

            return totalUploads;
        }

        /// <summary>
        /// the actual downloading
        /// </summary>
        /// <param name="virtualFile"> the file to download</param>
        public void DirectDownloadFile(VirtualFile virtualFile)
        {
            try
            {
                // A null `UploadName` aborts with a -1 toast. Because null returns here, the
                // `IsNullOrEmpty` test below falls back to `InternalName` only when `UploadName`
                // is the empty string.
                if (virtualFile.UploadName == null)
                {
                    ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information,
                        "ERROR No upload name but download requested");
                    PublishFileProgressToastEvent(FileToastEventType.System, -1, "");
                    return;
                }

                CoreTrace.TraceLegacyMessage(virtualFile,
                    "DirectFileDownload of file Start", "", LegacyTraceSeverity.Ts_15);

                if (string.IsNullOrEmpty(virtualFile.DiskName))
                {
                    if (string.IsNullOrEmpty(virtualFile.UploadName))
                    {
                        virtualFile.DiskName = virtualFile.InternalName;
                    }
                    else
                    {
                        virtualFile.DiskName = virtualFile.UploadName;
                    }
                }

                // This is the local path the download is written to; `InternalDownloadFile`
                // resolves the same path with the same `FilePathD` call.
                string fullname = FilePathD(virtualFile, true);

                // A complete copy already on disk, with length equal to `EndOfFile`, is marked
                // local and the Offline attribute is cleared, so the network step below is
                // skipped.
                if (File.Exists(fullname))
                {
                    FileInfo fi = new FileInfo(fullname);

                    if (fi.Length == virtualFile.EndOfFile) //se fino in fondo &End of file
                    {
                        virtualFile.Local = true;
                        virtualFile.LocalPos = virtualFile.EndOfFile;
                        virtualFile.Attributes &= ~FileAttributes.Offline;

                        FilesystemChanged = true;
                        CoreTrace.TraceLegacyMessage(virtualFile,
                            "DirectFileDownload of file", "File was already here",
                            LegacyTraceSeverity.Ts_15);
                    }
                }

                double procentD = 0;

                // For a file that is not yet local, the share is marked as syncing, a session
                // start is pushed and a 0% toast is shown before streaming. `procentD` receives
                // the percentage reached if the user cancels.
                if (!virtualFile.Local)
                {
                    _eventPublisher.Publish(new SetShareStateMessage(virtualFile.ShareId, true, ShareState.SyncingNow));

                    LogSessionDownloadStart(virtualFile);
                    PublishFileProgressToastEvent(FileToastEventType.System, 0, virtualFile.PublicName);
                    InternalDownloadFile(virtualFile, ref procentD);
                }

                // The on-disk length decides the outcome. If it equals `EndOfFile`, the file is
                // complete and gets a metadata file. If the download was cancelled, the partial
                // file is deleted. Otherwise the partial file is kept, and every branch clears the
                // syncing state and ends the session.
                if (File.Exists(fullname))
                {
                    CoreTrace.TraceLegacyMessage(virtualFile,
                        "DirectFileDownload of file", "File is here.", LegacyTraceSeverity.Ts_15);
                    FileInfo fi = new FileInfo(fullname);
                    if (fi.Length == virtualFile.EndOfFile) //if download done
                    {
                        virtualFile.Local = true;
                        virtualFile.LocalPos = virtualFile.EndOfFile;
                        virtualFile.Attributes &= ~FileAttributes.Offline;
                        FilesystemChanged = true;
                        CoreTrace.TraceLegacyMessage(virtualFile, "DirectFileDownload of file",
                            "All good", LegacyTraceSeverity.Ts_15);
                        CreateMetaDataFile(fullname, virtualFile);

                        CoreTrace.TraceLegacyMessage(virtualFile, "DirectFileOK", "", LegacyTraceSeverity.Ts_5);
                        PublishFileProgressToastEvent(FileToastEventType.System, 100, "");


                        _eventPublisher.Publish(new SetShareStateMessage(virtualFile.ShareId, false, ShareState.SyncingNow));
                        LogSessionDownloadEnd(virtualFile);
                    }
                    else
                    {
                        if (virtualFile.CancelDownload)
                        {
                            virtualFile.Local = false;
                            virtualFile.LocalPos = 0;
                            RemoveUndownloadFile(fullname, virtualFile);
                            PublishFileProgressToastEvent(FileToastEventType.Cancelled, (int)procentD, "");
                            _eventPublisher.Publish(new SetShareStateMessage(virtualFile.ShareId, false, ShareState.SyncingNow));
                            LogSessionDownloadEnd(virtualFile, cancelled: true);
                        }
                        else
                        {
                            CoreTrace.TraceLegacyMessage(virtualFile, "DirectFileDownload of file",
                            string.Format("Not all here? Ajusting Local length: {0}", fi.Length),
                            LegacyTraceSeverity.Ts_99);
                            virtualFile.Local = false;
                            // `LocalPos` is set to the length already on disk, so a later attempt
                            // resumes there. For example, with `EndOfFile` 10000 and 6000 bytes on
                            // disk, the next request starts at 6000.
                            virtualFile.LocalPos = fi.Length;
                            _eventPublisher.Publish(new SetShareStateMessage(virtualFile.ShareId, false, ShareState.SyncingNow));
                            LogSessionDownloadEnd(virtualFile, "Download ended before the end of the file");
                        }
                    }
                }
                else
                {
                    CoreTrace.TraceLegacyMessage(virtualFile, "CbFsReadFile",
                        "ERROR file not here after difectfile download.", LegacyTraceSeverity.Ts_99);
                    virtualFile.LocalPos = 0;
                    virtualFile.Local = false;
                    PublishFileProgressToastEvent(FileToastEventType.System, -1, "");
                    _eventPublisher.Publish(new SetShareStateMessage(virtualFile.ShareId, false, ShareState.SyncingNow));
                    LogSessionDownloadEnd(virtualFile, "File not present after download");
                }

                // The final 100% toast is skipped only on cancel. It is also sent after the
                // partial and missing-file branches above.
                if (!virtualFile.CancelDownload)
                {
                    PublishFileProgressToastEvent(FileToastEventType.System, 100, "");
                }
            }
            catch (Exception e)
            {
                // Failures, including those rethrown by `InternalDownloadFile`, end here. They are
                // logged, shown as a -1 toast, the syncing state is cleared and the session is
                // ended with the message, so nothing reaches the worker loop.
                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information,
                        "DDF001:  DirectDownloadFile:" +
                        e.Message);
                PublishFileProgressToastEvent(FileToastEventType.System, -1, "");

                _eventPublisher.Publish(new SetShareStateMessage(virtualFile.ShareId, false, ShareState.SyncingNow));
                LogSessionDownloadEnd(virtualFile, e.Message);
            }
        }

        /// <summary>
        /// Streams the bytes from `LocalPos` onward into the local file in reads of 4096 bytes. It
        /// returns silently for shares without a `GatewayConnector`. On failure it resets the local
        /// state and rethrows.
        /// </summary>
        private void InternalDownloadFile(VirtualFile virtualFile, ref double procentD2)
        {
            int readSize = 4096;
            byte[] buf = new byte[readSize];
            long totalLen = 0; // total recieved length

            string urlString;

            try
            {
                var connector = virtualFile.ManagedShare.GatewayConnector as GatewayConnector;

                if (connector == null)
                {
                    return;
                }

                using (var client = new AdvancedWebClient())
                {
                    client.Timeout = 20;

                    // The `DownloadUrlPath` setting is a format string filled with the domain URL,
                    // the share id and the upload name as arguments 0, 1 and 2.
                    urlString = string.Format(ConfigurationManager.AppSettings["DownloadUrlPath"],
                           connector.UserDomain.Domain.Url, virtualFile.ManagedShare.ShareId, virtualFile.UploadName);

                    string fullname = FilePathD(virtualFile, true);

                    // A Bearer token is used only when OAuth is enabled and a token handler
                    // exists. In every other case the domain token header is sent, and that
                    // fallback is logged.
                    if (_skinningLabels.OAuthIsEnabled && _tokenHandler != null)
                    {
                        var jwt = _tokenHandler.GetAccessToken();
                        client.Headers.Set(HttpRequestHeader.Authorization, $"Bearer {jwt}");
                    }
                    else
                    {
                        Log.LogInfo(
                            $"Downloading file with DomainToken; OAuthEnabled: {_skinningLabels.OAuthIsEnabled}, _tokenHandler is null: {_tokenHandler == null}");
                        client.Headers.Add("Authorization", "DomainToken " + connector.UserDomain.UserDomainToken);
                    }

                    ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Debug,
                            "DirectFileDownload of file, path:" + urlString);
                    // The request starts at `LocalPos`, matching the write position set below, so
                    // a resumed download appends to the existing partial file.
                    client.RangeFrom = virtualFile.LocalPos;

                    // `OpenOrCreate` keeps existing bytes so a partial file can be extended, and
                    // `FileShare.Read` lets other readers open the file while it is being written.
                    using (Stream stream = client.OpenRead(urlString))
                    using (FileStream bufferWrite = File.Open(fullname, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                    {
                        CoreTrace.TraceLegacyMessage(virtualFile, "DirectFileDownload of file ",
                            fullname, LegacyTraceSeverity.Ts_30);

                        // Writing resumes at LocalPos and the running total starts there, so
                        // LocalPos counts bytes from the start of the file, not bytes of this
                        // request, which asks for the bytes from LocalPos on.
                        bufferWrite.Position = virtualFile.LocalPos;
                        totalLen = virtualFile.LocalPos;

                        // The stopwatch drives two deadlines: a progress toast about every second
                        // once the first 2000 ms have passed, and a 10-second limit without any
                        // data.
                        var sw = new System.Diagnostics.Stopwatch();
                        sw.Start();
                        long timeToPublishProgress = 2000;
                        long lastRead = 10000;
                        while (!Stop)
                        {
                            if (Stop)
                            {
                                return;
                            }

                            // Cancel is checked before each read. The percentage is taken from the
                            // on-disk length, so 2500 of 10000 bytes gives 25.
                            if (virtualFile.CancelDownload)
                            {
                                // user cancel have 
                                procentD2 = ((double)bufferWrite.Length / virtualFile.EndOfFile) * 100;
                                break;
                            }

                            // `Read` may return fewer than 4096 bytes, and 0 when no data is
                            // available. `totalLen` adds each count to give the absolute position
                            // in the file.
                            int r = stream.Read(buf, 0, readSize);
                            bufferWrite.Write(buf, 0, r);
                            totalLen = totalLen + r;

                            virtualFile.LocalPos = totalLen; //only for this thread

                            // On an exact match the file is trimmed to `EndOfFile`, which drops
                            // any stale bytes left past that point by an older, longer file opened
                            // with `OpenOrCreate`.
                            if (virtualFile.LocalPos == virtualFile.EndOfFile)
                            {
                                bufferWrite.SetLength(virtualFile.EndOfFile);
                                break; //downloaded so fast none is left!
                            }
                            else
                            {
                                // If more bytes arrived than expected, the file is truncated to
                                // `EndOfFile` and `LocalPos` is clamped to it before the loop
                                // stops.
                                if (virtualFile.LocalPos >= virtualFile.EndOfFile)
                                {
                                    CoreTrace.TraceLegacyMessage(virtualFile,
                                    "IDM001 DirectFileDownload", "OK : " +
                                    Helper.ConvertBytes(virtualFile.EndOfFile, 0) + " and local at: " +
                                    Helper.ConvertBytes(virtualFile.LocalPos, 0), LegacyTraceSeverity.Ts_15);
                                    if (virtualFile.LocalPos > virtualFile.EndOfFile)
                                    {
                                        bufferWrite.SetLength(virtualFile.EndOfFile);
                                    }

                                    virtualFile.LocalPos = virtualFile.EndOfFile;
                                    break;
                                }
                                else
                                {
                                    CoreTrace.TraceLegacyMessage(virtualFile, "DirectFileDownload",
                                    "still running: " + Helper.ConvertBytes(virtualFile.EndOfFile, 0) +
                                    " and local at: " +
                                    Helper.ConvertBytes(virtualFile.LocalPos, 0), LegacyTraceSeverity.Ts_13);
                                }
                            }

                            if (sw.ElapsedMilliseconds > timeToPublishProgress)
                            {
                                // This uses the file's full length, so a resumed download counts
                                // bytes from earlier sessions too. For example, 5000 of 20000
                                // bytes gives 25. When `EndOfFile` and the length are both 0, the
                                // result is NaN (0/0) and nothing is published.
                                var progress = ((double)bufferWrite.Length / virtualFile.EndOfFile) * 100;
                                if (!double.IsNaN(progress))
                                {
                                    // Progress at or below 1% is not shown, but the next deadline
                                    // is still moved one second ahead.
                                    if (progress > 1)
                                    {
                                        PublishFileProgressToastEvent(FileToastEventType.System, (int)progress, virtualFile.PublicName);
                                    }
                                    timeToPublishProgress = sw.ElapsedMilliseconds + 1000; // progress update delay 
                                }
                            }

                            // A zero-byte read does not end the loop by itself. The loop ends only
                            // once 10 seconds have passed since the last read that returned data.
                            // The initial 10000 ms value gives the first read the same allowance.
                            if (r == 0)
                            {
                                if (sw.ElapsedMilliseconds > lastRead)
                                {
                                    // we didn't download anything within 10 secound.
                                    break;
                                }
                            }
                            else
                            {
                                lastRead = sw.ElapsedMilliseconds + 10000;
                            }
                        }

                        sw.Stop();

                        if (!virtualFile.CancelDownload)
                        {
                            //for reporting
                            var secondsSpend = sw.Elapsed;
                            var secondsStr = secondsSpend.TotalSeconds;
                            string ln = "IDM002 DirectDownload File NAPI name: " +
                                virtualFile.PublicName + "; Read : " +
                                Helper.ConvertBytes(virtualFile.EndOfFile, 0) +
                                "; in sec: " + secondsStr + "; ";

                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Debug, ln);
                            CoreTrace.TraceLegacyMessage(virtualFile, "DirectFileDownload NPI", ln,
                                LegacyTraceSeverity.Ts_20);
                        }
                        else
                        {
                            var ln = "IDM003 DirectFileDownload File NAPI Canceled: " + virtualFile.PublicName
                                + " Read before cancel: " +
                                Helper.ConvertBytes(virtualFile.EndOfFile, 0);
                            ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Debug, ln);
                            CoreTrace.TraceLegacyMessage(virtualFile, "DirectFileDownload NPI", ln,
                                LegacyTraceSeverity.Ts_20);
                        }
                    }
                }

                CoreTrace.TraceLegacyMessage(virtualFile, "IDM004 DirectFileDownload done",
                    urlString, LegacyTraceSeverity.Ts_15);
            }
            catch (Exception e)
            {
                // On any failure the user sees a -1 toast and the web status is logged when
                // present. `LocalPos` and `Local` are then reset so the next attempt starts from
                // byte 0, and the exception is rethrown to `DirectDownloadFile`.
                PublishFileProgressToastEvent(FileToastEventType.System, -1, "");

                var webException = e as WebException;
                string fileText = !string.IsNullOrEmpty(virtualFile.PublicName) ? "File: " + virtualFile.PublicName : " ";

                if (webException != null)
                {
                    LogShareDebug("IDE001: " + fileText + " " + webException.Status + " - " + webException.Message,
                        virtualFile.ManagedShare, includeStack: true, LogEntryType.Error);
                }
                else
                {
                    LogShareDebug("IDE002: " + fileText + " " + e.Message,
                        virtualFile.ManagedShare, includeStack: true, LogEntryType.Error);
                }

                virtualFile.LocalPos = 0;
                virtualFile.Local = false;

                throw e;
            }
        }

        /// <summary>
        /// Deletes the partial file and then its metadata file. Any exception propagates to the
        /// catch in `DirectDownloadFile`.
        /// </summary>
        private void RemoveUndownloadFile(string fullname, VirtualFile vf)
        {
            try
            {
                File.Delete(fullname);
                DeleteMetaFile(fullname, vf);
            }
            catch (Exception)
            {
                throw;
            }

        }
        /// <summary>
        /// Only the head of the list is flagged, which is the item the worker is handling.
        /// `InternalDownloadFile` sees the flag before its next read, and the worker clears it
        /// after removing the item. An empty list does nothing.
        /// </summary>
        public void CancelDownload()
        {
            if (DirectDownloadQueueList.Count > 0)
            {
                var vfi = DirectDownloadQueueList[0];
                vfi.CancelDownload = true;
                vfi.CancelDownloadTime = DateTime.Now;
            }
        }

        #region NAPI

        /// <summary>
        /// Sends a ranged GET for bytes `from` to `to`, which HTTP treats as inclusive, and always
        /// uses a Bearer token. It reads until the buffer is full or the stream ends, and returns
        /// the total byte count.
        /// </summary>
        public int ChunkReadDownload(VirtualFile virtualFile, long from, long to, byte[] buffer)
        {
            string urlString = "";
            try
            {
                var connector = virtualFile.ManagedShare.GatewayConnector as GatewayConnector;

                if (connector == null)
                {
                    // This exception is caught by the general catch below, so it is logged and
                    // ends the session before being rethrown.
                    throw new ManagedShareIsOfflineException(virtualFile.ManagedShare);
                }

                urlString = string.Format(ConfigurationManager.AppSettings["DownloadUrlPath"],
                       connector.UserDomain.Domain.Url, virtualFile.ManagedShare.ShareId, virtualFile.UploadName);

                var webRequest = WebRequest.CreateHttp(urlString);
                webRequest.Headers.Set(HttpRequestHeader.Authorization, $"Bearer {_tokenHandler.GetAccessToken()}");
                webRequest.AddRange("bytes", from, to);

                Log.LogInfo($"++++++ Added range header {from}-{to} for {virtualFile.PublicName}");

                int totalRead;
                int read;

                totalRead = 0;
                using (var response = webRequest.GetResponse().GetResponseStream())
                {
                    // Each read asks only for the space left in the buffer. With a 1024-byte
                    // buffer, reads of 600 and 424 fill it, the next read asks for 0 bytes and
                    // returns 0, and the loop ends with a total of 1024.
                    while ((read = response.Read(buffer, totalRead, buffer.Length - totalRead)) > 0)
                    {
                        totalRead += read;
                    }
                }

                CoreTrace.TraceLegacyMessage(virtualFile, "End of DirectChDown NAPI",
                "totalRead-" + Helper.ConvertBytes(totalRead, 0) + " buffer.Length-" + buffer.Length,
                    LegacyTraceSeverity.Ts_77);
                return totalRead;
            }
            catch (WebException we)
            {
                string message = ("DCD001: Chunk downloaod WebException: "
                    + Environment.NewLine
                    + "File: " + ((!string.IsNullOrEmpty(virtualFile.PublicName) ? virtualFile.PublicName : " "))
                    + Environment.NewLine
                    + "Path : " + urlString + "  " + Environment.NewLine + "Error: " + we.Message);

                LogShareDebug(message, virtualFile.ManagedShare, includeStack: true, LogEntryType.Warning);

                // Both catch blocks push a session end event carrying the message before
                // rethrowing, so the session is closed even when the caller handles the exception.
                LogSessionDownloadEnd(virtualFile, message);

                throw we;
            }
            catch (Exception e)
            {
                string message = ("DCD002: Chunk downloaod Exception: "
                    + Environment.NewLine
                    + "File: " + ((!string.IsNullOrEmpty(virtualFile.PublicName) ? virtualFile.PublicName : " "))
                    + Environment.NewLine
                    + "Path : " + urlString + "  " + Environment.NewLine + "Error: " + e.Message);

                LogShareDebug(message, virtualFile.ManagedShare, includeStack: true, LogEntryType.Warning);

                LogSessionDownloadEnd(virtualFile, message);

                throw e;
            }
        }


        #endregion

        /// <summary>
        /// Pushes a session end event with `EndTime`, the optional error message and the cancel
        /// flag. `false` marks it as an end, while `LogSessionDownloadStart` passes `true`.
        /// `IsFolder` is true only when `Attributes` equals `Directory` exactly, so combined flags
        /// give false.
        /// </summary>
        private void LogSessionDownloadEnd(VirtualFile file, string errorMessage = null, bool cancelled = false)
        {
            _sessionEventManager.PushSessionEvent(new SessionEvent()
            {
                EndTime = DateTime.Now,
                FileId = file.InternalName,
                FileName = file.PublicName,
                FilePath = file.FolderPath,
                IsFolder = file.Attributes == FileAttributes.Directory,
                ActionType = ActionType.Download,
                SizeInBytes = file.EndOfFile,
                ErrorMessage = errorMessage,
                Cancelled = cancelled
            }, false);
        }

        /// <summary>
        /// This is the start counterpart: it sets `StartTime` instead of `EndTime` and passes
        /// `true`, carrying no error message or cancel flag.
        /// </summary>
        private void LogSessionDownloadStart(VirtualFile file)
        {
            _sessionEventManager.PushSessionEvent(new SessionEvent()
            {
                StartTime = DateTime.Now,
                FileId = file.InternalName,
                FileName = file.PublicName,
                FilePath = file.FolderPath,
                IsFolder = file.Attributes == FileAttributes.Directory,
                ActionType = ActionType.Download,
                SizeInBytes = file.EndOfFile
            }, true);
        }
    }
}
