/*
 * Handles the virtual drive's mount, volume and file create/open/close callbacks, mapping each
 * requested path onto VirtualFile objects of a managed share, and decides which locally cached
 * files may be evicted. SetCallbackEvents attaches the handlers to the drive's Cbfs object. Create
 * and open hand the driver a GCHandle to the VirtualFile as its FileContext, and close frees that
 * handle and marks whether the file changed. CheckToDelete then reads that change state
 * (ChangeTrigger, LocalDate, Sync), plus a tail-read check against the server, to decide eviction.
 * Most handlers log a Start entry and a Success or Failed entry under a per-call GUID and report
 * errors through e.ResultCode.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using callback.CBFSConnect;
using Common;
using Common.Events;
using Common.Events.Messages;
using Common.Skinning;
using Foundation.Logging;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using RestSharp;
using OblaRo.VirtualDriveManagement;

namespace OblaRo
{
    public partial class GarleVo : IGarleVoEx, IGarleVo
    {
        /// <summary>
        /// Decides whether a cached file may be removed from local storage, returning true to
        /// remove it. Before the age test, files with content that belong to the configured user
        /// get a one-time server check, limited per pass by CheckCounter, which the caller passes
        /// by ref so every call in a pass shares one budget against maxCheck. The missing flag is
        /// set when that check is skipped or deferred, and those paths always return false.
        /// </summary>
        private bool CheckToDelete(VirtualFile virtualFile, DateTime cacheCompare, string testFolder, string filePath,
            ref bool missing, ref int CheckCounter)
        {
            bool delete;

            // A zero allocation means nothing is cached on disk, so there is nothing to free and
            // the file is kept.
            if (virtualFile.AllocationSize == 0)
            {
                if (BetaFunctionAvalible)
                {
                    ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, "Allocation = 0 " + virtualFile.PublicName);
                }
                delete = false;
                return delete;
            }

            // The comparison ignores case, so "Thumbs.DB" is also kept, like desktop.ini below.
            if (virtualFile.PublicName.ToLower() == "thumbs.db")
            {
                delete = false;
                return delete;
            }

            if (virtualFile.PublicName.ToLower() == "desktop.ini")
            {
                delete = false;
                return delete;
            }

            // Only a non-empty file owned by the configured user that already has an UploadName is
            // checked against the server; all other files skip straight to the sync, change and
            // age rules below.
            if (virtualFile.EndOfFile > 0 && virtualFile.User == _configurationManager.Configuration.UserId && virtualFile.UploadName != null)
            {
                // The ".ok" marker in testFolder records that this upload was already verified, so
                // later passes skip the server round trip for it.
                string CheckFImeAfterMOve = Path.Combine(testFolder, virtualFile.UploadName + ".ok");
                if (!File.Exists(CheckFImeAfterMOve)){
                    // A hidden file is never verified: the else branch writes its marker at once
                    // and falls through to the age rules.
                    if (!virtualFile.Attributes.HasFlag(FileAttributes.Hidden))
                    {
                        // The server is queried only while the share is online and the shared
                        // budget is not used up; otherwise the else branch defers the file.
                        if (virtualFile.ManagedShare.Status == ManagedShareStatusCodes.Online && CheckCounter < maxCheck)
                        {
                            CheckCounter += 1;

                            // The server read covers at most the last 100 bytes of the file. With
                            // EndOfFile 5000 it starts at 4900 and reads 100 bytes; with EndOfFile
                            // 50, startFrom would be -50, is raised to 1, and CheckBack becomes
                            // 49.
                            long startFrom = virtualFile.EndOfFile - 100;
                            if (startFrom < 1) startFrom = 1;
                            long CheckBack = (virtualFile.EndOfFile - startFrom);
                            int inner = 0;
                            // A file that still has a pending client journal entry with the same
                            // UploadName is not checked, because its upload is still queued.
                            var jView = virtualFile.ManagedShare.LocalClientJournals.Find(l => l.vFile.UploadName == virtualFile.UploadName);
                            if (jView == null)
                            {
                                try
                                {
                                    // The call is timed so that the pause after it can be sized.
                                    long t = DateTime.Now.Ticks;
                                    inner = StartDownloadFileCheckNewApi(virtualFile, virtualFile.ManagedShare,  startFrom, CheckBack);
                                    
                                    long t1 = DateTime.Now.Ticks;
                                    // This keeps only the millisecond component of the elapsed
                                    // ticks. Above 250 the pause is 250 ms, otherwise it is 50 ms.
                                    int t2 = (new DateTime(t1 - t)).Millisecond;
                                    if (t2 > 250)
                                    {
                                        t2 = 250;
                                    }
                                    else
                                    {
                                        t2 = 50;
                                    }
                                    if (BetaFunctionAvalible)
                                    {
                                        ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, "File testet waiting for: " + t2);
                                    }
                                    Thread.Sleep(t2);

                                    // A positive result means the server returned data for the
                                    // tail, so the marker is written and the file goes on to the
                                    // age rules. Zero means the server has no copy, so the local
                                    // file is moved aside and reported as deletable.
                                    if (inner > 0)
                                        File.WriteAllText(CheckFImeAfterMOve, "");
                                    else
                                    {
                                        ShareLog.AddMessage(
                                            virtualFile.ManagedShare.AliasName,
                                            LogSeverity.Error, "0KBFIX1 - check ends, file not on the server, move filen ");

                                        ShareLog.AddMessage(
                                            virtualFile.ManagedShare.AliasName,
                                            LogSeverity.Error, "0KBFIX2 - starts move filen");

                                        MoveFileToLocalTemporaryFolder(virtualFile, filePath);
                                        delete = true;
                                        return delete;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failed check leaves the file in place and sets missing so
                                    // the caller can tell it was not verified.
                                    ShareLog.AddMessage(
                                        virtualFile.ManagedShare.AliasName,
                                        LogSeverity.Error, "file found but check failed " + e.Message);
                                    missing = true;
                                    delete = false;
                                    return delete;
                                }
                            }
                            else
                            {
                                ShareLog.AddMessage(
                                    virtualFile.ManagedShare.AliasName,
                                    LogSeverity.Error, "Not checking as the file is in Queue ");
                                missing = true;
                                delete = false;
                                return delete;
                            }
                        }
                        else
                        {
                            // The log line is written only when the counter equals maxCheck. The
                            // increment below then pushes it past that value, so each pass logs
                            // the exhausted budget once. An offline share also lands here and
                            // still consumes the counter.
                            if (CheckCounter == maxCheck)
                            {
                                ShareLog.AddMessage(
                                    virtualFile.ManagedShare.AliasName,
                                    LogSeverity.Error,
                                    "Counter is at " + maxCheck + " calls to filecache");
                            }

                            CheckCounter += 1;
                            missing = true;
                            delete = false;
                            return delete;
                        }
                    }
                    else {
                        // The marker is written for hidden files too, so they are not examined
                        // again on later passes.
                        ShareLog.AddMessage(
                            virtualFile.ManagedShare.AliasName,
                            LogSeverity.Error, "file is hidden ignore it: " + virtualFile.PublicName);

                        File.WriteAllText(CheckFImeAfterMOve, "");
                    }
                }
            }
            else
            {
                if (BetaFunctionAvalible)
                {
                    ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.Information, "File not testet for upload " + virtualFile.PublicName);
                }
            }

            // Files with any sync mode other than None always stay cached.
            if (virtualFile.Sync != SyncType.None)
            {
                delete = false;
                return delete;
            }

            // A pending change (set on close for empty, never-uploaded files) keeps the file.
            if (virtualFile.ChangeTrigger)
            {
                delete = false;
                return delete;
            }

            // Files marked as the user's own get a threshold 90 days earlier, so they must be idle
            // 90 more days. For example, a file last touched 30 days before cacheCompare is
            // removed if it is not ItMine and kept if it is.
            var testDate = cacheCompare;
            if (virtualFile.ItMine)
            {
                testDate = testDate.AddDays(-90);
                if (BetaFunctionAvalible)
                {
                    Log.LogInfo($"CF107.1: Date now at(90): {testDate.ToLongDateString()}");
                }
            }

            // A file that is not Local is always removed. A local one is removed only when
            // LocalDate, LastAccessTime and the later of its creation and write times all fall
            // before the threshold.
            if (virtualFile.Local)
            {
                // The later of the two timestamps is used, so a file copied in with an old write
                // time but a recent creation time still counts as recent.
                var dateDecide = virtualFile.CreationTime > virtualFile.LastWriteTime
                    ? virtualFile.CreationTime
                    : virtualFile.LastWriteTime;

                if (virtualFile.LocalDate < testDate && virtualFile.LastAccessTime < testDate &&
                    dateDecide < testDate)
                {
                    delete = true;
                }
                else
                {
                    // With beta logging on, each timestamp that kept the file is logged against
                    // the threshold.
                    if (BetaFunctionAvalible)
                    {
                        if (virtualFile.LocalDate > testDate)
                        {
                            Log.LogInfo($"CF107.2: {virtualFile.LocalDate} > {testDate.ToLongDateString()}");
                        }

                        if (virtualFile.LastAccessTime > testDate)
                        {
                            Log.LogInfo($"CF107.2: {virtualFile.LastAccessTime} > {testDate.ToLongDateString()}");
                        }

                        if (virtualFile.LastWriteTime > testDate)
                        {
                            Log.LogInfo(
                                $"CF107.2: {virtualFile.LastWriteTime} > {testDate.ToLongDateString()} ");
                        }
                    }

                    delete = false;
                }
            }
            else
                delete = true;

            return delete;
        }

        /// <summary>
        /// The explicit interface property forwards to a static property, so every GarleVo instance
        /// shares one value.
        /// </summary>
        bool IGarleVo.IgnoreIncomming
        {
            get => IgnoreIncomming;
            set => IgnoreIncomming = value;
        }

        static bool IgnoreIncomming { get; set; }

        /// <summary>
        /// The interface can only set this flag. Reads go through the public static property, which
        /// gates the extra diagnostic logging throughout this class.
        /// </summary>
        bool IGarleVo.BetaFunctionAvalible
        {
            set => BetaFunctionAvalible = value;
        }

        public static bool BetaFunctionAvalible { get; set; }


        /// <summary>
        /// Returns the string SID of the user in the given access token. It returns null if the
        /// second token query fails, and it shows a message box and returns "NoId" if an exception
        /// is thrown.
        /// </summary>
        public string GetSessionToken(IntPtr token)
        {


            try {
                string sidString = null;
                int length = 0;
                // The first call passes no buffer only to learn the required size, which comes
                // back in length.
                bool success = GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, length, out length);

                IntPtr buffer = Marshal.AllocHGlobal(length);
                success = GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, buffer, length, out length);
                if (success)
                {
                    // The TOKEN_USER structure is copied out of the unmanaged buffer to reach the
                    // SID pointer it holds.
                    TOKEN_USER user = (TOKEN_USER)Marshal.PtrToStructure(buffer, typeof(TOKEN_USER));
                    IntPtr pstr = IntPtr.Zero;
                    // ConvertSidToStringSid allocates the string with LocalAlloc, so it is
                    // released with LocalFree after it is copied into a managed string.
                    bool ok = ConvertSidToStringSid(user.User.Sid, out pstr);
                    sidString = Marshal.PtrToStringAuto(pstr);
                    LocalFree(pstr);
                }

                // The buffer from AllocHGlobal is freed on the normal path whether or not the
                // query succeeded.
                Marshal.FreeHGlobal(buffer);
                return sidString;
            }
            catch (Exception ex) {
                MessageBox.Show("E1:" + ex.Message);
                return "NoId";
            }

        }

        /// <summary>
        /// Wraps the progress values in a toast event and hands it to the event publisher.
        /// </summary>
        private void PublishFileProgressToastEvent(FileToastEventType type, int percentage, string fileName)
        {
            var fileProgressEvent = new FileProgressToastEvent
            {
                Type = type,
                Percentage = percentage,
                FileName = fileName
            };

            _eventPublisher.Publish(fileProgressEvent);
        }

        /// <summary>
        /// Publishes a message that shows or hides the conflict prompt for a file, with its folder
        /// path and the user taken from the remote version.
        /// </summary>
        private void SignalConflictPromptToggle(VirtualFile virtualFile, RfVirtualFile rfVirtualFile, bool toggle)
        {
            var virtualPath = string.Empty;

            try
            {
                // If the folder path cannot be built, the message is still published with an empty
                // path.
                virtualPath = GetVirtuelPath(virtualFile.Parent);
            }
            catch
            {
                // no error handling. can happen if using office files and its not supposed to show the conflict
                // but it will depend, will show it if changes are done
            }

            var conflictPromptMessage = new ConflictPromptMessage(virtualFile.PublicName, virtualPath, rfVirtualFile.User, toggle);
            _eventPublisher.Publish(conflictPromptMessage);
        }

        /// <summary>
        /// Each handler is attached with +=, so calling this twice would run every handler twice
        /// for each event.
        /// </summary>
        private void SetCallbackEvents()
        {
            _virtualDriveManager.Cbfs.OnMount += CbFsMount;
            _virtualDriveManager.Cbfs.OnUnmount += CbFsUnmount;
            _virtualDriveManager.Cbfs.OnGetVolumeSize += CbFsGetVolumeSize;
            _virtualDriveManager.Cbfs.OnGetVolumeLabel += CbFsGetVolumeLabel;
            _virtualDriveManager.Cbfs.OnSetVolumeLabel += CbFsSetVolumeLabel;
            _virtualDriveManager.Cbfs.OnGetVolumeId += CbFsGetVolumeId;
            _virtualDriveManager.Cbfs.OnCreateFile += CbFsCreateFile;
            _virtualDriveManager.Cbfs.OnOpenFile += CbFsOpenFile;
            _virtualDriveManager.Cbfs.OnCloseFile += CbFsCloseFile;
            _virtualDriveManager.Cbfs.OnGetFileInfo += CbFsGetFileInfo;
            _virtualDriveManager.Cbfs.OnEnumerateDirectory += CbFsEnumerateDirectory;
            _virtualDriveManager.Cbfs.OnCloseDirectoryEnumeration += CbFsCloseDirectoryEnumeration;
            _virtualDriveManager.Cbfs.OnSetAllocationSize += CbFsSetAllocationSize;
            _virtualDriveManager.Cbfs.OnSetFileSize += CbFsSetEndOfFile;
            _virtualDriveManager.Cbfs.OnSetFileAttributes += CbFsSetFileAttributes;
            _virtualDriveManager.Cbfs.OnCanFileBeDeleted += CbFsCanFileBeDeleted;
            _virtualDriveManager.Cbfs.OnDeleteFile += CbFsDeleteFile;
            _virtualDriveManager.Cbfs.OnRenameOrMoveFile += CbFsRenameOrMoveFile;
            _virtualDriveManager.Cbfs.OnReadFile += CbFsReadFile2;
            _virtualDriveManager.Cbfs.OnWriteFile += CbFsWriteFile;
            _virtualDriveManager.Cbfs.OnIsDirectoryEmpty += CbFsIsDirectoryEmpty;
        }

        private void CbFsMount(object sender, CbfsMountEventArgs e)
        {
            DebugLogEvent("Mount", string.Empty, e.Logify(), e.ResultCode.ToString());
            Log.LogInfo("CbFsMount");
        }

        private void CbFsUnmount(object sender, CbfsUnmountEventArgs e)
        {
            DebugLogEvent("Unmount", string.Empty, e.Logify(), e.ResultCode.ToString());
            Log.LogInfo("CbFsUnmount");
        }

        /// <summary>
        /// Reports the volume size in sectors. The branch is chosen by whether DriveLetter is
        /// configured, but the sizes come from the DataDrive path.
        /// </summary>
        private void CbFsGetVolumeSize(object sender, CbfsGetVolumeSizeEventArgs e)
        {
            var eventArgs = e.Logify();
            var result = string.Empty;
            var operationId = Guid.NewGuid().ToString();

            DebugLogEvent("GetVolumeSize", string.Empty, eventArgs, "-", "Start", operationId);

            var driveLetter = _configurationManager.Configuration?.DriveLetter;
            var driveSectorSize = _virtualDriveManager.GetDriveSectorSize();

            try
            {
                if (driveLetter != null)
                {
                    var driveInfo = new DriveInfo(_configurationManager.Configuration.DataDrive);
                    // Total space is truncated to whole sectors, while free space is rounded to
                    // the nearest sector. With a 512-byte sector and 1000 free bytes, (1000 + 256)
                    // / 512 gives 2 sectors.
                    e.TotalSectors = driveInfo.TotalSize / driveSectorSize;
                    e.AvailableSectors = (driveInfo.AvailableFreeSpace + (driveSectorSize / 2)) / driveSectorSize;
                }
                else
                {
                    // Without a configured drive, a fixed size of 10240000 sectors is reported
                    // with half of them (5120000) free.
                    var defaultSize = 10240000L * driveSectorSize;
                    e.TotalSectors = defaultSize / driveSectorSize;
                    e.AvailableSectors = e.TotalSectors / 2;
                }

                result = e.Logify();

                DebugLogEvent("GetVolumeSize", string.Empty, eventArgs, result, "Success", operationId);
            }
            catch (Exception exception)
            {
                DebugLogEvent("GetVolumeSize", string.Empty, eventArgs, result,
                    $"Failed: {exception.Message}", operationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), exception,
                    "Get volume size failed.");
            }
        }

        private void CbFsGetVolumeLabel(object sender, CbfsGetVolumeLabelEventArgs e)
        {
            var eventArgs = e.Logify();
            var result = string.Empty;
            var operationId = Guid.NewGuid().ToString();

            DebugLogEvent("GetVolumeLabel", string.Empty, eventArgs, "-", "Start", operationId);

            try
            {
                // The volume label is the product name from the skinning labels.
                e.Buffer = _skinningLabels.ProductName;

                result = e.Logify();

                DebugLogEvent("GetVolumeLabel", string.Empty, eventArgs, result, "Success", operationId);
            }
            catch (Exception exception)
            {
                DebugLogEvent("GetVolumeLabel", string.Empty, eventArgs, result,
                    $"Failed: {exception.Message}", operationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), exception,
                    "Get volume label failed.");
            }
        }

        private void CbFsSetVolumeLabel(object sender, CbfsSetVolumeLabelEventArgs e)
        {
        }

        private void CbFsGetVolumeId(object sender, CbfsGetVolumeIdEventArgs e)
        {
            var eventArgs = e.Logify();
            var result = string.Empty;
            var operationId = Guid.NewGuid().ToString();

            DebugLogEvent("GetVolumeLabel", string.Empty, eventArgs, "-", "Start", operationId);

            // Every request gets the same fixed volume id.
            e.VolumeId = 305419896;
            result = e.Logify();

            DebugLogEvent("GetVolumeId", string.Empty, eventArgs, result, "Success", operationId);
        }

        /// <summary>
        /// Returns the file extension as the MIME value, dot included, so "report.pdf" yields
        /// ".pdf". A name without an extension yields an empty string, and so does any exception,
        /// after it is logged.
        /// </summary>
        private string GetMime(string name)
        {
            try
            {
                return Path.GetExtension(name);
            }
            catch (Exception exception)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), exception,
                    "Getting mime failed.");
            }

            return "";
        }
        
        /// <summary>
        /// Creates a new file or folder on the drive. It builds a VirtualFile, registers it in its
        /// parent directory and in the share's id index, creates an empty hidden cache file on disk
        /// for files, and stores a GCHandle to the VirtualFile as the driver's FileContext, which
        /// CbFsCloseFile frees later.
        /// </summary>
        private void CbFsCreateFile(object sender, CbfsCreateFileEventArgs e)
        {
            var eventArgs = e.Logify();
            var result = string.Empty;
            var operationId = Guid.NewGuid().ToString();

            var sas = Path.GetFileName(e.FileName);

            DebugLogEvent("CreateFile", sas, eventArgs, "-", "Start", operationId);

            // Each create resets the drive's idle timeout.
            _virtualDriveManager.ResetDriveTimeout();

            try
            {
                VirtualFile resultVFile = null;
                VirtualFile directory = null;
                // The parent directory is resolved from the full path and may remain null.
                FindVirtualDirectory(e.FileName, ref directory);

                string fileName = GetFileName(e.FileName);
                // Requests for Thumbs.db get result code 2, which the log reports as not found,
                // and nothing is created.
                if (fileName.EndsWith("Thumbs.db"))
                {
                    e.ResultCode = 2;
                    result = e.Logify();

                    DebugLogEvent("CreateFile", sas, eventArgs, 
                        result, "Exiting with no found because was asking for thumbs.db", operationId);
                    return;
                }

                // A null directory makes the permission check fail, and the request is then
                // refused with access denied.
                if (AreOperationsAllowed(directory, e.FileName))
                {
                    resultVFile = new VirtualFile(fileName);
                    // The new attributes are the requested ones with bit 32 cleared.
                    resultVFile.Attributes = (FileAttributes)((uint)e.Attributes & ~32u);
                    resultVFile.CreationTime = resultVFile.LastAccessTime = resultVFile.LastWriteTime = DateTime.Now;
                    resultVFile.Local = true;
                    resultVFile.LocalDate = resultVFile.CreationTime;
                    resultVFile.Mime = GetMime(e.FileName);
                    // InternalName is a 32-character GUID without dashes that keys the share's id
                    // index. DiskName is "L" followed by two dashed GUIDs and names the cache file
                    // on disk.
                    resultVFile.InternalName = Guid.NewGuid().ToString("N");
                    resultVFile.DiskName = "L" + Guid.NewGuid() + Guid.NewGuid();
                    resultVFile.ParrentId = directory.InternalName;
                    resultVFile.ManagedShare = directory.ManagedShare;
                    resultVFile.ShareId = directory.ManagedShare.ShareId;
                    resultVFile.ManagedShare.VFileIdIndex.Add(resultVFile.InternalName, resultVFile);
                    resultVFile.Sync = directory.Sync;
                    resultVFile.FolderPath = GetVirtuelPath(directory);

                    string cachedFilePath = "";

                    // Only files get a cache file. CreateNew fails if that path already exists; a
                    // failure is logged and the entry is still added, with cachedFilePath possibly
                    // set.
                    if (!resultVFile.Attributes.HasFlag(FileAttributes.Directory))
                    {
                        try
                        {
                            cachedFilePath = FilePathD(resultVFile, true);
                            // The handle is disposed right away; the call only creates the empty
                            // hidden file with read, write and delete sharing.
                            using (var fileHandle = CreateFile(cachedFilePath, (uint)(FileSystemRights.Read | FileSystemRights.Write | FileSystemRights.Synchronize), FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.CreateNew, FileAttributes.Hidden, IntPtr.Zero))
                            {
                                
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, $"crtfile100: {resultVFile.PublicName}");
                        }
                    }
                    else
                    {
                        // Folders have no disk backing, so DiskName is cleared.
                        resultVFile.DiskName = null;
                    }

                    directory.AddFile(resultVFile);
                    SetParentFolderPath(resultVFile);

                    // The GCHandle keeps the VirtualFile reachable while the driver holds only the
                    // IntPtr. It must be freed on close, or the object stays pinned in memory.
                    var gcHandle = GCHandle.Alloc(resultVFile);
                    var filePointer = GCHandle.ToIntPtr(gcHandle);
                    e.FileContext = filePointer;
                    DebugLogEvent("CreateFile", resultVFile.PublicName, eventArgs,
                        "-", $"Set FileContext to {filePointer}", operationId);
                    // Metadata is written only for files that got a cache path.
                    if (!string.IsNullOrEmpty(cachedFilePath) &&
                        !resultVFile.Attributes.HasFlag(FileAttributes.Directory))
                        CreateMetaDataFile(cachedFilePath, resultVFile);

                    // The OpenedNew journal event records the creation for later processing.
                    AddLocalJournalEvent(resultVFile, ClientJournalEventType.OpenedNew, "");
                    Log.LogInfo("ELDOS100: {0} created", resultVFile.PublicName);

                    result = e.Logify();

                    DebugLogEvent("CreateFile", sas, eventArgs, result, "Success", operationId);
                }
                else
                {
                    DebugLogEvent("CreateFile", sas, eventArgs,
                        "-", "Throwing access denied custom CBFS exception", operationId);
                    // Code 5 is set and thrown so the custom-exception catch below reports it as
                    // access denied.
                    e.ResultCode = 5;

                    throw new CBFSConnectCustomException(e.ResultCode);
                }
            }
            catch (CBFSConnectCustomException customEx)
            {
                // The error code carried by the exception, including 123 from the name check,
                // becomes the result returned to the driver.
                e.ResultCode = customEx.ErrorCode;
                result = e.Logify();
                DebugLogEvent("CreateFile", sas, eventArgs, result, $"Failed custom CBFS: {customEx.Message}", operationId);
            }
            catch (Exception exception)
            {
                // Any other failure is reported as access denied.
                e.ResultCode = 5;
                result = e.Logify();
                DebugLogEvent("CreateFile", sas, eventArgs, result,
                    $"Failed: {exception.Message}", operationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), exception,
                    "Create file failed.");
            }
        }

        /// <summary>
        /// Checks whether a create or change is allowed under a parent folder. An empty or
        /// whitespace name throws the custom exception with code 123 to the caller. Any other
        /// exception, such as a null parent, yields false.
        /// </summary>
        private bool AreOperationsAllowed(VirtualFile parent, string filename, VirtualFile virtualFile = null)
        {
            try
            {
                if (string.IsNullOrEmpty(filename) || string.IsNullOrWhiteSpace(filename))
                {
                    DebugLogEvent("AreOperationsAllowed", virtualFile?.PublicName, "+", "-",
                        $"Throwing invalid name custom CBFS exception", "N/A");
                    throw new CBFSConnectCustomException(123);
                }

                // Nothing may be created directly in the drive root.
                if(parent.PublicName == "\\")
                {
                    return false;
                }

                // desktop.ini and Thumbs.db skip the read-only and lock checks, so they are
                // allowed even on read-only shares.
                if (!filename.EndsWith("desktop.ini") && !filename.EndsWith("Thumbs.db"))
                {
                    if (parent.ManagedShare.ShareAcl.AclType == ACLType.ReadOnly)
                        return false;

                    // The lock check runs only when a file is given and it is not a ".tmp" file; a
                    // locked file shows the lock message and is refused.
                    if (virtualFile != null)
                        if (Path.GetExtension(filename).ToLowerInvariant() != ".tmp" && CheckIsFileLocked(virtualFile))
                        {
                            ViewFileLockMessageAndSetTime(virtualFile);
                            return false;
                        }
                }
            }
            catch (CBFSConnectCustomException cbfsException)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), cbfsException,
                    "Permission check failed.");
                throw;
            }
            catch (Exception exception)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), exception,
                    "Permission check failed.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens a file or folder. It validates the calling user's token, resolves or verifies the
        /// FileContext to get the VirtualFile, and refuses write-type access to locked files.
        /// Exceptions are logged and the result code is left unchanged.
        /// </summary>
        private void CbFsOpenFile(object sender, CbfsOpenFileEventArgs e)
        {
            var eventArgs = e.Logify();
            var result = string.Empty;
            var operationId = Guid.NewGuid().ToString();

            var asi = Path.GetFileName(e.FileName);

            DebugLogEvent("OpenFile", asi, eventArgs, "-", "Start", operationId);

            _virtualDriveManager.ResetDriveTimeout();

            // Any positive code from token validation is returned to the driver as is, and the
            // file is not looked up.
            var errorCode = ValidateUserToken(_virtualDriveManager.GetDriveOriginatorToken());
            if (errorCode > 0)
            {
                e.ResultCode = errorCode;
                result = e.Logify();
                DebugLogEvent("OpenFile", asi, eventArgs, result, "Exiting because user token was not validated", operationId);
                return;
            }

            try
            {
                VirtualFile file = null;
                // A zero context means this open has no handle yet, so a new GCHandle is made from
                // a path lookup. Otherwise the existing context is checked to confirm it still
                // refers to a VirtualFile.
                e.FileContext = e.FileContext.Equals(IntPtr.Zero)
                    ? GetNewFileContext(e.FileName, ref file)
                    : GetCorrectFileContext(e.FileContext, e.FileName, ref file);

                // desktop.ini opens succeed without the lock or Thumbs.db checks; the match
                // ignores case and accepts the name anywhere in the public name.
                if (file.PublicName.ToLowerInvariant().Contains("desktop.ini"))
                {
                    result = e.Logify();

                    DebugLogEvent("OpenFile", asi, eventArgs, result,
                        "Exiting because desktop ini", operationId);

                    return;
                }

                // OR-ing with 1179785 changes the value only when DesiredAccess has a bit outside
                // that mask. So a locked file is refused with code 5 only for access beyond that
                // mask.
                if (CheckIsFileLocked(file) && ((e.DesiredAccess | 1179785) != 1179785))
                {
                    e.ResultCode = 5;
                    result = e.Logify();

                    DebugLogEvent("OpenFile", asi, eventArgs,
                        result, "Exiting because file is locked and desired access does not contain read", operationId);

                    return;
                }

                // Unlike the desktop.ini test, this match is case-sensitive and comes after the
                // lock check.
                if (file.PublicName.EndsWith("Thumbs.db"))
                {
                    e.ResultCode = 2;
                    result = e.Logify();
                    DebugLogEvent("OpenFile", asi, eventArgs, result,
                        "Exiting because thumbs db", operationId);
                    return;
                }

                // Fills in a missing folder path before the file is used further.
                SetParentFolderPath(file);

                result = e.Logify();

                DebugLogEvent("OpenFile", asi, eventArgs, result, "Success", operationId);
            }
            catch (Exception exception)
            {
                result = e.Logify();
                DebugLogEvent("OpenFile", asi, eventArgs, result,
                    $"Failed: {exception.Message}", operationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), exception, "Open file failed.");
            }
        }

        /// <summary>
        /// Returns a FileContext that refers to a VirtualFile and sets vFile to it. If the given
        /// handle's target is not a VirtualFile, a fresh handle is built from a path lookup. A
        /// non-empty operationId only turns on debug logging, apart from the zero case below.
        /// </summary>
        private IntPtr GetCorrectFileContext(IntPtr fileContext, string fileName, ref VirtualFile vFile,
            string operationId = "")
        {
            // A zero context is returned unchanged only when an operationId is passed; otherwise
            // the code goes on to resolve the zero pointer.
            if (fileContext == IntPtr.Zero)
            {
                if (!string.IsNullOrEmpty(operationId))
                {
                    DebugLogEvent("GetCorrectFileContext", Path.GetFileName(fileName), fileContext.ToString(),
                        fileContext.ToString(), "Returning same file context because the provided one is zero",
                        operationId);
                    return fileContext;
                }
            }

            // The pattern match both tests the handle's target type and binds it to vifi.
            if (!(GCHandle.FromIntPtr(fileContext).Target is VirtualFile vifi))
            {
                var newFilePointer = GetNewFileContext(fileName, ref vFile, operationId);

                if (!string.IsNullOrEmpty(operationId))
                    DebugLogEvent("GetCorrectFileContext", Path.GetFileName(fileName), fileContext.ToString(),
                        newFilePointer.ToString(), "Returning new file context because the provided one is not for a VirtualFile",
                        operationId);

                return newFilePointer;
            }

            if (!string.IsNullOrEmpty(operationId))
                DebugLogEvent("GetCorrectFileContext", Path.GetFileName(fileName), fileContext.ToString(),
                    fileContext.ToString(), "Returning same file context because the provided one is for a VirtualFile",
                    operationId);

            vFile = vifi;
            return fileContext;
        }

        /// <summary>
        /// Looks the path up and, if found, allocates a GCHandle to the VirtualFile and returns it
        /// as an IntPtr. It returns IntPtr.Zero, with vFile not set by this method, when the path
        /// is not found.
        /// </summary>
        private IntPtr GetNewFileContext(string fileName, ref VirtualFile vFile, string operationId = "")
        {
            if (!FindVirtualFile(fileName, ref vFile))
            {
                if (!string.IsNullOrEmpty(operationId))
                    DebugLogEvent("GetNewFileContext", Path.GetFileName(fileName), fileName, "0",
                        $"Returning 0 because did not find virtual file", operationId);


                return IntPtr.Zero;
            }

            // The caller owns this handle and must free it; CbFsCloseFile does so on close.
            var gcHandle = GCHandle.Alloc(vFile);
            var filePointer = GCHandle.ToIntPtr(gcHandle);
            if (!string.IsNullOrEmpty(operationId))
                DebugLogEvent("GetNewFileContext", Path.GetFileName(fileName), fileName, filePointer.ToString(),
                    $"Returning pointer because found virtual file", operationId);
            return filePointer;
        }

        /// <summary>
        /// Sets FolderPath from the parent when it is empty or holds the "NO FOUND" marker. A null
        /// file and the root entry are left alone.
        /// </summary>
        private void SetParentFolderPath(VirtualFile vfile)
        {
            if (vfile == null || (vfile.InternalName == "Root")) return;

            if (string.IsNullOrEmpty(vfile.FolderPath) || (vfile.FolderPath == "NO FOUND"))
                vfile.FolderPath = GetVirtuelPath(vfile.Parent);
        }

        /// <summary>
        /// Closes a file or folder. It closes the shared last-read and last-write streams if they
        /// belong to this file and frees the FileContext GCHandle. For files, it marks empty,
        /// never-uploaded files as changed and stamps LocalDate when a change is pending, which
        /// CheckToDelete then uses to keep the file.
        /// </summary>
        private void CbFsCloseFile(object sender, CbfsCloseFileEventArgs e)
        {
            var eventArgs = e.Logify();
            var result = string.Empty;
            var operationId = Guid.NewGuid().ToString();

            var asi = Path.GetFileName(e.FileName);

            DebugLogEvent("CloseFile", asi, eventArgs,
                "-", "Start", operationId);

            // When Stop is set, the close is ignored after the Start log, before any timeout reset
            // or cleanup.
            if (Stop) return;
            // Close passes 120000 to the timeout reset, unlike create and open, which use the
            // default.
            _virtualDriveManager.ResetDriveTimeout(120000);
            try
            {
                // A zero context means there is no handle to free, so the close ends here.
                if (e.FileContext == IntPtr.Zero)
                {
                    result = e.Logify();
                    DebugLogEvent("CloseFile", asi, eventArgs,
                        result, "Exiting because intptr zero", operationId);
                    return;
                }

                VirtualFile vfile = null;
                // The context is resolved first so that the handle freed below matches the
                // VirtualFile being closed.
                var filePointer = GCHandle.FromIntPtr(GetCorrectFileContext(e.FileContext, e.FileName, ref vfile));

                if (vfile.PublicName.ToLowerInvariant().Contains("desktop.ini"))
                {
                    result = e.Logify();

                    DebugLogEvent("CloseFile", asi, eventArgs, result,
                        "Exiting because desktop ini", operationId);

                    return;
                }

                try
                {
                    // The cached read stream is shared across calls and is closed only if it
                    // belongs to this file. The path is cleared first so that no later read reuses
                    // it, even if Close throws.
                    if (lastReadfs != null && lastReadPath == vfile.DiskName)
                    {
                        lastReadPath = "";
                        lastReadfs.Close();
                    }
                }
                catch
                {
                    //no error handling here
                }
                

                try
                {
                    // The cached write stream follows the same rule as the read stream above.
                    if (lastWritefs != null && lastWritePath == vfile.DiskName)
                    {
                        lastWritePath = "";
                        lastWritefs.Close();
                    }
                }
                catch
                {
                    //no error handling here
                }

                // Frees the handle from create or open, after which the IntPtr must not be used
                // again.
                filePointer.Free();

                // Folders have no data, so change tracking is skipped for them.
                if (vfile.Attributes.HasFlag(FileAttributes.Directory))
                {
                    result = e.Logify();
                    DebugLogEvent("CloseFile", asi, eventArgs, result,
                        "Directory Success. Returning", operationId);
                    return;
                }

                // A file still empty and never uploaded is flagged as changed, which makes
                // CheckToDelete keep it.
                if (vfile.EndOfFile == 0 && string.IsNullOrEmpty(vfile.UploadName)) vfile.ChangeTrigger = true;

                // A pending change on a file with disk backing restarts its local age, so eviction
                // waits a full period from this close.
                if (!string.IsNullOrEmpty(vfile.DiskName) && vfile.ChangeTrigger == true)
                {
                    vfile.LocalDate = DateTime.Now;
                }
                
                result = e.Logify();

                DebugLogEvent("CloseFile", asi, eventArgs, result, "Success", operationId);
            }
            catch (Exception exception)
            {
                result = e.Logify();
                DebugLogEvent("CloseFile", asi, eventArgs, result,
                    $"Failed: {exception.Message}", operationId);
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), exception, "Close file failed.");
            }
        }
    }
}
