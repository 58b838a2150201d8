/*
 * Sets up and runs the virtual drive service and its synchronous file download path. A static
 * constructor loads the CBFS library once, and the instance constructors record network status and
 * store their dependencies. StartServices then builds the root entry, creates the drive, mounts
 * shares, subscribes to network changes, starts two one-minute timers and launches five background
 * tasks, each in its own try block so that one failed start does not stop the others.
 * StartSynchDownload and InternalDownloadFile share the fields DownloadLocalFile, DownloadShareN
 * and DownloadRecievedMessageBufferN with the web client callbacks, so each download sets them
 * before the transfer begins. Further members log per share or to the space-manager log, open
 * Explorer, build public-link messages and wipe local share data and cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using ApiInterface;
using Common;
using Common.Events;
using Common.Events.Messages;
using Common.Skinning;
using DataAccess.Interfaces;
using Foundation;
using Foundation.Logging;
using GatewayConnect;
using Newtonsoft.Json;
using OblaRo.DeviceId;
using OblaRo.Tracing;
using OblaRo.VirtualDriveManagement;
using RestSharp;
using Timer = System.Timers.Timer;
using ILog = Foundation.Logging.ILog;
using IMultiItemLogWithSeverity = Foundation.Logging.IMultiItemLogWithSeverity;
using LogSeverity = Foundation.Logging.LogSeverity;

namespace OblaRo
{
    public partial class GarleVo : IGarleVoEx, IGarleVo
    {
        private bool _temporaryDirCreated = false;

        private bool _showToastOnce = false;

        private bool RestorePath = false;
        private bool UploadFilesAgain = false;

        private BlockingCollection<string> DirectDownloadQueue = new BlockingCollection<string>();
        protected List<VirtualFile> DirectDownloadQueueList = new List<VirtualFile>();
        private long UploadTotalChunks = 0;
        private int UploadCurrentChunk = 0;
        private long UploadCurrentPosition = 0;
        private int UploadCHUNK_SIZE = 4194304;
        private int maxChunkSizeOverwrite = 0;
        private int minChunkSizeOverwrite = 0;

        public string virtualFileCanceledName = "";
        public VirtualFile virtualFileTmp = new VirtualFile();

        private bool blnPauseUpload = false;

        /// <summary>
        /// Newtonsoft's MaxDepth limits nesting while reading JSON, so input nested deeper than 256
        /// levels makes a read with these settings throw.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings
        {
            MaxDepth = 256
        };

        /// <summary>
        /// Stays null until StartServices replaces it with a directory entry whose path is a single
        /// backslash and whose internal name is Root.
        /// </summary>
        public VirtualFile g_DiskContext = null;

        /// <summary>
        /// The setter is public and the getter private, so outside code can flip the flag but only
        /// this class can read it; the parameterless constructor sets it to false.
        /// </summary>
        public bool Started { private get; set; } = false;

        private readonly Queue<Action> _compileJournalsQueue = new Queue<Action>();

        private BlockingCollection<string> TransmitSleep = new BlockingCollection<string>();
        private BlockingCollection<string> RecieveSleep = new BlockingCollection<string>();

        public object ShareLock = new object();

        private int cacheCleanInterval = 30;
        private DateTime NextCleanup = DateTime.MinValue;

        private int maxCheck = 50;

        private string lastReadPath = "";
        private readonly FileStream lastReadfs = null;
        private readonly object fileWriteLock = new object();
        private string lastWritePath = "";
        private readonly FileStream lastWritefs = null;

        private readonly FileLockStore _fileLockStore = new FileLockStore();

        private Dictionary<string, GatewayConnector> DomainConnections = new Dictionary<string, GatewayConnector>();

        private Timer LoginTimer = new Timer();

        /// <summary>
        /// CreatePublicLink looks up the share's CompanyId here; with the default empty list no
        /// company is found and the link is not refused as Connectus.
        /// </summary>
        public List<SharingCompany> SharingCompanies { get; private set; } = new List<SharingCompany>();
        private int EventDelay = 7;
        private int EventDelayShort = 7;

        private bool GlobalLoggedIn = false;

        private object _ConnectorLock = new object();

        private readonly object _catchupLock = new object();
        private readonly object _signalrApplyLock = new object();
        private Queue<ManagedShare> _sharesMarkedForCatchup = new Queue<ManagedShare>();

        private bool DownloadInProgress = false;

        public BlockingCollection<string> IdleDownload { get; private set; } = new BlockingCollection<string>();
        public bool DownloadIdel { get; private set; } = false;

        private bool _networkDownAtStart = false;

        private string RestorePathName = "";

        private long CheckedFailed = 0;
        private long CheckedOk = 0;
        private long CheckedSkibbed = 0;
        /// <summary>
        /// DeleteShareData holds this lock while it removes SharesList.db and the vshare
        /// directories.
        /// </summary>
        private object SaveShareListLock = new object();
        private int lastProcentToBar = 0;

        /// <summary>
        /// Every other constructor chains here, so Started and the first network status are set
        /// before any dependency is stored.
        /// </summary>
        public GarleVo()
        {
            Started = false;
            machineNetworkStatus = NetworkInterface.GetIsNetworkAvailable() ? GeneralNetworkStatusCodes.Online : GeneralNetworkStatusCodes.Offline;
        }

        /// <summary>
        /// Runs once per process before the type is first used, so the CBFS loader is set up from
        /// its default DLL path before any instance can create a drive.
        /// </summary>
        static GarleVo()
        {
            var cbfsLoaderHelper = CbfsLoaderHelper.Instance;
            cbfsLoaderHelper.InitializeCbfsLoader(cbfsLoaderHelper.GetDefaultDllPath());
        }

        public bool FilesystemChanged { get; set; }

        public bool PauseTransmit { get; set; }

        /// <summary>
        /// Starts cbfs.
        /// </summary>
        private bool StartCBFS()
        {
            // SetCallbackEvents is passed as a method group for the drive manager to call, and the
            // bool from CreateDrive becomes the value StartServices returns.
            return _virtualDriveManager.CreateDrive(SetCallbackEvents);
        }

       
        /// <summary>
        /// Only a change to online restarts the transmit task through RestartTask; going offline
        /// just records the new status.
        /// </summary>
        private void NetworkChangedCallback(object sender, NetworkAvailabilityEventArgs e)
        {
            machineNetworkStatus = e.IsAvailable ? GeneralNetworkStatusCodes.Online : GeneralNetworkStatusCodes.Offline;
            if (machineNetworkStatus == GeneralNetworkStatusCodes.Online)
            {
                RestartTask(ref NetworkTransmitTask, NetworkTransmitTaskHandler);
            }
        }

        /// <summary>
        /// Steps run in a set order: the root context and an empty share list exist before the
        /// drive is created and shares are mounted, and the timers and tasks start afterwards.
        /// Mount and task-start failures are logged and swallowed, so the return value reflects
        /// only drive creation.
        /// </summary>
        public bool StartServices()
        {
            var msg = "M103:" + _configurationManager.Configuration.UserId;
            Log.LogInfo(msg);

            clientInfo = new ClientInfo();
            clientInfo.ShareList = new List<string>();

            g_DiskContext = new VirtualFile("\\");
            g_DiskContext.Attributes = FileAttributes.Directory;
            g_DiskContext.InternalName = "Root";

            // Any earlier share list is dropped here, so MountLocalShares starts from an empty
            // list.
            Shares = new List<ManagedShare>();

            // Mounting goes ahead whatever CreateDrive returned; the value is only handed back at
            // the end.
            var result = StartCBFS();

            try
            {
                MountLocalShares();
                Log.LogInfo("M112: Shares mounted");
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Mounting local shares failed.");
            }

            // Status is read again just before subscribing, because availability may have changed
            // since the constructor read it.
            machineNetworkStatus = NetworkInterface.GetIsNetworkAvailable() ? GeneralNetworkStatusCodes.Online : GeneralNetworkStatusCodes.Offline;
            NetworkChange.NetworkAvailabilityChanged += NetworkChangedCallback;

            // 1 * 60000 ms gives a 60-second interval; the handler stops and restarts the timer
            // itself so that ticks do not overlap.
            SaveManagedSpaceTimer = new Timer(1 * 60000);
            SaveManagedSpaceTimer.Elapsed += SaveManagedSpaceTimerOnElapsed;
            SaveManagedSpaceTimer.Start();

            // Cache cleanup also fires every 60 seconds, on the timer's own thread-pool callback.
            CacheCleanupTimer = new Timer(1 * 60000);
            CacheCleanupTimer.Elapsed += CacheCleanupTimerOnElapsed;
            CacheCleanupTimer.Start();

            try
            {
                // LongRunning asks the default scheduler for a dedicated thread instead of a pool
                // thread, and DenyChildAttach keeps tasks started inside the handler from
                // attaching to this one. CancellationToken.None means no token can cancel it.
                NetworkTransmitTask = Task.Factory.StartNew(
                    NetworkTransmitTaskHandler, 
                    CancellationToken.None, 
                    TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach, 
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Starting network transmit task failed.");

            }

            try
            {
                _compileJournalsTask = Task.Factory.StartNew(
                    CompileJournalsHandler,
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Starting compile journals task failed.");

            }

            try
            {
                NetworkReciverTask = Task.Factory.StartNew(
                    NetworkReciverTaskHandler2, 
                    CancellationToken.None, 
                    TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach, 
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Starting network receiver task failed.");
            }

            try
            {
                // Unlike the transmit, journal and receiver tasks, the two download tasks are
                // started without LongRunning, so they run on thread-pool threads.
                DownloadTask = Task.Factory.StartNew(
                    DownloadTaskHandler, 
                    CancellationToken.None, 
                    TaskCreationOptions.DenyChildAttach, 
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Starting downloader task failed.");

            }

            try
            {
                DirectDownloadTask = Task.Factory.StartNew(
                    DirectDownloadTaskHandler, 
                    CancellationToken.None, 
                    TaskCreationOptions.DenyChildAttach, 
                    TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, "Starting direct download task failed.");
            }
           
            return result;
        }

        /// <summary>
        /// Runs CatchUp for every share in turn on the caller's thread, not on a background task.
        /// </summary>
        public void DebugCatchupShares()
        {
            Log.LogInfo("Special key pressed, catching up shares");
            foreach (var share in this.Shares)
                CatchUp(share);
        }

        public void DebugClearCache()
        {
            Log.LogInfo("Special key pressed, clearing cache");
            ClearCacheFiles2();
        }

        /// <summary>
        /// Example with drive letter X:, folderPath "Docs" and fileToSelect "a.txt": startPath is
        /// X:\Docs and pathToSelect is X:\Docs\a.txt. If that file exists, Explorer opens with it
        /// selected. If it does not exist but the name has an extension, the folder X:\Docs opens
        /// instead. A name without an extension is treated as a subfolder and opened.
        /// </summary>
        public void Explore(string folderPath, string fileToSelect)
        {
            // folderPath is appended directly after the drive root's backslash, so it should not
            // start with a separator of its own.
            var startPath = $"{_configurationManager.Configuration.DriveLetter}\\";
            if (!string.IsNullOrEmpty(folderPath))
                startPath += folderPath;

            if (string.IsNullOrEmpty(fileToSelect))
            {
                ExploreFolder(startPath);
            }
            else
            {
                var pathToSelect = Path.Combine(startPath, fileToSelect);
                if (File.Exists(pathToSelect))
                    Process.Start("explorer.exe", string.Format("/select,\"{0}\"", pathToSelect));
                else
                    ExploreFolder(Path.HasExtension(pathToSelect) ? startPath : pathToSelect);
            }
        }

        /// <summary>
        /// Does nothing when the directory is missing; the path is quoted so that spaces in it
        /// survive the command line.
        /// </summary>
        private static void ExploreFolder(string path)
        {
            if (Directory.Exists(path))
                Process.Start("explorer.exe", string.Format("\"{0}\"", path));
        }

        #region Logging helpers

        /// <summary>
        /// memberName and lineNumber are filled from the calling site. Only non-Info entries get
        /// the member and line prefix, only Error maps to LogSeverity.Error and every other type is
        /// logged as Verbose. Any failure, including a null managedShare, is written to FailLog
        /// instead of reaching the caller.
        /// </summary>
        private void LogShareDebug(string message, ManagedShare managedShare, bool includeStack = false, LogEntryType logEntryType = LogEntryType.Info, [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                var msg = "";

                if (logEntryType != LogEntryType.Info)
                    msg = $@"[{memberName}]  at line {lineNumber}: {Environment.NewLine}";

                msg = msg + message;

                if (includeStack)
                {
                    var st = new StackTrace().ToString();
                    msg = msg + Environment.NewLine + "StackTrace:" + Environment.NewLine + st + Environment.NewLine;
                }

                ShareLog.AddMessage(managedShare.AliasName, logEntryType == LogEntryType.Error ? LogSeverity.Error : LogSeverity.Verbose, msg);
            }
            catch (Exception mex)
            {
                FailLog.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), mex, "LogDebug201", "LogShareDebug");
            }
        }

        /// <summary>
        /// Unlike LogShareDebug, it always adds the message id, member and line. Info goes to
        /// LogInfo and Error goes to LogError with the assembly version. Any other entry type
        /// throws ArgumentOutOfRangeException, which this method's own catch sends to FailLog, so
        /// the message is lost but the caller sees no exception.
        /// </summary>
        private void LogSpaceManagerDebug(string messageId, string message, bool includeStack = false, LogEntryType logEntryType = LogEntryType.Info, [CallerMemberName] string memberName = null, [CallerLineNumber] int lineNumber = 0)
        {
            try
            {
                var msg = messageId + Environment.NewLine;
                msg = msg + $@"[{memberName}]  at line {lineNumber}: {Environment.NewLine}{message}{Environment.NewLine}";

                if (includeStack)
                {
                    var st = new StackTrace().ToString();
                    msg = msg + "StackTrace:" + Environment.NewLine + st + Environment.NewLine;
                }

                switch (logEntryType)
                {
                    case LogEntryType.Info:
                        Log.LogInfo(msg);
                        break;

                    case LogEntryType.Error:
                        Log.LogError(Assembly.GetExecutingAssembly().GetName().Version.ToString(), msg);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(logEntryType), logEntryType, null);
                }
            }
            catch (Exception mex)
            {
                FailLog.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), mex, "LogDebug202", "LogSpaceManagerDebug");
            }
        }

        /// <summary>
        /// The timer is stopped while writing so a slow WriteChangedShares cannot overlap the next
        /// tick. The flag is cleared before the write, so changes made during it set the flag again
        /// and are saved on the next round.
        /// </summary>
        private void SaveManagedSpaceTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            SaveManagedSpaceTimer.Stop();
            if (FilesystemChanged)
            {
                FilesystemChanged = false;
                WriteChangedShares();
            }
            SaveManagedSpaceTimer.Start();
        }

        #endregion

        #region helpers

        /// <summary>
        /// Routes this class's general messages to the space-manager log; FailLog below receives
        /// failures raised by the logging helpers themselves.
        /// </summary>
        private ILog Log
        {
            get { return _allLogs.SpaceManagerLog; }
        }

        private ILog FailLog
        {
            get { return _allLogs.TotalFailureLog; }
        }

        private IMultiItemLogWithSeverity ShareLog
        {
            get { return _allLogs.ShareLog ;}
        }

        /// <summary>
        /// Returns the shared CoreEventSource singleton rather than a per-instance tracer.
        /// </summary>
        private ICoreTrace CoreTrace
        {
            get { return CoreEventSource.Instance; }
        }

        #endregion

        /// <summary>
        /// Finds the share by ShareId, looks up the entry's parent in that share's VFileIdIndex by
        /// ParrentId, and returns what the VirtualFile overload gives for that parent. A parent id
        /// missing from the index also yields an empty string.
        /// </summary>
        public string GetVirtuelPath(RfVirtualFile rfVirtualFile)
        {
            var share = Shares.FirstOrDefault(s => s.ShareId == rfVirtualFile.ShareId);
            VirtualFile parent = null;
            // When the share id is not in Shares, share is null and an empty string results.
            if (share != null && share.VFileIdIndex.TryGetValue(rfVirtualFile.ParrentId, out parent))
                return GetVirtuelPath(parent);
            return string.Empty;
        }


        /// <summary>
        /// _allLogs is assigned before the VirtualDriveManager is built, because the manager takes
        /// SpaceManagerLog from it.
        /// </summary>
        public GarleVo(IGarleVoLog log, ISessionEventManager sessionEventManager, ITokenHandler tokenHandler, IDeviceIdProvider deviceIdProvider, IEventPublisher eventPublisher, FolderIconSetter folderIconSetter, ClientPcConfigurationManager configurationManager, SkinningLabels skinningLabels, ClientGatewayApiClient clientGatewayApiClient, FileCacheApiClient fileCacheApiClient)
            : this()
        {
            _sessionEventManager = sessionEventManager;
            _tokenHandler = tokenHandler;
            _deviceIdProvider = deviceIdProvider;
            _folderIconSetter = folderIconSetter;
            _eventPublisher = eventPublisher;
            _configurationManager = configurationManager;
            _skinningLabels = skinningLabels;
            _clientGatewayApiClient = clientGatewayApiClient;
            _fileCacheApiClient = fileCacheApiClient;

            this._allLogs = log;
            _virtualDriveManager = new VirtualDriveManager(_configurationManager, _skinningLabels, _allLogs.SpaceManagerLog, eventPublisher);
        }
        #region Download methods I

      
        /// <summary>
        /// If the local file already has the full length, the method returns true without any
        /// network traffic. Otherwise it deletes the partial file, downloads through
        /// InternalDownloadFile and writes a meta file. Exceptions end as false after the share
        /// state is published as not downloading.
        /// </summary>
        public bool StartSynchDownload(VirtualFile virtualFile, ManagedShare managedShare)
        {
            var result = false;
            try
            {
                SetParentFolderPath(virtualFile);

                // Choosing the disk name: an existing file under the internal name wins, then an
                // existing file under the upload name. With neither on disk, the upload name is
                // used unless it is empty, in which case the internal name is used.
                if (string.IsNullOrEmpty(virtualFile.DiskName))
                {
                    if (File.Exists(FilePathI(virtualFile, false)))//1
                    {
                        virtualFile.DiskName = virtualFile.InternalName;
                    }
                    else if (File.Exists(FilePathU(virtualFile, false)))//2
                    {
                        virtualFile.DiskName = virtualFile.UploadName;
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(virtualFile.UploadName))
                            virtualFile.DiskName = virtualFile.InternalName;
                        else
                            virtualFile.DiskName = virtualFile.UploadName;
                    }
                }

                // DownloadLocalFile is a shared field; InternalDownloadFile writes the download to
                // it, and the meta-file calls below use it.
                DownloadLocalFile = FilePathD(virtualFile, true);

                if (File.Exists(DownloadLocalFile))
                {
                    FileInfo fi = new FileInfo(DownloadLocalFile);
                    // Example: with EndOfFile 1000, a local file of 1000 bytes takes this
                    // shortcut. A 600-byte file falls through and is deleted below before a fresh
                    // download.
                    if (fi.Length == virtualFile.EndOfFile)
                    {
                        virtualFile.Local = true;
                        virtualFile.LocalPos = virtualFile.EndOfFile;
                        virtualFile.Attributes &= ~FileAttributes.Offline;
                        // Setting FilesystemChanged makes the next save-timer tick call
                        // WriteChangedShares.
                        FilesystemChanged = true;
                        CoreTrace.TraceLegacyMessage(virtualFile, "StartDownload of file", "File was already here", Tracing.LegacyTraceSeverity.Ts_15);
                        return true;
                    }
                }

                //Special case for failed Uploads
                virtualFile.DiskName = virtualFile.UploadName;

                SignalIdleDownload(managedShare.ShareId, true);
                LogSessionDownloadStart(virtualFile);

                if (File.Exists(DownloadLocalFile))
                {
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.Verbose, "Removing file for before download: " + DownloadPath);
                    File.Delete(DownloadLocalFile);
                    DeleteMetaFile(DownloadLocalFile, virtualFile);
                }

                // DownloadShareN is shared with the completion and progress callbacks. Its
                // counters are zeroed and the total set to EndOfFile, so the details view shows 0
                // of EndOfFile bytes.
                DownloadShareN = managedShare;
                DownloadShareN.Downloadtotal = 0;
                DownloadShareN.Downloadsend = 0;
                DownloadShareN.Downloadtotal = virtualFile.EndOfFile;
                SendShareEventMessage(DownloadShareN, ManagedShareEventType.DetailsUpdated);
                result = InternalDownloadFile(virtualFile);
                // The end of the session is logged here only on success; a false result from a 404
                // or IO failure is not logged as ended on this path.
                if (result)
                    LogSessionDownloadEnd(virtualFile, null, false);

                // The idle signal and the meta file below are written whether or not the download
                // succeeded.
                SignalIdleDownload(managedShare.ShareId, false);

                Log.LogInfo("StartSynchDownload done");

                CreateMetaDataFile(DownloadLocalFile, virtualFile);

                return result;
            }
            catch (WebException exception)
            {
                var errMessage = $"ERROR StartSynchDownload FileName: {virtualFile?.PublicName}{Environment.NewLine}Message: {exception.Message}{Environment.NewLine}Status: {exception.Status}{Environment.NewLine}WebException: {exception}";
                LogSpaceManagerDebug("!!!!!! WebException", errMessage, true, LogEntryType.Error);

                // Only the share-state message is published on this path, not the task overlay
                // toggle that SignalIdleDownload also sends.
                _eventPublisher.Publish(new SetShareStateMessage(virtualFile?.ShareId, false, ShareState.DownloadingDetails));
                LogSessionDownloadEnd(virtualFile, errMessage, false);
                return false;
            }
            catch (Exception exception)
            {
                var errMessage = $"ERROR StartSynchDownload FileName: {virtualFile?.PublicName}{Environment.NewLine}Message: {exception.Message}{Environment.NewLine}Exception: {exception}";
                LogSpaceManagerDebug("!!!!!!! General exception", errMessage, true, LogEntryType.Error);

                _eventPublisher.Publish(new SetShareStateMessage(virtualFile?.ShareId, false, ShareState.DownloadingDetails));
                LogSessionDownloadEnd(virtualFile, errMessage, false);
                return false;
            }
        }

        /// <summary>
        /// Publishes two messages: the share's DownloadingDetails state and the task overlay's
        /// downloading flag, both set from the same bool.
        /// </summary>
        private void SignalIdleDownload(string shareId, bool downloading)
        {
            _eventPublisher.Publish(new SetShareStateMessage(shareId, downloading, ShareState.DownloadingDetails));
            _eventPublisher.Publish(new ToggleTaskOverlayMessage { Downloading = downloading});
        }

        /// <summary>
        /// result is passed by ref from a lambda that captures InternalDownloadFile's local, so
        /// this sets that method's return value. The progress counters are reset and published
        /// whether the download failed or not.
        /// </summary>
        private void DownloadCompletedCallback(object sender, AsyncCompletedEventArgs e, ref bool result)
        {
            if (e.Error != null)
            {
                Log.LogException(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), e.Error, String.Format("Fail : {0}", DownloadPath));
                result = false;
            }
            else
                result = true;
            DownloadShareN.Downloadtotal = 0;
            DownloadShareN.Downloadsend = 0;
            SendShareEventMessage(DownloadShareN, ManagedShareEventType.DetailsUpdated);
        }

        private void ClientDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Throttles updates to at most about one per second. Example: after an update at
            // 10:00:00.5, an event at 10:00:01.2 is published, but one at 10:00:01.4 is skipped.
            if (DownloadlastInfoN.AddSeconds(1) < DateTime.Now)
            {
                DownloadlastInfoN = DateTime.Now;
                DownloadRecievedMessageBufferN.Add("Working");
                DownloadShareN.Downloadsend = e.BytesReceived;
                SendShareEventMessage(DownloadShareN, ManagedShareEventType.DetailsUpdated);
            }
        }

        /// <summary>
        /// Task.WaitAll blocks the caller until the web client finishes. Because WaitAll wraps
        /// failures in an AggregateException, the catch also looks at InnerException. A 404 or an
        /// IO inner exception returns false; anything else is rethrown for StartSynchDownload to
        /// handle.
        /// </summary>
        private bool InternalDownloadFile(VirtualFile virtualFile)
        {
            var result = false;
            try
            {
                // A connector that is not a GatewayConnector gives null here, and the exception
                // raised when the URL is built falls through to the rethrow.
                var connector = virtualFile.ManagedShare.GatewayConnector as GatewayConnector;
                // A fresh buffer is created for each download, so progress markers from an earlier
                // transfer are not kept.
                DownloadRecievedMessageBufferN = new BlockingCollection<string>();
                using (var wc = new AdvancedWebClient())
                {
                    // The DownloadUrlPath app setting is a format string that takes the domain
                    // URL, the share id and the upload name, in that order.
                    var uri = string.Format(ConfigurationManager.AppSettings["DownloadUrlPath"], connector.UserDomain.Domain.Url, virtualFile.ManagedShare.ShareId, virtualFile.UploadName);

                    wc.Headers.Set(HttpRequestHeader.Authorization, $"Bearer {_tokenHandler.GetAccessToken(false)}");

                    wc.DownloadFileCompleted += (sender, e) => DownloadCompletedCallback(sender, e, ref result);
                    wc.DownloadProgressChanged += ClientDownloadProgressChanged;
                    // RetryHelper gets a header refresh with a new access token as onFail, and an
                    // unauthorized-status test as retry, so only unauthorized failures lead to
                    // another attempt with the refreshed token.
                    Task.WaitAll(RetryHelper.ExecuteAsync(
                        executeAsync: () => wc.DownloadFileTaskAsync(new Uri(uri), DownloadLocalFile),
                        onFail: onException => wc.Headers.Set(HttpRequestHeader.Authorization, $"Bearer {_tokenHandler.GetAccessToken(false)}"),
                        retry: ex => ex.IsUnauthorizedStatusCode()));
                }


                return result;
            }
            catch (Exception ex)
            {

                var webException = ex as WebException;
                if (webException == null)
                {
                    if (ex.InnerException != null)
                    {
                        webException = ex.InnerException as WebException;
                    }

                }

                if (webException != null)
                {
                    if (webException.Status == WebExceptionStatus.ProtocolError)
                    {
                        var _wr = webException.Response as HttpWebResponse;
                        if (_wr.StatusCode == HttpStatusCode.NotFound)
                        {
                            Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex,
                                $"File {virtualFile.PublicName ?? ""} not found on server");
                            return false;
                        }
                    }

                    if (webException.InnerException != null && webException.InnerException is IOException)
                    {
                        Log.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, $"File {virtualFile.PublicName ?? ""} IO exception");
                        return false;
                    }
                }

                throw;
            }
        }
        #endregion

        public Action<bool, int> UpdateShareDetailProgressBar { private get; set; }

        /// <summary>
        /// Same role as DownloadCompletedCallback but for the DownloadShare and
        /// DownloadRecievedMessageBuffer pair. It posts "true" or a "Fail:" text, ignores any error
        /// from adding to the buffer, and always resets and publishes the progress counters.
        /// </summary>
        private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                    DownloadRecievedMessageBuffer.Add(String.Format("Fail: {0} - {1}", e.Error.Message, Downloadpath));
                else
                {
                    DownloadRecievedMessageBuffer.Add("true");
                }
            }
            catch (System.Exception) { }
            DownloadShare.Downloadtotal = 0;
            DownloadShare.Downloadsend = 0;
            SendShareEventMessage(DownloadShare, ManagedShareEventType.DetailsUpdated);
        }

        /// <summary>
        /// Same one-second throttle as ClientDownloadProgressChanged, applied to the non-N buffer
        /// and share.
        /// </summary>
        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (DownloadlastInfo.AddSeconds(1) < DateTime.Now)
            {
                DownloadlastInfo = DateTime.Now;
                DownloadRecievedMessageBuffer.Add("Working");
                DownloadShare.Downloadsend = e.BytesReceived;
                SendShareEventMessage(DownloadShare, ManagedShareEventType.DetailsUpdated);
            }
        }

        /// <summary>
        /// Returns the number of bytes the server sent for the given position and chunk. Negative
        /// codes mark failures: -100 for a WebException during the request, -200 for any other
        /// request failure, and -300 for a failure before or around the request, such as a null
        /// UploadUrl.
        /// </summary>
        public int StartDownloadFileCheck(VirtualFile virtualFile, ManagedShare managedShare, long pos, long chunk)
        {
            try
            {

                using (var wc = new AdvancedWebClient())
                {
                    virtualFile.UploadUrl = virtualFile.UploadUrl.ToLower().Replace("http:", "https:");

                    var uri = System.IO.Path.Combine(virtualFile.UploadUrl, "read.aspx");
                    var folder = System.IO.Path.Combine(_configurationManager.Configuration.TempFilePath, "DownloadTemp");
                    var file = virtualFile.UploadName;
                    var localFile = System.IO.Path.Combine(folder, file);
                    System.IO.Directory.CreateDirectory(folder);
                    try
                    {
                        wc.Headers.Add("Token", virtualFile.ManagedShare.ShareAcl.AclToken);
                        wc.Headers.Add("fileName", virtualFile.UploadName);
                        wc.Headers.Add("position", pos.ToString());
                        wc.Headers.Add("chunk", chunk.ToString());
                        // The whole response is read into memory, and only its length is used.
                        var buffer = wc.DownloadData(uri);
                        return buffer.Length;
                    }
                    catch (Exception ex)
                    {
                        var webException = ex as WebException;
                        if (webException != null)
                            return -100;
                        return -200;
                    }
                }

            }
            catch (Exception)
            {
                return -300;
            }
        }

        public byte[] desktopOn { private get; set; }
        public byte[] desktopShare { private get; set; }

        #region PrivateMethods

        /// <summary>
        /// Share data is removed first, then the cache; both helpers ignore their own errors, so
        /// this method does not throw for file system failures.
        /// </summary>
        public void ClearData()
        {
            DeleteShareData();
            DeleteCachedFiles();
        }

        /// <summary>
        /// AliasDisplay is read after AliasName is assigned, so the root entry's public name is
        /// taken from the updated share before the drive is notified.
        /// </summary>
        public void RenameShare(ManagedShare share, string newName)
        {
            share.AliasName = newName;
            share.Fileshare.PublicName = share.AliasDisplay;
            NotifyDriveFile(share.Fileshare, 4);
        }

        /// <summary>
        /// Publishes exactly one message with one of three outcomes. Failed is sent when the path
        /// resolves to no file, SharingCompanies is null or there is no GatewayConnector.
        /// ConnectusNotAllowed is sent when the share's company has the Connectus association.
        /// Otherwise the message carries the connector's UserDomain and ShowDialog stays true.
        /// </summary>
        public void CreatePublicLink(string path, bool email)
        {
            VirtualFile virtualFile = null;
            var found = FindVirtualFile(path, ref virtualFile);

            var publicLinkMessage = new CreatePublicLinkMessage { ShowDialog = true, VirtualFile = virtualFile, Email = email };
            // The connector is read before the found check; a path outside every share gives a
            // null connector, and it and a path that resolves to no file take the Failed branch.
            var connector = virtualFile?.ManagedShare?.GatewayConnector as GatewayConnector;

            if (!found || SharingCompanies == null || connector == null)
            {
                publicLinkMessage.Status = PublicLinkCreationStatus.Failed;
                publicLinkMessage.ShowDialog = false;
                _eventPublisher.Publish(publicLinkMessage);
                return;
            }

            // No match for the CompanyId leaves companyForLink null, and the link is then allowed.
            var companyForLink = SharingCompanies.FirstOrDefault(c => c.CompanyId == virtualFile.ManagedShare.CompanyId);

            if (companyForLink != null && companyForLink.AssociationType == AssociationType.Connectus)
            {
                publicLinkMessage.Status = PublicLinkCreationStatus.ConnectusNotAllowed;
                publicLinkMessage.ShowDialog = false;
                _eventPublisher.Publish(publicLinkMessage);
                return;
            }

            publicLinkMessage.UserDomain = connector.UserDomain;
            _eventPublisher.Publish(publicLinkMessage);
            return;
        }

        #endregion

        /// <summary>
        /// Deletes the directory above the temp path, with everything in it. Example: a
        /// TempFilePath of C:\Data\App\Temp removes C:\Data\App. A null or empty path does nothing,
        /// and all errors are ignored.
        /// </summary>
        private void DeleteCachedFiles()
        {
            try
            {
                var cachePath = _configurationManager.Configuration.TempFilePath;

                if (string.IsNullOrEmpty(cachePath))
                    return;

                var parent = Path.Combine(cachePath, "..");

                if (Directory.Exists(parent))
                    Directory.Delete(parent, true);
            }
            catch { /* ignored */ }
        }

        /// <summary>
        /// Under SaveShareListLock, removes SharesList.db and then every subdirectory whose full
        /// path contains "vshare", matched case-sensitively. A failure partway is swallowed, so
        /// later directories may remain.
        /// </summary>
        private void DeleteShareData()
        {
            try
            {
                lock (SaveShareListLock)
                {
                    var appDataPath = Path.Combine(_configurationManager.Configuration.UserConfigPath, "SharesList.db");
                    File.Delete(appDataPath);

                    var directories = Directory.EnumerateDirectories(_configurationManager.Configuration.UserConfigPath).Where(d => d.Contains("vshare"));
                    foreach (var dir in directories)
                    {
                        Directory.Delete(dir, true);
                    }
                }
            }
            catch { /* ignored */ }
        }
    }
}
