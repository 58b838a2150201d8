/*
 * Carries out the Explorer context menu actions for synchronized shares: download, public links,
 * locking, sync toggling and share notices. Local paths are mapped to VirtualFile entries through
 * the space manager. Each action changes an entry's Sync state, queues files on their share's
 * DownloadList, and then raises the ShareChanged and FilesystemChanged flags. Directories are
 * handled recursively by DownloadDirectoryPath, which also sets or resets folder icons. The
 * constructor subscribes to the event aggregator, so a public link popup being shown turns
 * PublicLinkEnabled off until the popup is reported as no longer shown.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using Common;
using Common.Skinning;
using Localization.Cultures;
using OblaRo;
using Serilog;

namespace BRIVABEX.ClientPC.IPC {
    public class IxreVexServiceImplementation : IIxreVexervice, IHandle<PublicLinkPopupShownMessage> {
        private readonly ClientPcConfigurationManager _configurationManager;
        private readonly FolderIconSetter _folderIconSetter;
        private readonly UIL.RFMessageBox _messageBox;
        private readonly SkinningLabels _skinningLabels;
        private readonly IGarleVoEx _spaceManager;

        public bool PublicLinkEnabled { get; set; } = true;

        public IxreVexServiceImplementation(IGarleVoEx spaceManager, UIL.RFMessageBox messageBox,
            SkinningLabels skinningLabels, ClientPcConfigurationManager configurationManager,
            FolderIconSetter folderIconSetter, IEventAggregator eventAggregator) {
            _spaceManager = spaceManager;
            _messageBox = messageBox;
            _skinningLabels = skinningLabels;
            _folderIconSetter = folderIconSetter;
            _configurationManager = configurationManager;
            eventAggregator.Subscribe(this);
        }

        /// <summary>
        /// Public links stay disabled while the popup is shown, which removes the link entries from
        /// the menus that check PublicLinkEnabled.
        /// </summary>
        public void Handle(PublicLinkPopupShownMessage message) {
            PublicLinkEnabled = !message.Shown;
        }

        /// <summary>
        /// Returns null when the space manager cannot resolve the path, and callers use null to
        /// ignore the action.
        /// </summary>
        public VirtualFile GetVirtualFileByLocalPath(string fileSystemPath) {
            VirtualFile vFile = null;
            return _spaceManager.FindVirtualFile(fileSystemPath, ref vFile) ? vFile : null;
        }

        public void Download(string path) {
            var vFile = GetVirtualFileByLocalPath(path);
            if (vFile == null) return;

            // For a directory, the directory itself is marked Yes, but its children are passed
            // DownloadOnce, which queues each file once without turning sync on for it.
            if (FileAttributes.Directory == (vFile.Attributes & FileAttributes.Directory)) {
                vFile.Sync = SyncType.Yes;
                DownloadDirectoryPath(vFile, SyncType.DownloadOnce);
                vFile.ManagedShare.ShareChanged = true;
                _spaceManager.FilesystemChanged = true;
            } else {
                // A file already synced keeps Yes, and any other state becomes DownloadOnce before
                // the file is queued.
                if (vFile.Sync != SyncType.Yes)
                    vFile.Sync = SyncType.DownloadOnce;
                AddInDownloadQueue(vFile);
                vFile.ManagedShare.ShareChanged = true;
                _spaceManager.FilesystemChanged = true;
            }
        }

        public void CreatePublicLink(string path, bool email) {
            _spaceManager.CreatePublicLink(path, email);
        }

        public void Lock(string path) {
            _spaceManager.LockFileFromRightClickMenu(path, true);
        }

        public void Unlock(string path) {
            _spaceManager.LockFileFromRightClickMenu(path, false);
        }

        public void ToggleSynchronization(string path) {
            var vFile = GetVirtualFileByLocalPath(path);
            if (vFile == null) return;

            // As the menu labels it: Yes toggles to No; any other state (None, No, DownloadOnce)
            // toggles to Yes.
            var newSyncLevel = vFile.Sync == SyncType.Yes ? SyncType.No : SyncType.Yes;
            // The recursive walk runs on the thread pool, so the menu call returns at once. The
            // change flags are raised only after every descendant has been updated.
            Task.Factory.StartNew(() => {
                DownloadDirectoryPath(vFile, newSyncLevel);

                vFile.ManagedShare.ShareChanged = true;
                _spaceManager.FilesystemChanged = true;
            }, CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
        }

        public void Share(string path) {
            Execute.OnUIThread(() => { _messageBox.Show(_skinningLabels.ProductName, Resources.l_WebClientWarn, false); });
        }

        public void CreateShare() {
            Execute.OnUIThread(() => { _messageBox.Show(_skinningLabels.ProductName, Resources.l_NewShareWarn, false); });
        }

        private bool CheckDeletedManuallyFromCache(VirtualFile virtualFile) {
            // A file with no disk name is treated as missing from the cache, so it will be queued.
            if (string.IsNullOrEmpty(virtualFile.DiskName)) return true;

            //Build the full path to the file based on the File name, share id and path where the cache is stored
            var cachedFilepath = Path.Combine(_configurationManager.Configuration.TempFilePath, virtualFile.ManagedShare.ShareId, virtualFile.DiskName);
            //Check if the file exists on the disk
            return !File.Exists(cachedFilepath);
        }

        private void DownloadDirectoryPath(VirtualFile virtualFile, SyncType syncType) {
            // Per-file logging happens only when the product name contains "beta", compared
            // case-insensitively.
            var isBeta = _skinningLabels.ProductName.ToLowerInvariant().Contains("beta");
            if (isBeta) Log.Information($"Setting sync to {syncType} for {virtualFile.PublicName}");

            var fileIsDirectory = virtualFile.Attributes.HasFlag(FileAttributes.Directory);
            // Yes gives a directory the System attribute and the sync folder icon, and No resets
            // its icon. Any other type leaves the directory's own state unchanged.
            if (fileIsDirectory) {
                if (syncType == SyncType.Yes) {
                    virtualFile.Sync = syncType;
                    virtualFile.Attributes |= FileAttributes.System;
                    _folderIconSetter.SetFolderIcon(virtualFile, IconType.Sync);
                } else if (syncType == SyncType.No) {
                    virtualFile.Sync = syncType;
                    _folderIconSetter.ResetFolderIcon(virtualFile);
                }

                // The recursion visits every child whatever the sync type, so the whole subtree
                // receives the same value.
                foreach (var subFile in virtualFile.Context.mFileList)
                    DownloadDirectoryPath(subFile, syncType);
            } else {
                if (syncType == SyncType.Yes) {
                    virtualFile.Sync = syncType;

                    //Add the file to the download list for this share, if the file is not available offline already.
                    //An exception is when the file has been deleted manually from the cache folder. In this case we want it donwloaded
                    if (!virtualFile.Local || CheckDeletedManuallyFromCache(virtualFile))
                        AddInDownloadQueue(virtualFile);
                } else if (syncType == SyncType.No) {
                    // Turning sync off only removes the file from the pending downloads; the code
                    // here does not touch any cached copy.
                    virtualFile.Sync = syncType;

                    //Make sure that the file is removed from the Download List
                    if (virtualFile.ManagedShare.DownloadList.Contains(virtualFile))
                        virtualFile.ManagedShare.DownloadList.Remove(virtualFile);
                } else {
                    //if its once then we dont want to change the virtual file
                    if (virtualFile.Sync == SyncType.No)
                        virtualFile.Sync = syncType;

                    //Add the file to the download list for this share
                    AddInDownloadQueue(virtualFile);
                }
            }
        }

        private void AddInDownloadQueue(VirtualFile file) {
            // Files already in the list, and desktop.ini, are not added again.
            if (_configurationManager.Configuration.DebugMode) Log.Information($"Adding {file.PublicName} to download list");

            if (!file.ManagedShare.DownloadList.Contains(file))
                if (file.PublicName != "desktop.ini")
                    file.ManagedShare.DownloadList.Add(file);

            // IdleDownload receives an entry whenever the space manager reports DownloadIdel, even
            // when nothing new was queued above.
            if (_spaceManager.DownloadIdel)
                _spaceManager.IdleDownload.Add("Go");
        }
    }
}
