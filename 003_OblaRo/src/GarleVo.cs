/*
 * Moves files that could not be uploaded out of the share cache into recovery folders, keeps a
 * JSON ".RFMETA" sidecar beside each cached file, and tells the user about the move with a single
 * toast. MoveUploadQueToRecoverFolder clears the shared _temporaryDirCreated flag so that the
 * first MoveFileToTemporaryFolder call of a batch creates one timestamped folder, stored in
 * recoverFolderDir and reused by the rest of the batch. The metadata helpers build sidecar names
 * from a data file path, a hyphen, the public name and ".RFMETA", which lets create, move, delete
 * and rename find the same file. Also holds a developer check that counts share files and can
 * restore them, a guard that rejects items whose internal id equals their share or parent id, and
 * native declarations for file, token and folder-settings calls.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using Common;
using Foundation;
using Foundation.Logging;
using Newtonsoft.Json;
using DataAccess.Interfaces;
using System.Runtime.InteropServices;

namespace OblaRo
{
    public partial class GarleVo : IGarleVoEx, IGarleVo
    {
        /// <summary>
        /// Target folder of the current recovery batch, set by MoveFileToTemporaryFolder while
        /// _temporaryDirCreated is false and reused for every later file of that batch.
        /// </summary>
        private string recoverFolderDir;
        private bool cancelDownload;
        private DateTime cancelDownloadTime;
        private DateTime DownloadlastInfoN;
        private BlockingCollection<string> DownloadRecievedMessageBufferN;
        private AdvancedWebClient DownloadwebClientN;
        private ManagedShare DownloadShareN;
        private string DownloadPath;
        private string DownloadLocalFile;

        private BlockingCollection<string> UploadRecievedMessageBuffer;
        private string Upload_SERVER_ADDRESS;
        private AdvancedWebClient UploadwebClient;
        private Stopwatch UploadStopWatch;
        private long UploadfileSize;
        private int UploadActualChunkSize;
        private FileStream Uploadstream;
        private ClientJournalEvent UploadclientJournalEvent;
        private string UploadFilename;
        private ManagedShare UploadmanagedShare;
        public Action<ToastEvent> ViewToastEvent;

        private bool failUpload;
        private bool blnPauseLog;

        private int percent;
        private string uploadFilenameTmp;
        
        private BlockingCollection<string> DownloadRecievedMessageBuffer;
        private AdvancedWebClient DownloadwebClient;
        private ManagedShare DownloadShare;
        private string Downloadpath;
        private string DownloadLocalfile;
        private DateTime DownloadlastInfo;

        private BlockingCollection<string> testblock;
        private string testblockTester;

        private readonly ITokenHandler _tokenHandler;
        private readonly ISessionEventManager _sessionEventManager;
        private readonly OblaRo.DeviceId.IDeviceIdProvider _deviceIdProvider;
        private readonly Common.Events.IEventPublisher _eventPublisher;
        private readonly ClientPcConfigurationManager _configurationManager;
        private readonly Common.Skinning.SkinningLabels _skinningLabels;
        private readonly ApiInterface.ClientGatewayApiClient _clientGatewayApiClient;
        private readonly ApiInterface.FileCacheApiClient _fileCacheApiClient;
        private readonly OblaRo.VirtualDriveManagement.IVirtualDriveManager _virtualDriveManager;
        private readonly FolderIconSetter _folderIconSetter;
        private GeneralNetworkStatusCodes machineNetworkStatus;

        IGarleVoLog _allLogs;

        #region extern
        private const uint ERROR_ACCESS_DENIED = 5;
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        private const uint FILE_ATTRIBUTE_NORMAL = 128; //0x00000080;
        private const uint FILE_READ_DATA = (0x0001); // file & pipe
        private const uint FILE_WRITE_DATA = (0x0002); // file & pipe
        private const uint FILE_APPEND_DATA = (0x0004); // file
        private const uint FILE_READ_EA = (0x0008); // file & directory
        private const uint FILE_WRITE_EA = (0x0010); // file & directory

        private const uint FILE_READ_ATTRIBUTES = (0x0080); // all
        private const uint FILE_WRITE_ATTRIBUTES = (0x0100); // all

        private const uint SYNCHRONIZE = (0x00100000);
        private const uint READ_CONTROL = 0x00020000;
        private const uint STANDARD_RIGHTS_READ = READ_CONTROL;
        private const uint STANDARD_RIGHTS_WRITE = READ_CONTROL;
        /// <summary>
        /// OR of the file-specific read bits: 0x80 | 0x1 | 0x8 | 0x20000 | 0x100000 = 0x120089, the
        /// Windows FILE_GENERIC_READ mask rather than the 0x80000000 generic-read bit.
        /// </summary>
        private const uint GENERIC_READ = (FILE_READ_ATTRIBUTES | FILE_READ_DATA | FILE_READ_EA | STANDARD_RIGHTS_READ | SYNCHRONIZE);
        /// <summary>
        /// Same construction for writing: 0x4 | 0x100 | 0x2 | 0x10 | 0x20000 | 0x100000 = 0x120116,
        /// matching FILE_GENERIC_WRITE.
        /// </summary>
        private const uint GENERIC_WRITE = (FILE_APPEND_DATA | FILE_WRITE_ATTRIBUTES | FILE_WRITE_DATA | FILE_WRITE_EA | STANDARD_RIGHTS_WRITE | SYNCHRONIZE);

        /// <summary>
        /// Win32 CreateFile wrapped to return a SafeFileHandle, which closes the handle on dispose;
        /// the .NET FileShare, FileMode and FileAttributes enums are passed as is because their
        /// values equal the Win32 flags.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(
            string lpFileName,
            uint dwDesiredAccess,
            FileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            FileMode dwCreationDisposition,
            FileAttributes dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// On success the string written to ptrSid is allocated by the system and has to be
        /// released with LocalFree.
        /// </summary>
        [DllImport("advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid(
            IntPtr pSID,
            out IntPtr ptrSid);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Copies the requested token information class into a caller-supplied buffer; ReturnLength
        /// reports the size needed when the buffer is too small.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(
            IntPtr TokenHandle,
            TOKEN_INFORMATION_CLASS TokenInformationClass,
            IntPtr TokenInformation,
            int TokenInformationLength,
            out int ReturnLength);

        /// <summary>
        /// EFS decryption of a file or folder; the second argument is reserved and must be 0.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool DecryptFile(string path, int reservedMustBeZero);

        /// <summary>
        /// Reads or writes the folder customization settings described by pfcs, depending on the
        /// flags in dwReadWrite.
        /// </summary>
        [DllImport("Shell32.dll", CharSet = CharSet.Auto)]
        private static extern uint SHGetSetFolderCustomSettings(
            ref LPSHFOLDERCUSTOMSETTINGS pfcs,
            string pszPath,
            uint dwReadWrite);

        #endregion

        private System.Timers.Timer CacheCleanupTimer;
        private System.Timers.Timer SaveManagedSpaceTimer;

        private ClientInfo clientInfo;

        private Task NetworkTransmitTask;
        private Task NetworkReciverTask;
        private Task DownloadTask;
        private Task DirectDownloadTask;
        private Task _compileJournalsTask;
        private Task _updateSharesTask;
        public bool Stop;
        /// <summary>
        /// File name for the last-clean marker.
        /// </summary>
        private const string lastCleanName = "lastClean.cfg";
        private DateTime lastLogin;
        private long CheckedFolders;
        private long CheckedFiles;
        public List<ManagedShare> sharesWithSubshares;

        /// <summary>
        /// Developer tool: resets the check counters, asks whether files should be restored to a
        /// fresh folder and whether they should be uploaded again, walks the share through
        /// CheckFiles and shows the totals in a message box.
        /// </summary>
        public void DevToolsLocalJournalCheckFile(ManagedShare managedShare)
        {
            CheckedFiles = 0;
            CheckedFolders = 0;

            CheckedFailed = 0;
            CheckedOk = 0;
            CheckedSkibbed = 0;

            // Removes the previous missing-files list for this share so this run starts it afresh;
            // failures such as a missing temp folder are ignored.
            try
            {
                File.Delete(_configurationManager.Configuration.TempFilePath + "\\" + managedShare.ShareId + "_Missingfiles.txt");
            }
            catch (Exception)
            {
            }

            // Both questions default to No, so pressing Enter leaves restore and re-upload off.
            RestorePath = (MessageBoxResult.Yes == MessageBox.Show("Restore Path?", "Restore files", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No));
            UploadFilesAgain = (MessageBoxResult.Yes == MessageBox.Show("Upload files?", "Restore files", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No));
            // Restore target sits beside the temp folder, for example "r2024-05-01-13-45-10" with
            // seconds in the name, so each run gets its own folder.
            RestorePathName = Path.Combine(_configurationManager.Configuration.TempFilePath, "..", "r" + (DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")));

            CheckFiles(managedShare.Fileshare);
            MessageBox.Show("Status: " + "Files: " + CheckedFiles + " Folders: " + CheckedFolders + " Ok: " + CheckedOk + " Failed: " + CheckedFailed + " Skibbed: " + CheckedSkibbed);
        }

        /// <summary>
        /// Moves every non-directory journal entry of a failed upload queue into one new recovery
        /// folder, logging start and end to the share log.
        /// </summary>
        private void MoveUploadQueToRecoverFolder(List<Common.LocalJournal> localList, ManagedShare managedShare)
        {
            string logMess = $"Move Upload Que To Recover Folder Starts"; 
            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.OutgoingMessageDebug, logMess);
            // Reads localList[0] before the try block, so an empty list throws here instead of
            // being logged; the toast is shown once, before any file is moved.
            ShowMoveFilesToTempToast(localList[0], null, managedShare, true);
            try
            {
                // Clearing the flag makes the first MoveFileToTemporaryFolder call build a new
                // timestamped recovery folder for this batch.
                _temporaryDirCreated = false;
                foreach (var journal in localList)
                {
                    // Exact comparison: an entry is skipped only when its attributes are Directory
                    // and nothing else.
                    if (journal.vFile.Attributes != FileAttributes.Directory)
                    {
                        MoveFileToTemporaryFolder(journal.vFile, managedShare);
                    }
                }
                // Cleared again so the next batch does not reuse this batch's folder.
                _temporaryDirCreated = false;
            }
            catch (Exception ex)
            {
                LogShareDebug("MUQ001 " + ex.Message, managedShare, true, LogEntryType.Error, "MoveUploadQueToRecoverFolder");
            }
            logMess = $"Move Upload Que To Recover Folder Ends"; ;
            ShareLog.AddMessage(managedShare.AliasName, LogSeverity.OutgoingMessageDebug, logMess);
        }

        /// <summary>
        /// Moves one cached file into a hidden NotUploadedFiles folder under FilePath, stored under
        /// its disk name and carrying its metadata sidecar along; errors are logged and not thrown.
        /// </summary>
        private void MoveFileToLocalTemporaryFolder(VirtualFile virtualFile, string pathFrom )
        {
            try
            {
                string recoverToFolderDir = "";
                string filename = "";
                string localPathTo = "";
                recoverToFolderDir = Path.Combine(_configurationManager.Configuration.FilePath, "NotUploadedFiles");
                // The folder is created and hidden only when it is missing, so hiding happens on
                // first use.
                if (!Directory.Exists(recoverToFolderDir))
                {
                    Directory.CreateDirectory(recoverToFolderDir);
                    DirectoryInfo di1 = new DirectoryInfo(recoverToFolderDir);
                    di1.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                }
                if (virtualFile.Attributes != FileAttributes.Directory)
                {
                    if (File.Exists(pathFrom))
                    {
                        localPathTo = Path.Combine(recoverToFolderDir, virtualFile.DiskName);
                        // An earlier copy with the same disk name is overwritten, because
                        // File.Move refuses an existing target.
                        if (File.Exists(localPathTo))
                        {
                            File.Delete(localPathTo);
                        }
                        File.Move(pathFrom, localPathTo);
                        // Runs after the data move with the old path, so the sidecar named after
                        // pathFrom follows the file, or a new one is written when none exists.
                        MoveMetaData(pathFrom, localPathTo, virtualFile);

                        FileAttributes attributes = File.GetAttributes(localPathTo);

                        if ((attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                        {
                            // Assignment rather than OR: every other attribute, such as ReadOnly,
                            // is replaced by Hidden alone.
                            attributes = FileAttributes.Hidden;
                            File.SetAttributes(localPathTo, attributes);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.ErrorMessage, "0KBFIX3 - move filen failed");
                LogSpaceManagerDebug("0KBFIX4",ex.Message, true, LogEntryType.Information, "MoveFileToLocalTemporaryFolder");
            }
        }

        /// <summary>
        /// Moves one file into the batch's recovery folder, rebuilding its archived folder path
        /// beneath it and avoiding name clashes; failures are logged under MUQ002.
        /// </summary>
        private void MoveFileToTemporaryFolder(VirtualFile virtualFile, ManagedShare managedShare)
        {
            try
            {
                string logMess;
                logMess = $"Move file To Recover Folder Starts, File: {virtualFile.PublicName}"; ;
                ShareLog.AddMessage(managedShare.AliasName, LogSeverity.OutgoingMessageDebug, logMess);
                string filename = "";
                string pathF = "";
                if (!_temporaryDirCreated)
                {
                    // Name includes the time only to the minute, so two batches started within the
                    // same minute share one folder.
                    recoverFolderDir = Path.Combine(_configurationManager.Configuration.DataDrive, "IxreVex Not uploaded files(" + (DateTime.Now.ToString("yyyy-MM-dd HH-mm")) + ")");
                    if (!Directory.Exists(recoverFolderDir))
                    {
                        Directory.CreateDirectory(recoverFolderDir);
                        logMess = $"Recover folder :'{"IxreVex Not uploaded files(" + (DateTime.Now.ToString("yyyy - MM - dd HH - mm")) + ")"}' created";
                        ShareLog.AddMessage(managedShare.AliasName, LogSeverity.OutgoingMessageDebug, logMess);
                    }
                    _temporaryDirCreated = true;
                }
                // Writes the fallback back onto the VirtualFile, so a file with no archived path
                // is stored, and from then on described, under "DirectoryMissing".
                virtualFile.ArchivedFullName = string.IsNullOrEmpty(virtualFile.ArchivedFullName) ? "DirectoryMissing":virtualFile.ArchivedFullName;
                pathF = Path.Combine(recoverFolderDir, virtualFile.ArchivedFullName);
                CreateDir(pathF);
                // Looks for the cached copy first at TempFilePath\ShareId\DiskName; if absent,
                // falls back to FilePath\UploadName.
                string tmpFilenName = Path.Combine(_configurationManager.Configuration.TempFilePath, managedShare.ShareId, virtualFile.DiskName);
                if (!File.Exists(tmpFilenName))
                {
                    tmpFilenName = Path.Combine(_configurationManager.Configuration.FilePath, virtualFile.UploadName);
                }
                if (File.Exists(tmpFilenName))
                {
                    filename = Path.Combine(recoverFolderDir, virtualFile.ArchivedFullName, virtualFile.PublicName);
                    // Keeps the public name but appends a counter on clashes, so a file that
                    // already exists in the recovery folder is never overwritten.
                    MoveFileWithDuplicate(tmpFilenName, filename, 0);
                    FileAttributes attrib = File.GetAttributes(filename);
                    if ((attrib & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        // Unhides the file so it is visible in the recovery folder, since cached
                        // copies can carry the Hidden attribute.
                        attrib = RemoveAttribute(attrib, FileAttributes.Hidden);
                        File.SetAttributes(filename, attrib);
                    }
                    logMess = $"File:{virtualFile.PublicName} moved to recoved folder: {recoverFolderDir} ";
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.OutgoingMessageDebug, logMess);
                }
                else
                {
                    logMess = $"File not found  can't move : {virtualFile.PublicName} ";
                    ShareLog.AddMessage(managedShare.AliasName, LogSeverity.OutgoingMessageDebug, logMess);
                }
            }
            catch (Exception ex)
            {
                LogShareDebug("MUQ002 " + ex.Message, managedShare, true, LogEntryType.Error, "MoveFileToTemporaryFolder");
            }
        }


        /// <summary>
        /// Creates dirTmp and any missing parents; a failure is logged under MUQ003 and not thrown,
        /// so a later move into the folder fails instead.
        /// </summary>
        private void CreateDir(string dirTmp)
        {
            try
            {
                if (!Directory.Exists(dirTmp))
                {
                    Directory.CreateDirectory(dirTmp);
                }
            }
            catch (Exception ex)
            {
                LogSpaceManagerDebug("MUQ003", "Can't create directory: " + dirTmp + " " + ex.Message, false, LogEntryType.Error, "CreateDir");
            }
        }

        /// <summary>
        /// Moves pathFrom to pathTo, or to the first free name with a counter. Example: "a.txt"
        /// exists, so it tries "a(1).txt"; that exists too, so "(1)" is stripped and "a(2).txt" is
        /// tried. Exceptions from File.Move reach the caller.
        /// </summary>
        private void MoveFileWithDuplicate(string pathFrom, string pathTo, int count = 0)
        {
            if (File.Exists(pathTo))
            {
                var dirname = Path.GetDirectoryName(pathTo);
                var extension = Path.GetExtension(pathTo);
                var filename = Path.GetFileNameWithoutExtension(pathTo);
                if (count > 0)
                {
                    // Strips the previous attempt's counter so the counters do not pile up as
                    // "a(1)(2)".
                    filename = RemoveCount(filename, count);
                }
                count++;
                string newName1 = filename + "(" + count + ")" + extension;
                var pathTo1 = Path.Combine(dirname, newName1);
                MoveFileWithDuplicate(pathFrom, pathTo1, count);
            }
            else
            {
                File.Move(pathFrom, pathTo);
            }
        }

        private string RemoveCount(string name, int count)
        {
            // String.Replace removes every occurrence of "(count)" in the name.
            return name.Replace("(" + count + ")", "");
        }

        /// <summary>
        /// Builds a clash-free target under the archived path by adding "(duplicate" plus a
        /// timestamp to the seconds and ")" and then the Mime value, which stands in the
        /// extension's place; returns null if building the path throws.
        /// </summary>
        private string MakeDuplicateName(string recoverFolderDir, VirtualFile virtualFile)
        {
            string pathTo = "";
            try
            {
                pathTo = Path.Combine(recoverFolderDir, virtualFile.ArchivedFullName, virtualFile.PublicName + "(duplicate" + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ")" + virtualFile.Mime);
                return pathTo;
            }
            catch (Exception ex)
            {
                LogShareDebug("MUQ004 " + ex.Message, virtualFile.ManagedShare, true, LogEntryType.Error, "MakeDuplicateName");
                return null;
            }
        }

        /// <summary>
        /// Shows at most one toast until _showToastOnce is cleared elsewhere; moveQueue, the
        /// response code and the journal type choose the message, and errors while raising the
        /// toast are ignored.
        /// </summary>
        private void ShowMoveFilesToTempToast(LocalJournal localJournal, FileUploadDto fileResponse, ManagedShare managedShare, bool moveQueue = false)
        {
            if (!_showToastOnce)
            {
                try
                {
                    // Data1 is this fixed folder under DataDrive, not recoverFolderDir.
                    string recoverToFolderDir = Path.Combine(_configurationManager.Configuration.DataDrive, "IxreVex_Not_Uploadedfiles");

                    if (moveQueue)
                    {
                        // Message id by journal type: delete gives Move_To_Tmp_4, create gives
                        // Move_To_Tmp_2, anything else gives Move_To_Tmp_3; this toast stays for
                        // 40.
                        AddToastEventUi(new ToastEvent()
                        {
                            MessageId = localJournal.LocalJournalType == ClientJournalEventType.LocalFileDelete ? "Move_To_Tmp_4" : localJournal.LocalJournalType == ClientJournalEventType.LocalFileCreate ? "Move_To_Tmp_2" : "Move_To_Tmp_3",
                            ToastEventType = ToastEventType.MovedNotUploadedFile,
                            Data1 = recoverToFolderDir,
                            Data2 = managedShare.AliasName,
                            Timer = 40
                        });
                        _showToastOnce = true;
                        return;
                    }
                    // Any code other than ParentNotFound or DeniedAccess shows nothing and leaves
                    // the flag unset, so a later call can still show a toast.
                    if (fileResponse != null && fileResponse.Code.HasValue)
                    {
                        if (fileResponse.Code.HasValue)
                        {
                            if (fileResponse.Code.Value == FileResponseCode.ParentNotFound)
                            {
                                AddToastEventUi(new ToastEvent()
                                {
                                    MessageId = "Move_To_Tmp_1",
                                    ToastEventType = ToastEventType.MovedNotUploadedFile,
                                    Data1 = recoverToFolderDir,
                                    Timer = 10
                                });
                                _showToastOnce = true;
                            }
                            else if (fileResponse.Code.Value == FileResponseCode.DeniedAccess)
                            {
                                AddToastEventUi(new ToastEvent()
                                {
                                    MessageId = localJournal.LocalJournalType == ClientJournalEventType.LocalFileDelete ? "Move_To_Tmp_4" : localJournal.LocalJournalType == ClientJournalEventType.LocalFileCreate ? "Move_To_Tmp_2" : "Move_To_Tmp_3",
                                    ToastEventType = localJournal.LocalJournalType != ClientJournalEventType.LocalFileDelete ? ToastEventType.MovedNotUploadedFile : ToastEventType.DeletedLocalFile,
                                    Data1 = recoverToFolderDir,
                                    Data2 = managedShare.AliasName,
                                    Timer = 20
                                });
                                _showToastOnce = true;
                            }
                        }

                    }
                    else
                    {
                        // Without a response or a response code, the generic parent-not-found
                        // message is shown.
                        AddToastEventUi(new ToastEvent()
                        {
                            MessageId = "Move_To_Tmp_1",
                            ToastEventType = ToastEventType.MovedNotUploadedFile,
                            Data1 = recoverToFolderDir,
                            Timer = 10
                        });
                        _showToastOnce = true;
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Writes the VirtualFile as indented JSON to "&lt;path&gt;-&lt;PublicName&gt;.RFMETA"
        /// beside the data file; sidecars themselves and thumbs.db and desktop.ini are skipped, and
        /// an existing sidecar is never overwritten.
        /// </summary>
        private void CreateMetaDataFile(string path, VirtualFile virtualFile)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return;
                var ext = Path.GetExtension(path);
                if (ext == ".RFMETA")
                {
                    return;
                }
                var pathMeta = "";
                string filename = Path.GetFileNameWithoutExtension(path);
                if (!string.IsNullOrEmpty(filename) && !string.IsNullOrEmpty(filename.Trim()))
                {
                    try
                    {
                        if (virtualFile.PublicName.ToLower() != "thumbs.db" && virtualFile.PublicName.ToLower() != "desktop.ini")
                        {
                            var metaPath = path + "-" + virtualFile.PublicName;
                            // Caps the name length. Example: a 260-character metaPath is cut to
                            // 240, and the extension makes it 247.
                            if (metaPath.Length > 250)
                            {
                                metaPath = metaPath.Substring(0, 240);
                            }
                            // Path.Combine with one argument returns it unchanged; this only
                            // appends the extension.
                            pathMeta = Path.Combine(metaPath + ".RFMETA");
                            // Sets ArchivedFullName from the parent's virtual path before
                            // serializing, so the sidecar records the folder the file belongs in;
                            // this also changes the caller's object.
                            virtualFile.ArchivedFullName = GetVirtuelPath(virtualFile.Parent);

                            // A sidecar is written only while the data file exists.
                            if (File.Exists(path))
                            {
                                if (!File.Exists(pathMeta))
                                {
                                    File.AppendAllText(pathMeta, JsonConvert.SerializeObject(virtualFile, Formatting.Indented));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string logMess1 = $"CMD910 can't create metadada path: {path}, filename: {filename}, {ex.Message}";
                        ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.OutgoingMessageDebug, logMess1);
                    }
                }
                else
                {
                    string logMess1 = $"CMD911 can't create metadada filename is null path:{path}";
                    LogSpaceManagerDebug("", logMess1, true, LogEntryType.Error, "CreateMetaDataFile");
                }

            }
            catch (Exception)
            {

                string logMess = $"CMD913 can't create metadada";
                ShareLog.AddMessage(virtualFile.ManagedShare.AliasName, LogSeverity.OutgoingMessageDebug, logMess);
            }
        }

        /// <summary>
        /// Moves the sidecar named after pathFrom to the one named after pathTo; if there is no
        /// source sidecar, a fresh one is created for pathTo, so the data file should already be at
        /// pathTo.
        /// </summary>
        private void MoveMetaData(string pathFrom, string pathTo, VirtualFile vf)
        {
            string FromPath = "";
            string Targetpath = "";

            var extension = Path.GetExtension(pathFrom);
            if (extension == ".RFMETA")
            {
                return;
            }
            try
            {
                // With vf null this comparison is false, and vf.PublicName below then throws,
                // which the catch logs under CMD916.
                if (vf?.PublicName.ToLower() == "thumbs.db" || vf?.PublicName.ToLower() == "desktop.ini")
                {
                    return;
                }

                if (!string.IsNullOrEmpty(pathFrom) && !string.IsNullOrEmpty(pathTo))
                {
                    var filename = Path.GetFileNameWithoutExtension(pathTo);
                    if (!string.IsNullOrEmpty(filename) && !string.IsNullOrEmpty(filename?.Trim()))
                    {
                        FromPath = pathFrom + "-" + vf.PublicName + ".RFMETA";
                        Targetpath = pathTo + "-" + vf.PublicName + ".RFMETA";

                        if (File.Exists(FromPath))
                        {
                            File.Move(FromPath, Targetpath);
                        }
                        else
                        {
                            CreateMetaDataFile(pathTo, vf);
                        }
                    }
                    else
                    {
                        string logMess1 = $"CMD914 can't move metadada file filename is null, pathTo{pathFrom} , filename: {pathTo}";
                        LogSpaceManagerDebug("", logMess1, true, LogEntryType.Error, "MoveMetaData");
                    }
                }
                else
                {
                    string logMess1 = $"CMD915 can't move metadada file pathTo or pathFrom is null";
                    LogSpaceManagerDebug("", logMess1, true, LogEntryType.Error, "MoveMetaData");
                }

            }
            catch (Exception ex)
            {
                string logMess = $"CMD916 can't move metadada file pathFrom: {ex.Message}";
                ShareLog.AddMessage(vf.ManagedShare.AliasName, LogSeverity.OutgoingMessageDebug, logMess);
            }
        }
        /// <summary>
        /// Deletes the sidecar that belongs to path; File.Delete does nothing when it is missing,
        /// so only path or permission errors reach the log.
        /// </summary>
        private void DeleteMetaFile(string path, VirtualFile vf)
        {
            string FromPath = "";
            try
            {
                if (vf != null)
                {
                    if (vf?.PublicName.ToLower() != "thumbs.db" && vf?.PublicName.ToLower() != "desktop.ini")
                    {
                        FromPath = path + "-" + vf.PublicName + ".RFMETA";
                        File.Delete(FromPath);
                    }
                }
            }
            catch (Exception ex)
            {
                ShareLog.AddMessage(vf?.ManagedShare.AliasName, LogSeverity.OutgoingMessageDebug, "CHK909 Delete of DATA META file failed: " + ex.Message + " - path: " + (!string.IsNullOrEmpty(path) ? path : "path is null"));
            }
        }


        /// <summary>
        /// After a rename, moves the cached file's sidecar from the old public name to the new one,
        /// for example "abc-a.doc.RFMETA" to "abc-b.doc.RFMETA" for disk name "abc"; directories
        /// and sidecars are skipped.
        /// </summary>
        void RenameMetaData(string oldName, VirtualFile vf)
        {
            string FromMetaPath = "";
            string ToMetaPath = "";
            string diskPath = "";
            try
            {
                if (vf.Attributes.HasFlag(FileAttributes.Directory)) return;
                var extension = Path.GetExtension(oldName);
                if (extension == ".RFMETA")
                {
                    return;
                }
                diskPath = Path.Combine(_configurationManager.Configuration.TempFilePath, vf.ManagedShare.ShareId, vf.DiskName);
                FromMetaPath = Path.Combine(_configurationManager.Configuration.TempFilePath, vf.ManagedShare.ShareId, vf.DiskName + "-" + oldName + ".RFMETA");
                ToMetaPath = Path.Combine(_configurationManager.Configuration.TempFilePath, vf.ManagedShare.ShareId, vf.DiskName + "-" + vf.PublicName + ".RFMETA");
                // Nothing happens unless the cached data file exists in TempFilePath\ShareId.
                if (File.Exists(diskPath))
                {
                    if (File.Exists(FromMetaPath))
                    {
                        // File.Move throws if a sidecar under the new name already exists; the
                        // catch logs it under CMD919.
                        File.Move(FromMetaPath, ToMetaPath);
                    }
                    else
                    {
                        if (!File.Exists(ToMetaPath))
                        {
                            // Switches to the data file path because CreateMetaDataFile appends
                            // "-PublicName.RFMETA" itself.
                            ToMetaPath = Path.Combine(_configurationManager.Configuration.TempFilePath, vf.ManagedShare.ShareId, vf.DiskName);
                            CreateMetaDataFile(ToMetaPath, vf);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string logMess = $"CMD919 can't rename metadada {ex.Message}";
                ShareLog.AddMessage(vf.ManagedShare.AliasName, LogSeverity.OutgoingMessageDebug, logMess);
            }
        }

        /// <summary>
        /// Stops an upload whose internal id equals its share id or parent id, compared without
        /// regard to case, by logging the case and throwing InternalNameException.
        /// </summary>
        void InternalNameCheck(RfVirtualFile RfVirtualFile, ClientJournalEventType fileJournalEventType)
        {
            string errMess = "";
            bool hasFailed = false;
            if (!string.IsNullOrEmpty(RfVirtualFile.ShareId) && !string.IsNullOrEmpty(RfVirtualFile.InternalName))
            {
                if (RfVirtualFile.ShareId.Equals(RfVirtualFile.InternalName, StringComparison.OrdinalIgnoreCase))
                {
                    errMess = $"ERROR in upload : Internalname the same as ShareID: {RfVirtualFile.ShareId}- Id: {RfVirtualFile.InternalName}";
                    hasFailed = true;
                }
            }
            if (!string.IsNullOrEmpty(RfVirtualFile.ParrentId) && !string.IsNullOrEmpty(RfVirtualFile.InternalName))
            {
                if (RfVirtualFile.ParrentId.Equals(RfVirtualFile.InternalName, StringComparison.OrdinalIgnoreCase))
                {
                    // When both ids match, this message replaces the share-id one, so only the
                    // parent case is logged.
                    errMess = $"ERROR in upload: Internalname the same as ParrentID  {RfVirtualFile.ParrentId} - Id: {RfVirtualFile.InternalName}";
                    hasFailed = true;
                }
            }
            if (hasFailed)
            {
                // The event type is appended directly, with no separator before
                // "ClientJournalEventType".
                errMess = errMess + $"ClientJournalEventType: {fileJournalEventType}";
                // Logs under the executing assembly's version string.
                Log.LogError(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(), errMess);
                throw new InternalNameException();
            }
        }
    }



}
