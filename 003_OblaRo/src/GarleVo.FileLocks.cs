using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Common;

namespace OblaRo
{
    /// <summary>
    /// Tells the client that something changed in a share. Path is the share's folder on the
    /// drive (drive letter, backslash, share name), as the client finds the share by it.
    /// </summary>
    public class ShareEventMessage
    {
        public ShareEventMessage(string path, ManagedShareEventType type)
        {
            Path = path;
            Type = type;
        }

        public string Path { get; }
        public ManagedShareEventType Type { get; }
    }

    public partial class GarleVo
    {
        private readonly Dictionary<string, DateTime> _fileLockMessageTimes = new Dictionary<string, DateTime>();

        private static string FileCacheUrl => ConfigurationManager.AppSettings["FileCacheUrl"] ?? "https://filecache01.";

        /// <summary>
        /// Local journals name a change as the drive saw it; the file service names the same
        /// changes LocalAdd, LocalUpdate, LocalDelete and LocalMove.
        /// </summary>
        private static ClientJournalEventType FileServiceEventType(ClientJournalEventType type)
        {
            switch (type)
            {
                case ClientJournalEventType.Create:
                    return ClientJournalEventType.LocalAdd;
                case ClientJournalEventType.Update:
                    return ClientJournalEventType.LocalUpdate;
                case ClientJournalEventType.Delete:
                    return ClientJournalEventType.LocalDelete;
                case ClientJournalEventType.Rename:
                    return ClientJournalEventType.LocalMove;
                default:
                    return type;
            }
        }

        /// <summary>
        /// The WPF message box, in a method of its own: a method that names it cannot be compiled
        /// where WPF is absent (under Mono), so the upload path calls it through here.
        /// </summary>
        private static void ShowMessageBox(string message)
        {
            System.Windows.MessageBox.Show(message);
        }

        public List<ManagedShare> GetSharesList()
        {
            return Shares.ToList();
        }

        private void SendShareEventMessage(ManagedShare managedShare, ManagedShareEventType managedShareEventType)
        {
            _eventPublisher.Publish(new ShareEventMessage(_configurationManager.Configuration.DriveLetter + "\\" + managedShare.ShareName, managedShareEventType));
        }

        /// <summary>
        /// Puts a local journal into its share's upload queue. A new file is queued as a Create;
        /// a later change of a file whose Create still waits goes into that Create, so the Create
        /// carries the content (a Create without an UploadName is not sent).
        /// </summary>
        private void CompileJournals(LocalJournal localJournal, ManagedShare managedShare)
        {
            using (CoreTrace.TraceCompileJournals(localJournal, managedShare))
            {
                if (localJournal.LocalJournalType == ClientJournalEventType.OpenedNew)
                    localJournal.LocalJournalType = ClientJournalEventType.Create;

                lock (managedShare.LocalClientJournalSync)
                {
                    var waitingCreate = managedShare.LocalClientJournals.LastOrDefault(j => !j.Transmitting
                        && j.LocalJournalType == ClientJournalEventType.Create && j.vFile.InternalName == localJournal.vFile.InternalName);
                    if (waitingCreate != null && localJournal.LocalJournalType == ClientJournalEventType.Update)
                    {
                        // The replaced record's upload copy and its .RFMETA are named by no journal any more.
                        if (!string.IsNullOrEmpty(waitingCreate.vFile.UploadName) && waitingCreate.vFile.UploadName != localJournal.vFile.UploadName)
                            foreach (var copy in Directory.GetFiles(_configurationManager.Configuration.FilePath, waitingCreate.vFile.UploadName + "*"))
                                File.Delete(copy);
                        waitingCreate.vFile = localJournal.vFile;
                        waitingCreate.JournalCreate = localJournal.JournalCreate;
                        return;
                    }
                    managedShare.LocalClientJournals.Add(localJournal);
                }
                LogPendingTransferSessionEvent(localJournal.vFile, localJournal.LocalJournalType);
                managedShare.ShareChanged = true;
                TransmitSleep.Add("Go");
            }
        }

        /// <summary>
        /// A file is locked for this device when someone else holds its lock.
        /// </summary>
        private bool CheckIsFileLocked(VirtualFile virtualFile)
        {
            return virtualFile.IsFileLocked && virtualFile.FileLock?.DeviceId != _deviceIdProvider.GetDeviceId();
        }

        private FileLock MadeFileLockUnknow()
        {
            return new FileLock { IsLocked = false, LockedBy = "Unknown" };
        }

        private void ViewFileLockMessage(VirtualFile virtualFile, FileLockMessage fileLockMessage)
        {
            AddToastEventUi(new ToastEvent
            {
                MessageId = fileLockMessage.ToString(),
                ToastEventType = ToastEventType.FileEvent,
                Data1 = virtualFile.ManagedShare?.AliasName,
                Data2 = virtualFile.PublicName,
                Data3 = virtualFile.FileLock?.LockedBy,
                HandleType = ToastHandleType.Remove
            }, virtualFile);
        }

        /// <summary>
        /// Shows that the file is locked, at most once a minute per file, as programs retry.
        /// </summary>
        private void ViewFileLockMessageAndSetTime(VirtualFile virtualFile)
        {
            lock (_fileLockMessageTimes)
            {
                if (_fileLockMessageTimes.TryGetValue(virtualFile.InternalName, out var shown) && shown > DateTime.Now.AddMinutes(-1))
                    return;
                _fileLockMessageTimes[virtualFile.InternalName] = DateTime.Now;
            }
            ViewFileLockMessage(virtualFile, FileLockMessage.FileIsLockedBy);
        }

