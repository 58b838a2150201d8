/*
 * Maps virtual files to display paths and to their copies in the local cache, hooks file trees
 * into their shares, mounts saved shares at startup, shuts the component down, and clears the
 * cache on a timer. Path lookups walk from a file up through Parent references, falling back to a
 * search of the share's VFileIdIndex, which SetParrent fills recursively. Each timer tick may call
 * ClearCacheFiles2, which first sorts loose files from the cache root into per-share folders and
 * deletes old cache files only when no uploads are waiting. FilePathD, FilePathU and FilePathI
 * build TempFilePath\ShareId\name paths and may pull a file in from the cache root as a side
 * effect. Shares, Stop, PauseTransmit and NextCleanup are shared between these routines and the
 * timers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using Foundation;
using Foundation.Logging;
using GatewayConnect;
using Newtonsoft.Json;
using Common;
using System.Windows;
using System.Reflection;
using OblaRo.VirtualDriveManagement;

namespace OblaRo
{
    public partial class GarleVo : IGarleVoEx
    {
        #region variabler

        /// <summary>
        /// Builds the path by walking from the file up to the node whose InternalName is "Root" and
        /// prepending each PublicName. Root's own name is not part of the result. Example: "a.txt"
        /// under "docs" under Root gives "a.txt" after the first step and "docs\a.txt" after the
        /// second. Returns null if any node on the way is "DontKnow". Returns "NO FOUND" if the
        /// chain breaks before Root or anything throws.
        /// </summary>
        public string GetVirtuelPath(VirtualFile vfile)
        {
            try
            {
                VirtualFile virtualFile = vfile;
                string paderet = "";
                string rightPath;
                string test = "";
                System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();
                var toCopy = new List<string>();
                // A null file still enters the loop, because null differs from "Root".
                // Path.Combine then throws on the null name, and the catch returns "NO FOUND".
                while (virtualFile?.InternalName != "Root")
                {
                    if (virtualFile?.InternalName == "DontKnow")
                    {
                        return null;
                    }
                    string prevPaderetn = paderet;
                    // Path.Combine with an empty second part returns the first part unchanged, so
                    // the first pass yields only the file's own name.
                    paderet = Path.Combine(virtualFile?.PublicName, paderet);
                    if (prevPaderetn != "")
                    {
                        test = virtualFile?.PublicName + "\\" + prevPaderetn;
                    } 
                    else
                    {
                        test = prevPaderetn;
                    }
                    toCopy.Add(virtualFile?.PublicName);
                    // A file whose Parent reference is not set (for example after loading from
                    // JSON) is linked back through its ParrentId instead.
                    if (virtualFile?.Parent == null)
                    {
                        var virtualParent = FindParent(virtualFile);
                        virtualFile = virtualParent;
                    }
                    else
                    {
                        virtualFile = virtualFile?.Parent;
                    }
                    // A missing parent means Root can never be reached, so the walk stops with the
                    // not-found marker.
                    if (virtualFile == null)
                    {
                        return "NO FOUND";
                    }
                }
                var num = toCopy.Count();
                if (num > 0)
                {
                    num--;
                    strBuilder.Append(toCopy[num]);
                    num--;
                    for (int i = num; i >= 0; i--)
                    {
                        strBuilder.Append("\\");
                        strBuilder.Append(toCopy[i]);
                    }
                }
                rightPath = strBuilder.ToString();
                return paderet;
            }
            catch (Exception generateVirtualPathException)
            {
                LogSpaceManagerDebug("GVP001", generateVirtualPathException.Message, true, LogEntryType.Error);
                //we return a error if we cant find the path then the program acts if the file dont exists....
                return "NO FOUND"; 
            }
        }

        /// <summary>
        /// Searches the file's share for the entry whose InternalName equals this file's ParrentId.
        /// It copies all index values to a list and scans them in order, so the cost grows with the
        /// size of the share. SetParrent keys the index by InternalName, but here the search runs
        /// over the values. Returns null when no entry matches. Also returns null when the lookup
        /// throws, for example when ManagedShare is null; that case is logged as GVP003.
        /// </summary>
        public VirtualFile FindParent(VirtualFile virtualFile)
        {
            VirtualFile retval;
            try
            {
                retval = virtualFile.ManagedShare.VFileIdIndex.Values.ToList().Find(v => v.InternalName == virtualFile.ParrentId);
            }
            catch (Exception generateVirtualPathException)
            {
                LogSpaceManagerDebug("GVP003", generateVirtualPathException.Message, true, LogEntryType.Error);
                retval = null;
            }
            return retval;
        }

        /// <summary>
        /// Passes the result of GetVirtuelPath straight on, so null or "NO FOUND" reach the drive
        /// manager as they are.
        /// </summary>
        private void NotifyDriveFile(VirtualFile virtualFile, int cbNotifyFileAction)
        {
            var virtualPath = GetVirtuelPath(virtualFile);
            NotifyDriveFilePath(virtualPath, cbNotifyFileAction);
        }

        /// <summary>
        /// Any exception from the virtual drive manager is logged with the assembly version and not
        /// rethrown. A failed notification therefore never stops the caller.
        /// </summary>
        private void NotifyDriveFilePath(string filePath, int cbFsNotifyFileAction, bool wait = false)
        {
            try
            {
                _virtualDriveManager.NotifyDirectoryChange(filePath, cbFsNotifyFileAction, wait);
            }
            catch (Exception e)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, "Notify drive file failed.");
            }
        }

        /// <summary>
        /// Attaches a file and, by recursion, all of its children to a share. Each file gets the
        /// share reference and, if it has none, the share's ShareId. Each file is then entered in
        /// VFileIdIndex under its InternalName. Files that need a download are queued. The
        /// recursion depth equals the depth of the file tree.
        /// </summary>
        public void SetParrent(VirtualFile vFile, ManagedShare managedShare)
        {
            vFile.ManagedShare = managedShare;
            if (vFile.ShareId == null)
            {
                vFile.ShareId = managedShare.ShareId;
            }
            // If adding to the index throws, the failure is logged and the method carries on with
            // trimming, queueing and the children.
            try
            {
                // Entries named "None" stay out of the index, so FindParent and the cache routines
                // cannot find them by lookup.
                if (vFile.InternalName != "None")
                {
                    managedShare.VFileIdIndex.Add(vFile.InternalName, vFile);
                }
            }
            catch (Exception generateVirtualPathException)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), generateVirtualPathException, "Set parent failure");
            }
            // The name is trimmed only when it ends in a space, and Trim then also removes any
            // leading whitespace.
            if (vFile.PublicName.EndsWith(" "))
            {
                vFile.PublicName = vFile.PublicName.Trim();
            }
            // A file is queued for download only if it syncs, is not already local, is not a
            // directory and has a non-zero EndOfFile.
            if (vFile.Sync != SyncType.None)
            {
                //might get lost (download and store)
                if (vFile.InternalName != "none" && vFile.Local == false && !vFile.Attributes.HasFlag(FileAttributes.Directory)
                    && vFile.EndOfFile != 0)
                {
                    // desktop.ini is kept off the download list, but the idle downloader is still
                    // signalled below.
                    if (vFile?.PublicName != "desktop.ini")
                    {
                        vFile.ManagedShare.DownloadList.Add(vFile);
                    }
                    try
                    {
                        // Adding "Go" to IdleDownload wakes the idle download worker; any
                        // exception from that signal is ignored.
                        if (DownloadIdel)
                        {
                            IdleDownload.Add("Go");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

            }
            // Parent and ParrentId are set on each child before the recursive call, so every node
            // in the tree can later be walked back up by GetVirtuelPath.
            foreach (var item in vFile.Context.mFileList)
            {
                item.Parent = vFile;
                item.ParrentId = vFile.InternalName;
                SetParrent(item, managedShare);
            }
        }

        /// <summary>
        /// The mounted shares. The move and cleanup routines go through this list to match cache
        /// files to virtual files.
        /// </summary>
        public List<ManagedShare> Shares { get; set; }

        #endregion

        #region Share

        /// <summary>
        /// Reads SharesList.db, a JSON list of share folder names under UserConfigPath. For each
        /// name it loads that folder's Share.bin as a ManagedShare and mounts it. A failure on one
        /// share is logged as SHA000, and the loop goes on with the next share. SaveShareList runs
        /// only when SharesList.db exists.
        /// </summary>
        private void MountLocalShares()
        {
            var sharesList = Path.Combine(_configurationManager.Configuration.UserConfigPath, "SharesList.db");
            if (File.Exists(sharesList))
            {
                var shares = File.ReadAllText(sharesList);
                var localShares = JsonConvert.DeserializeObject<List<string>>(shares, _jsonSerializerSettings);
                foreach (var localShare in localShares)
                {
                    try
                    {
                        
                        ManagedShare managedShare = null;
                        Stopwatch sw = new Stopwatch();
                        // A listed share with no Share.bin is skipped without any log entry.
                        var shareFile = Path.Combine(_configurationManager.Configuration.UserConfigPath, localShare, "Share.bin");
                        if (File.Exists(shareFile))
                        {
                            // The stopwatch covers only reading and deserialising, not MountShare;
                            // the elapsed seconds go to the share log.
                            sw.Start();
                            var shareString = File.ReadAllText(shareFile);
                            managedShare = JsonConvert.DeserializeObject<ManagedShare>(shareString, _jsonSerializerSettings);
                            sw.Stop();
                            string ttime = "MountShare in: " + sw.Elapsed.TotalSeconds;
                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Debug, ttime);
                            managedShare.Status = ManagedShareStatusCodes.Initialising;
                            // Shares saved without these lists get empty ones, so later code can
                            // add to them without null checks.
                            if (managedShare.LocalClientJournals == null) managedShare.LocalClientJournals = new List<LocalJournal>();
                            if (managedShare.ConflictInternalId == null) managedShare.ConflictInternalId = new List<string>();
                            // Every loaded share starts offline and Initialising whatever state
                            // was saved; MountShare and the connections move it on from there.
                            managedShare.Online = false;
                            managedShare.Status = ManagedShareStatusCodes.Initialising;
                            MountShare(managedShare);
                            // ShareChanged is cleared after MountShare, so any flag set while
                            // mounting does not count as a pending change.
                            managedShare.ShareChanged = false;
                        }

                    }
                    catch (Exception e)
                    {
                        Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, string.Format("SHA000: ShareId: {0} Mount failed", localShare));
                    }
                }
                // Rewrites the share list after all mounts have been tried.
                SaveShareList();
            }
        }


        /// <summary>
        /// Shuts the component down in a fixed order. Stop is set first so the timer handler and
        /// the cleanup loops, which check it, stop early. The timers are stopped next. If cleanup
        /// is false, shares and the share list are written. Connections are then stopped and the
        /// login response cleared, and the virtual drive is deleted last. If an unguarded step
        /// throws, such as stopping the save timer, the outer catch logs it and the later steps,
        /// including DeleteDrive, are skipped.
        /// </summary>
        public void CloseGarleVo(bool cleanup)
        {
            try
            {
                Stop = true;
                try
                {
                    CacheCleanupTimer.Stop();
                }
                catch (Exception ex)
                {
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, $"CLOSE SPACEMANAGER FAIL");
                }
                SaveManagedSpaceTimer.Stop();
                // With cleanup true nothing is written to disk, so any unsaved share state is
                // dropped.
                if (!cleanup)
                {
                    WriteShares();
                    SaveShareList();
                }


                try
                {
                    Log.LogInfo("CLOSE SPACEMANAGER: Stop connections");
                    StopConnections();
                }
                catch (Exception ex)
                {
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, $"CLOSE SPACEMANAGER: FAIL");
                }
                GlobalLoginResponce = null;

                _virtualDriveManager.DeleteDrive();
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, $"CLOSE SPACEMANAGER: FAIL");
            }
        }



        #endregion

        #region ClearCache and calculate files in upload folder



        /// <summary>
        /// The timer is stopped during the work so a slow cleanup cannot overlap the next tick. It
        /// is restarted only while Stop is false, so after CloseGarleVo it stays off. Exceptions
        /// are swallowed, so the timer is still restarted after a failure.
        /// </summary>
        private void CacheCleanupTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            CacheCleanupTimer.Stop();
            if (Stop == false)
            {
                try
                {
                    // Beta mode checks every minute. Otherwise an interval of 1 is put back to 30,
                    // and any other value is kept.
                    if (BetaFunctionAvalible)
                    {
                        cacheCleanInterval = 1;
                    }
                    else
                    {
                        if (cacheCleanInterval == 1)
                        {
                            cacheCleanInterval = 30;
                        }
                    }

                    // On the first tick NextCleanup is only scheduled, so the first cleanup waits
                    // at least one full interval.
                    if (NextCleanup == DateTime.MinValue)
                    {
                        NextCleanup = DateTime.Now.AddMinutes(cacheCleanInterval);
                    }

                    // Example with interval 30: the first tick at 10:00 sets 10:30, and a tick at
                    // 10:31 runs the cleanup. If it returns true, the next run is set to 11:01. If
                    // it returns false, NextCleanup stays in the past and the next tick tries
                    // again.
                    if (NextCleanup < DateTime.Now)
                    {
                        if (ClearCacheFiles2())
                        {
                            NextCleanup = DateTime.Now.AddMinutes(cacheCleanInterval);
                        }
                    }
                }
                catch (Exception)
                {
                }

                CacheCleanupTimer.Start();
            }
        }

        /// <summary>
        /// ClearCacheFiles2 calls this to rebuild the upload queue when the queue looks empty,
        /// before anything is deleted.
        /// </summary>
        private void ReGenerateUploadQueue()
        {
            DevToolsLocalJournalReupload2();
        }

        private void MoveFilesToShareFolder()
        {
            //This function moves cache files from the root of the cache into the approperiate folder
            //One wrinkle is that the the server can have purged the file in this case we move it to a new "cleanup" folder from where the server will reapload it.

            //when we create a new upload there may be some 4 min untill the server have the file, this has to be tested
            //also when we have a local append the server downloads the local journals before handling the files
            //We also need a test for no upload done 

            try
            {
                try
                {
                    // This flag does not block moving matched files into share folders. It only
                    // decides at the end whether unmatched files may be moved into the cleanup
                    // folder.
                    var checkAllConnectionsWerIsGoodBeforeMovingFilesAround = true;
                    //Check that the mounted shares havnt asked for a file reload during the last 15 min.
                    foreach (var managedShare in Shares)
                    {
                        // A share fails the check only if it is not MountedOnline and has received
                        // nothing in the last 15 minutes. Example: offline with its last receive
                        // 20 minutes ago fails, but offline with one 5 minutes ago passes.
                        if (managedShare.Status != ManagedShareStatusCodes.MountedOnline && managedShare.LastRecieve.AddMinutes(15) < DateTime.Now)
                        {
                            checkAllConnectionsWerIsGoodBeforeMovingFilesAround = false;
                            Log.LogError("CLR101 move is false share {0} is {1} and lastrecive is {2}", managedShare.ShareName, managedShare.Status, managedShare.LastRecieve);
                            break;
                        }
                    }

                    foreach (var hubConnector in DomainConnections)
                    {
                        var connector = hubConnector.Value;
                        // A single connector that is not Online is enough to hold back the cleanup
                        // move for this whole run.
                        if (connector.NetworkState != GatewayConnector.NetworkStates.Online)
                        {
                            checkAllConnectionsWerIsGoodBeforeMovingFilesAround = false;
                            Log.LogError("CLR100 move is false connector: {0} is {1}", connector.ParentHub, connector.NetworkState);
                            break;
                        }
                    }

                    var cleanUpFolder = Path.Combine(_configurationManager.Configuration.TempFilePath, "cleanup");
                    Directory.CreateDirectory(cleanUpFolder);
                    // The file list is taken up front, so files moved during the loop do not
                    // disturb the enumeration.
                    var filelist = Directory.EnumerateFiles(_configurationManager.Configuration.TempFilePath, "*.").ToList();
                    //each file in the root of the .RF_cache folder
                    foreach (var file in filelist)
                    {
                        // Stop ends the loop between files; files not yet handled stay in the
                        // cache root for a later run.
                        if (Stop)
                        {
                            break;
                        }
                        try
                        {
                            var moved = false;
                            var filename = Path.GetFileName(file);
                            //Look in every mounted share for the file
                            foreach (var managedShare in Shares)
                            {
                                VirtualFile virtualFile = managedShare.VFileIdIndex.Values.FirstOrDefault(v => v.DiskName == filename);
                                // Is there a file with the same name ?
                                if (virtualFile != null)
                                {
                                    virtualFile.Local = true;
                                    virtualFile.DiskName = virtualFile.DiskName;
                                    virtualFile.LocalPos = virtualFile.EndOfFile;
                                    // DiskName is realigned to UploadName if that is set,
                                    // otherwise to InternalName. Example: a file found as "x" with
                                    // an empty UploadName and InternalName "y" is moved to the
                                    // name "y". The target path is built from the updated
                                    // DiskName.
                                    if (virtualFile.DiskName != virtualFile.UploadName || virtualFile.DiskName != virtualFile.InternalName)
                                    {
                                        if (string.IsNullOrEmpty(virtualFile.UploadName))
                                        {
                                            virtualFile.DiskName = virtualFile.InternalName;
                                        }
                                        else
                                        {
                                            //do we need a override in case of erroneous data? copy internal to upload if its in upload but can not be uploaded
                                            virtualFile.DiskName = virtualFile.UploadName;
                                        }
                                    }
                                    // createDir true makes FilePathD create the share folder
                                    // without trying to pull the file from the root itself; the
                                    // move is done here instead.
                                    var target = FilePathD(virtualFile, true);
                                    File.Move(file, target);
                                    // MoveMetaData is called after the cache file itself has
                                    // moved, with both the old and the new path.
                                    MoveMetaData(file, target, virtualFile);
                                    moved = true;

                                    break;
                                }
                                virtualFile = managedShare.VFileIdIndex.Values.FirstOrDefault(v => v.UploadName == filename);
                                // Is there a file with the same name ?
                                if (virtualFile != null && string.IsNullOrEmpty(virtualFile.DiskName))
                                {
                                    virtualFile.Local = true;
                                    virtualFile.DiskName = virtualFile.UploadName;
                                    virtualFile.LocalPos = virtualFile.EndOfFile;
                                    var target = FilePathD(virtualFile, true);
                                    File.Move(file, target);
                                    MoveMetaData(file, target, virtualFile);
                                    moved = true;
                                    break;
                                }
                                virtualFile = managedShare.VFileIdIndex.Values.FirstOrDefault(v => v.InternalName == filename);
                                // Is there a file with the same name ?
                                if (virtualFile != null && string.IsNullOrEmpty(virtualFile.DiskName))
                                {
                                    virtualFile.Local = true;
                                    virtualFile.DiskName = virtualFile.InternalName;
                                    virtualFile.LocalPos = virtualFile.EndOfFile;
                                    var target = FilePathD(virtualFile, true);
                                    File.Move(file, target);
                                    MoveMetaData(file, target, virtualFile);
                                    moved = true;
                                    break;
                                }
                            }
                            // An unmatched file goes to the cleanup folder only when every share
                            // and connector passed the checks above. Otherwise it stays in the
                            // root and is tried again next run.
                            if (!moved & checkAllConnectionsWerIsGoodBeforeMovingFilesAround)
                            {
                                var nocache = file;
                                File.Move(nocache, Path.Combine(cleanUpFolder, filename));
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, "CF106: Test before moving files failed.");
                }
            }
            catch (Exception e)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, "CF106: failed moving files.");
            }
        }


        /// <summary>
        /// Returns true whenever it runs to the end, whether or not anything was deleted, and false
        /// only when an exception reaches the outer catch. The timer handler uses that result to
        /// decide whether to reschedule. Loose files are always sorted first. Deletion happens only
        /// if the upload queue is empty both before and after it is rebuilt.
        /// </summary>
        private bool ClearCacheFiles2()
        {
            int recalcCounter = 0;
            int uploadFileCount = 0;
            try
            {
                MoveFilesToShareFolder();

                uploadFileCount = calculateTotalUpload();

                // PauseTransmit is set only on this path, but it is reset to false on both exit
                // paths of the method.
                if (uploadFileCount == 0)
                {
                    //We want to ensure we do not get colllisions where the drive thinks it needs to download a file as given system
                    //is also cleaning and the usermode process gets confused.
                    //thus its best to stop the thread processing
                    PauseTransmit = true;
                    Log.LogInfo($"Start cleaning, no file in queue");

                    //Before we delete anything we need to calculate all the files to upload otherwise we can have the scenario
                    //that we have upload files that we dont know we need to upload as they have not been recalculated
                    Log.LogInfo($"Regenerating upload queue after finding no files in queue");
                    ReGenerateUploadQueue();
                    Log.LogInfo($"Regenerated upload queue after finding no files in queue");
                    Log.LogInfo($"Rechecking queue after regeneration");
                    // The regenerated journals wait in the compile queue before they count.
                    uploadFileCount = calculateTotalUpload() + _compileJournalsQueue.Count;
                    if (uploadFileCount == 0)
                    {
                        Log.LogInfo($"Finally no uploads found, Proceeding to clean up");

                        // The 60-day date applies only if the next step fails. Normally the cutoff
                        // is CacheDelay + 1 days plus 10 hours ago. Example: CacheDelay 7 gives
                        // now minus 8 days and 10 hours.
                        DateTime clearDate = DateTime.Now.Subtract(new TimeSpan(60, 0, 0, 0)); // 60 days
                        try
                        {
                            var cli = _configurationManager.Configuration.CacheDelay + 1;
                            clearDate = DateTime.Now.Subtract(new TimeSpan(cli, 10, 0, 0)); // cache in  xx + 10 h
                        }
                        catch (Exception e)
                        {
                            // If building the date throws, CacheDelay is set to 99999 and saved,
                            // and this run keeps the 60-day cutoff. The value 99999 is checked
                            // again further down.
                            Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, "CF105 ClearCache: Calculate date failed");
                            _configurationManager.Configuration.CacheDelay = 99999;
                            _configurationManager.SaveClientPcConfigFile();
                        }

                        Log.LogInfo("CF106 ClearCache: Calculate date {0}", clearDate.ToLongDateString());

                        // Used as the name of a subfolder and of a ".OK" marker file in each
                        // share's cache folder; the subfolder is handed to CheckToDelete.
                        var deleteFilesBefore = "test02";
                        foreach (var managedShare in Shares)
                        {
                            if (Stop)
                            {
                                break;
                            }
                            // Shares not MountedOnline are skipped entirely, so their cache files
                            // are neither checked nor deleted.
                            if (managedShare.Status == ManagedShareStatusCodes.MountedOnline)
                            {
                                var uploadFilePath = Path.Combine(_configurationManager.Configuration.TempFilePath, managedShare.ShareId);
                                Directory.CreateDirectory(uploadFilePath);
                                var testDir = Path.Combine(uploadFilePath, deleteFilesBefore);
                                if (!Directory.Exists(testDir))
                                {
                                    Directory.CreateDirectory(testDir);
                                }

                                var oKFile = Path.Combine(uploadFilePath, deleteFilesBefore + ".OK");
                                bool oKexists = File.Exists(oKFile);

                                // A missing or unreadable last-clean file counts as yesterday, so
                                // such a share is always cleaned.
                                DateTime lastClean = DateTime.Today.AddDays(-1);
                                if (File.Exists(Path.Combine(uploadFilePath, lastCleanName)))
                                {
                                    var retString = File.ReadAllText(Path.Combine(uploadFilePath, lastCleanName));
                                    bool parsed = DateTime.TryParse(retString, out lastClean);
                                    if (!parsed)
                                    {
                                        lastClean = DateTime.Today.AddDays(-1);
                                    }
                                }

                                // Cleaning runs at most once per calendar day per share, and only
                                // when a full pass has recorded today's date.
                                if (lastClean < DateTime.Today)
                                {
                                    // With CacheDelay at 99999 or above and the marker present,
                                    // the pass is skipped. No last-clean date is written then, so
                                    // this check repeats on every run.
                                    if (_configurationManager.Configuration.CacheDelay >= 99999 && oKexists == true)
                                    {
                                        Log.LogInfo("CF107 ClearCache: Cleaning - We skip the test as it's set to always, and control file is ok");
                                    }
                                    else
                                    {

                                        // The file list is a snapshot, so deleting and renaming
                                        // inside the loop do not affect enumeration.
                                        List<string> filelist = Directory.EnumerateFiles(uploadFilePath, "*.").ToList();
                                        Log.LogInfo("CF107 ClearCache: Cleaning {0} from {1}", filelist.Count, uploadFilePath);

                                        bool missingVFfiles = false;
                                        int deleteCounter = 0;
                                        int checkCounter = 0;
                                        foreach (var file in filelist)
                                        {
                                            if (Stop)
                                            {
                                                break;
                                            }
                                            checkCounter++;
                                            VirtualFile virtualFile = null;
                                            try
                                            {
                                                string fileName = Path.GetFileName(file);
                                                virtualFile = managedShare.VFileIdIndex.Values.FirstOrDefault(v => v.DiskName == fileName);
                                                // Is there a file with the same name ?
                                                if (virtualFile != null)
                                                {
                                                    if (BetaFunctionAvalible)
                                                    {
                                                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Trace, "ClearCacheFiles -File in VIndex - File number: " + checkCounter + " of " + filelist.Count() + " - " + file);
                                                    }
                                                    // Zero sizes are filled in before CheckToDelete sees
                                                    // the record. Example: EndOfFile 0 with a 4096-byte
                                                    // cache file becomes 4096, and a zero AllocationSize
                                                    // then becomes 4096 too.
                                                    if (virtualFile.EndOfFile == 0)
                                                    {
                                                        var cacheinfo = new FileInfo(file);
                                                        if (BetaFunctionAvalible)
                                                        {
                                                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Trace, "Cleaning EOF ajusted: " + cacheinfo.Length + " > " + virtualFile.EndOfFile);
                                                        }
                                                        virtualFile.EndOfFile = cacheinfo.Length;
                                                    }
                                                    if (virtualFile.AllocationSize == 0)
                                                    {
                                                        if (BetaFunctionAvalible)
                                                        {
                                                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Trace, "Cleaning ALLOC ajusted: " + virtualFile.EndOfFile + " > " + virtualFile.AllocationSize);
                                                        }
                                                        virtualFile.AllocationSize = virtualFile.EndOfFile;
                                                    }

                                                    // CheckToDelete decides from clearDate and the
                                                    // marker subfolder, and may update missingVFfiles
                                                    // and deleteCounter through ref. After a delete the
                                                    // record is marked not local with an empty DiskName
                                                    // and LocalPos 0.
                                                    if (CheckToDelete(virtualFile, clearDate, testDir, file, ref missingVFfiles, ref deleteCounter))
                                                    {
                                                        var temp = file;
                                                        File.Delete(temp);
                                                        DeleteMetaFile(file, virtualFile);
                                                        virtualFile.Local = false;
                                                        virtualFile.DiskName = "";
                                                        virtualFile.LocalPos = 0;
                                                    }
                                                    else
                                                    {
                                                        // A kept file whose name matches neither its
                                                        // UploadName nor its InternalName is renamed to
                                                        // UploadName, but only when ItMine is true. Example:
                                                        // "a1" with UploadName "b2" becomes "b2". A file
                                                        // already named after its InternalName is left
                                                        // alone.
                                                        if (virtualFile?.UploadName != null)
                                                        {
                                                            if (fileName != virtualFile.UploadName)
                                                            {
                                                                if (fileName != virtualFile.InternalName && virtualFile.ItMine == true)
                                                                {
                                                                    File.Move(file, Path.Combine(uploadFilePath, virtualFile.UploadName));
                                                                    MoveMetaData(file, Path.Combine(uploadFilePath, virtualFile.UploadName), virtualFile);
                                                                    virtualFile.DiskName = virtualFile.UploadName;
                                                                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Trace, "Cleanup Rename old file: " + fileName + " to " + virtualFile.UploadName);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // Once deleteCounter passes maxCheck this share's
                                                    // pass stops. missingVFfiles is set so neither the
                                                    // last-clean date nor the marker is written, and the
                                                    // share is picked up again on the next cleanup run.
                                                    if (deleteCounter > maxCheck)
                                                    {
                                                        recalcCounter = 1;
                                                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Trace, "Cleanup stopped after "+maxCheck+ " tests, starting again in 30 min");
                                                        missingVFfiles = true;
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    //This can happen if for example we have moved a file in rfp and journalled it locally before upload, this lead to
                                                    //file names on server is uploadname where as local the name should be diskname
                                                    virtualFile = managedShare.VFileIdIndex.Values.FirstOrDefault(v => v.UploadName == fileName);
                                                    // Is there a file with the same name ?
                                                    if (virtualFile != null && string.IsNullOrEmpty(virtualFile.DiskName))
                                                    {
                                                        virtualFile.Local = true;
                                                        virtualFile.DiskName = virtualFile.UploadName;
                                                        virtualFile.LocalPos = virtualFile.EndOfFile;
                                                    }
                                                    else
                                                    {
                                                        virtualFile = managedShare.VFileIdIndex.Values.FirstOrDefault(v => v.InternalName == fileName);
                                                        // Is there a file with the same name ?
                                                        if (virtualFile != null && string.IsNullOrEmpty(virtualFile.DiskName))
                                                        {
                                                            virtualFile.Local = true;
                                                            virtualFile.DiskName = virtualFile.InternalName;
                                                            virtualFile.LocalPos = virtualFile.EndOfFile;
                                                        }
                                                        else
                                                        {
                                                            // A file that matches no record, or only a record
                                                            // that already has a DiskName, is deleted. The
                                                            // virtualFile passed to DeleteMetaFile here is
                                                            // either null or that record.
                                                            var file4 = file;
                                                            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Trace, "DEL100 ClearCache: Delete file: " + file);
                                                            File.Delete(file4);
                                                            DeleteMetaFile(file4, virtualFile);
                                                        }
                                                    }


                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                // A failure on one file goes to the share log and
                                                // the loop moves on to the next file.
                                                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Trace, "CHK900 ClearCache: Check of files failed: " + e.Message + " - " + file);
                                            }
                                        }

                                        // A pass interrupted by Stop writes neither the date nor
                                        // the marker, so the share is cleaned again later.
                                        if (Stop == false)
                                        {
                                            if (missingVFfiles == false)
                                            {
                                                // The date is written with DateTime.Today.ToString()
                                                // and read back with DateTime.TryParse, both using
                                                // the current culture.
                                                File.WriteAllText(Path.Combine(uploadFilePath, lastCleanName), DateTime.Today.ToString());
                                            }
                                            // The marker is created by the first complete pass
                                            // that finds nothing missing. Together with CacheDelay
                                            // 99999 it lets later runs skip the per-file checks.
                                            if (oKexists == false && missingVFfiles == false)
                                            {
                                                File.WriteAllText(oKFile, "ok");
                                            }
                                            else
                                            {
                                                // CHK800 is logged unless the marker already existed
                                                // and the subfolder is present.
                                                if (oKexists == true && Directory.Exists(testDir) == true)
                                                {
                                                    //Everything is as it should be
                                                }
                                                else
                                                {
                                                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Trace, "CHK800 Check no ok: " + deleteFilesBefore + " ok: " + oKexists.ToString() + " missing: " + missingVFfiles.ToString() + " folder exists: " + Directory.Exists(testDir).ToString());
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        Log.LogInfo($"No cleaning as we just rebuilded {uploadFileCount} files from the queue");
                    }
                }
                else
                {
                    Log.LogInfo($"No cleaning as there are: {uploadFileCount} in the upload queue");
                }
            }
            catch (Exception e)
            {
                // PauseTransmit is cleared here too, so a failed cleanup does not leave
                // transmission paused.
                PauseTransmit = false;
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, "CF106: Clear Cache failed.");
                return false;
            }
            PauseTransmit = false;
            return true;
        }

        #endregion

        #region hjaelpere

        /// <summary>
        /// Builds TempFilePath\ShareId\DiskName, with a null DiskName treated as empty. With
        /// createDir, or when the share folder is missing, the folder is created. Otherwise a file
        /// missing from the share folder but present in the cache root is moved in and gets a new
        /// metadata file, so this lookup can change the disk. On an exception it logs the calling
        /// method's frame and returns whatever path was built. That is "" when ManagedShare is
        /// null.
        /// </summary>
        private string FilePathD(VirtualFile virtualFile, bool createDir = false)
        {

            string cachedFilePath = "";
            string fileDir = "";
            try
            {
                cachedFilePath = Path.Combine(_configurationManager.Configuration.TempFilePath, virtualFile.ManagedShare.ShareId, virtualFile.DiskName ?? string.Empty);
                fileDir = Path.GetDirectoryName(cachedFilePath);
                // With createDir true or a missing folder, the cache root is never checked, so a
                // file still in the root is not moved by this call.
                if (createDir == true || Directory.Exists(fileDir) == false)
                {
                    Directory.CreateDirectory(fileDir);
                }
                else
                {
                    if (File.Exists(cachedFilePath) == false)
                    {
                        string tempFilePath = Path.Combine(_configurationManager.Configuration.TempFilePath, virtualFile.DiskName ?? string.Empty);
                        if (File.Exists(tempFilePath))
                        {
                            File.Move(tempFilePath, cachedFilePath);
                            CreateMetaDataFile(cachedFilePath, virtualFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (virtualFile.ManagedShare != null)
                {
                    var trace = new StackTrace(new StackFrame(1, true));
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, $"ELDOS106.10 method {trace}  shareid {virtualFile.ManagedShare.ShareId} , publicname {virtualFile.PublicName}, " +
                                                     $"fileName: {virtualFile.DiskName}");
                }
                else
                {
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, $"ELDOS106.10: no share id?, fileName: {virtualFile.DiskName}");
                }
            }

            return cachedFilePath;
        }

        /// <summary>
        /// Same steps as FilePathD but keyed by UploadName. There is no null fallback, so a null
        /// UploadName makes Path.Combine throw, and "" is returned after logging.
        /// </summary>
        private string FilePathU(VirtualFile virtualFile, bool createDir)
        {
            string cachedFilePath = "";
            string fileDir = "";
            try
            {
                cachedFilePath = Path.Combine(_configurationManager.Configuration.TempFilePath, virtualFile.ManagedShare.ShareId, virtualFile.UploadName);
                fileDir = Path.GetDirectoryName(cachedFilePath);
                if (createDir == true || Directory.Exists(fileDir) == false)
                {
                    Directory.CreateDirectory(fileDir);
                }
                else
                {
                    if (File.Exists(cachedFilePath) == false)
                    {
                        string tempFilePath = Path.Combine(_configurationManager.Configuration.TempFilePath, virtualFile.UploadName);
                        if (File.Exists(tempFilePath))
                        {
                            File.Move(tempFilePath, cachedFilePath);
                            CreateMetaDataFile(cachedFilePath, virtualFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (virtualFile.ManagedShare != null)
                {
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, string.Format("ELDOS106.10:shareid {0} , fileName:{1}", virtualFile.ManagedShare.ShareId, virtualFile.UploadName));
                }
                else
                {
                    Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, string.Format("ELDOS106.10: no share id?, fileName:{0}", virtualFile.UploadName));
                }
            }

            return cachedFilePath;
        }

        /// <summary>
        /// Same steps again keyed by InternalName. The log entry shows "&lt;unknown&gt;" when the
        /// file has no share.
        /// </summary>
        private string FilePathI(VirtualFile virtualFile, bool createDir)
        {

            string cachedFilePath = "";
            string fileDir = "";
            try
            {
                cachedFilePath = Path.Combine(_configurationManager.Configuration.TempFilePath, virtualFile.ManagedShare.ShareId, virtualFile.InternalName);
                fileDir = Path.GetDirectoryName(cachedFilePath);
                if (createDir == true || Directory.Exists(fileDir) == false)
                {
                    Directory.CreateDirectory(fileDir);
                }
                else
                {
                    if (File.Exists(cachedFilePath) == false)
                    {
                        string tempFilePath = Path.Combine(_configurationManager.Configuration.TempFilePath, virtualFile.InternalName);
                        if (File.Exists(tempFilePath))
                        {
                            File.Move(tempFilePath, cachedFilePath);
                            CreateMetaDataFile(cachedFilePath, virtualFile);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The null-conditional lets a file without a share still be logged instead of
                // throwing again inside the catch.
                string shareId = virtualFile.ManagedShare?.ShareId ?? "<unknown>";
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, string.Format("ELDOS106.10:shareid: {0} , fileName:{1}", shareId, virtualFile.InternalName));
            }

            return cachedFilePath;
        }
        #endregion
    }
}