        /// <summary>
        /// A locked file carries the Device attribute, which the overlay handler shows as the lock.
        /// </summary>
        private void ChangeFileLockIcon(VirtualFile virtualFile, bool locked)
        {
            if (locked)
                SetDeviceAttribute(virtualFile, true);
            else
                RemoveDeviceAttribute(virtualFile, true);
        }

        private void SetDeviceAttribute(VirtualFile virtualFile, bool notify)
        {
            virtualFile.Attributes |= FileAttributes.Device;
            if (notify)
                NotifyDriveFile(virtualFile, 3);
        }

        private void RemoveDeviceAttribute(VirtualFile virtualFile, bool notify)
        {
            virtualFile.Attributes = RemoveAttribute(virtualFile.Attributes, FileAttributes.Device);
            if (notify)
                NotifyDriveFile(virtualFile, 3);
        }

        private bool AreThereUnlokedFilesInQue(ManagedShare managedShare, VirtualFile virtualFile)
        {
            lock (managedShare.LocalClientJournalSync)
                return managedShare.LocalClientJournals.Any(j => j.vFile.InternalName != virtualFile.InternalName && !j.vFile.IsFileLocked);
        }

        private void MoveFilesJournalsToEndOfQueue(ManagedShare managedShare, VirtualFile virtualFile)
        {
            lock (managedShare.LocalClientJournalSync)
            {
                var journals = managedShare.LocalClientJournals.Where(j => !j.Transmitting && j.vFile.InternalName == virtualFile.InternalName).ToList();
                managedShare.LocalClientJournals.RemoveAll(journals.Contains);
                managedShare.LocalClientJournals.AddRange(journals);
            }
        }

        /// <summary>
        /// Gives the file's waiting journals the time of now, so they are sent on a later pass.
        /// </summary>
        private void MoveCreateTimeOnFilesJournals(ManagedShare managedShare, VirtualFile virtualFile)
        {
            lock (managedShare.LocalClientJournalSync)
                foreach (var journal in managedShare.LocalClientJournals.Where(j => j.vFile.InternalName == virtualFile.InternalName))
                    journal.JournalCreate = DateTime.Now;
        }

        public void ForceToSendLockedFilesJournal()
        {
            foreach (var share in Shares.ToList())
                foreach (var journal in share.LocalClientJournals.Where(j => j.vFile.IsFileLocked).ToList())
                    MoveCreateTimeOnFilesJournals(share, journal.vFile);
            TransmitSleep.Add("Go");
        }

        public void LockFileFromRightClickMenu(string path, bool lockOrUnlock)
        {
            VirtualFile virtualFile = null;
            if (!FindVirtualFile(path, ref virtualFile))
                return;

            switch (SendFileLockToServer(virtualFile, lockOrUnlock))
            {
                case FileLockReturnType.Success:
                case FileLockReturnType.OneFileLockHack:
                    return;
                case FileLockReturnType.FileIsAlredyLocked:
                    ViewFileLockMessage(virtualFile, lockOrUnlock ? FileLockMessage.FileAlreadyLocked : FileLockMessage.FileIsLockedBy);
                    return;
                case FileLockReturnType.UserOffline:
                    ViewFileLockMessage(virtualFile, FileLockMessage.UserOffline);
                    return;
                case FileLockReturnType.ShareOffline:
                    ViewFileLockMessage(virtualFile, FileLockMessage.ShareOffline);
                    return;
                case FileLockReturnType.FailedTalkingToServer:
                    ViewFileLockMessage(virtualFile, FileLockMessage.FailedTalkingToServer);
                    return;
                case FileLockReturnType.ServerError:
                    ViewFileLockMessage(virtualFile, FileLockMessage.ServerError);
                    return;
                default:
                    ViewFileLockMessage(virtualFile, FileLockMessage.ProgramError);
                    return;
            }
        }

        /// <summary>
        /// The @REUPLOAD marker: every file of the share held in the cache is uploaded again.
        /// </summary>
        private void DevToolsLocalJournalReupload(ManagedShare managedShare)
        {
            RestorePath = false;
            foreach (var virtualFile in managedShare.VFileIdIndex.Values.ToList())
            {
                var cachePath = FilePathD(virtualFile);
                if (!virtualFile.Attributes.HasFlag(FileAttributes.Directory) && File.Exists(cachePath))
                    CreateRestoreFile(null, new FileInfo(cachePath), cachePath, virtualFile, true, false);
            }
        }

        /// <summary>
        /// Queues the files changed here that have no journal yet (ChangeTrigger still set).
        /// </summary>
        private void DevToolsLocalJournalReupload2()
        {
            foreach (var share in Shares.ToList())
                foreach (var virtualFile in share.VFileIdIndex.Values.Where(v => v.ChangeTrigger && !v.Deleted).ToList())
                    if (!share.LocalClientJournals.Any(j => j.vFile.InternalName == virtualFile.InternalName))
                        AddLocalJournalEvent(virtualFile, virtualFile.Tick == 0 ? ClientJournalEventType.Create : ClientJournalEventType.Update);
        }
    }
}
