/*
 * Answers Explorer shell queries about a local path by building its context menu, and carries out
 * the chosen menu action. QueryItemInfo resolves the path through IIxreVexervice, classifies it as
 * share root, directory or file, and decides read-only access from the share's ACL. It then fills
 * in the action list with labels and icons from IResourceService. InvokeAction maps each action
 * type back to the matching IIxreVexervice call. Public link entries appear only while
 * PublicLinkEnabled is true.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ClientPC.IPC;
using Common;
using Foundation.Logging;
using Action = ClientPC.IPC.Action;

namespace BRIVABEX.ClientPC.IPC {
    internal class StatusServiceImplementation : IStatusService {
        private readonly IResourceService _resources;
        private readonly ILog _log;
        private readonly IIxreVexervice _rfService;

        public StatusServiceImplementation(IIxreVexervice rfService, IResourceService resources, ILog log) {
            _rfService = rfService;
            _resources = resources;
            _log = log;
        }

        public ItemInfo QueryItemInfo(string itemPath) {
            // Callers get Type None, with no actions filled in, for any path that does not resolve
            // to a file in a managed share.
            var itemInfo = new ItemInfo {Type = ItemType.None};

            var virtualFile = _rfService.GetVirtualFileByLocalPath(itemPath);
            var managedShare = virtualFile?.ManagedShare;

            if (virtualFile == null || managedShare == null) {
                return itemInfo;
            }

            itemInfo.InternalId = virtualFile.InternalName;
            // The share root is recognised by reference equality with the share's Fileshare entry.
            // Everything else is classified by its Directory attribute.
            itemInfo.Type = virtualFile == managedShare.Fileshare ? ItemType.Share : GetItemType(virtualFile.Attributes);
            itemInfo.RootNode.Name = _resources.RootMenuName;
            itemInfo.RootNode.IconPath = _resources.RootMenuIconPath;

            // A missing ACL or an Unknown ACL type counts as read-only, which limits the menu to
            // download and sync-toggle entries.
            var readOnlyAccess = managedShare.ShareAcl == null || managedShare.ShareAcl.AclType == ACLType.Unknown;
            switch (itemInfo.Type) {
                case ItemType.None:
                    // GetItemType returns only Directory or File, and None was returned earlier,
                    // so this branch is not expected to run.
                    Debug.Fail("This path should not be active.");
                    break;
                case ItemType.Share:
                    itemInfo.Actions = BuildRootShareActions(readOnlyAccess, virtualFile.Sync);
                    break;
                case ItemType.Directory:
                    itemInfo.Actions = BuildDirectoryActions(readOnlyAccess, virtualFile.Sync);
                    break;
                case ItemType.File:
                    itemInfo.Actions = BuildFileActions(virtualFile.IsFileLocked, readOnlyAccess);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return itemInfo;
        }
        
        public void InvokeAction(ActionType action, string path, string itemInternalId) {
            // A None action or an empty path is ignored silently, while an action type not listed
            // below throws.
            if (action == ActionType.None || string.IsNullOrEmpty(path)) return;

            switch (action) {
                case ActionType.Download:
                    _rfService.Download(path);
                    break;
                case ActionType.CreateLink:
                    _rfService.CreatePublicLink(path, false);
                    break;
                case ActionType.CreateLinkAndSend:
                    _rfService.CreatePublicLink(path, true);
                    break;
                case ActionType.Lock:
                    _rfService.Lock(path);
                    break;
                case ActionType.Unlock:
                    _rfService.Unlock(path);
                    break;
                case ActionType.ToggleSynchronization:
                    _rfService.ToggleSynchronization(path);
                    break;
                case ActionType.Share:
                    _rfService.Share(path);
                    break;
                case ActionType.CreateShare:
                    _rfService.CreateShare();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(action), action, null);
            }
        }

        private Action[] BuildFileActions(bool isFileLocked, bool readOnlyAccess) {
            if (readOnlyAccess) {
                return new [] {
                    new Action {Type = ActionType.Download, Name = _resources.FileDownloadName, IconPath = _resources.FileDownloadIconPath}
                };
            } else {
                // The single lock entry follows the current state: a locked file offers Unlock and
                // an unlocked one offers Lock.
                var toggleLockAction = new Action {Type = isFileLocked ? ActionType.Unlock : ActionType.Lock, Name = isFileLocked ? _resources.FileUnlockName : _resources.FileLockName, IconPath = isFileLocked ? _resources.FileUnlockIconPath : _resources.FileLockIconPath };

                // Order of Actions matters; subitems are displayed in enumeration order.
                var actions = new[] {
                    new Action {Type = ActionType.Download, Name = _resources.FileDownloadName, IconPath = _resources.FileDownloadIconPath}
                }.ToList();

                // For example, an unlocked file with public links enabled gets Download,
                // CreateLink, CreateLinkAndSend and Lock. With links disabled it gets Download and
                // Lock.
                if (_rfService.PublicLinkEnabled) {
                    actions.Add( new Action {Type = ActionType.CreateLink, Name = _resources.FileCreateLinkName, IconPath = _resources.FileCreateLinkIconPath});
                    actions.Add(new Action {Type = ActionType.CreateLinkAndSend, Name = _resources.FileMailLinkName, IconPath = _resources.FileMailLinkIconPath});
                }

                actions.Add(toggleLockAction);
                return actions.ToArray();
            }
        }

        /// <summary>
        /// Both access levels offer Download and the sync toggle, but only writable directories can
        /// add the two public link entries.
        /// </summary>
        private Action[] BuildDirectoryActions(bool readOnlyAccess, SyncType vFileSyncType) {
            if (readOnlyAccess) {
                return new [] {
                    new Action {Type = ActionType.Download, Name = _resources.DirectoryDownloadName, IconPath = _resources.DirectoryDownloadIconPath},
                    new Action {Type = ActionType.ToggleSynchronization, Name = GetDirectorySyncToggleText(vFileSyncType), IconPath = _resources.DirectoryToggleSyncIconPath}
                };
            } else {
                // Order of Actions matters; subitems are displayed in enumeration order.
                var actions = new[] {
                    new Action {Type = ActionType.Download, Name = _resources.DirectoryDownloadName, IconPath = _resources.DirectoryDownloadIconPath},
                    new Action {Type = ActionType.ToggleSynchronization, Name = GetDirectorySyncToggleText(vFileSyncType), IconPath = _resources.DirectoryToggleSyncIconPath}
                }.ToList();

                if (_rfService.PublicLinkEnabled) {
                    actions.Add(new Action {Type = ActionType.CreateLink, Name = _resources.DirectoryCreateLinkName, IconPath = _resources.DirectoryCreateLinkIconPath});
                    actions.Add(new Action {Type = ActionType.CreateLinkAndSend, Name = _resources.DirectoryMailLinkName, IconPath = _resources.DirectoryMailLinkIconPath});
                }

                return actions.ToArray();
            }
        }

        /// <summary>
        /// Read-only shares get only the sync toggle. Writable shares also get Share and
        /// CreateShare, which only show a message box.
        /// </summary>
        private Action[] BuildRootShareActions(bool readOnlyAccess, SyncType vFileSyncType) {
            return readOnlyAccess ? new [] {
                new Action {Type = ActionType.ToggleSynchronization, Name = GetShareSyncToggleText(vFileSyncType),IconPath = _resources.ShareToggleSyncIconPath}
            } : new [] {
                new Action {Type = ActionType.ToggleSynchronization, Name = GetShareSyncToggleText(vFileSyncType), IconPath = _resources.ShareToggleSyncIconPath},
                new Action {Type = ActionType.Share, Name = _resources.ShareShareName, IconPath = _resources.ShareShareIconPath},
                new Action {Type = ActionType.CreateShare, Name = _resources.ShareCreateShareName, IconPath = _resources.ShareCreateShareIconPath}
            };
        }

        /// <summary>
        /// Yes shows the Off label and every other state shows the On label, matching
        /// ToggleSynchronization, which turns Yes into No and anything else into Yes.
        /// </summary>
        private string GetDirectorySyncToggleText(SyncType syncType) {
            return syncType == SyncType.Yes ? _resources.DirectoryToggleSyncOffName : _resources.DirectoryToggleSyncOnName;
        }

        private string GetShareSyncToggleText(SyncType syncType) {
            return syncType == SyncType.Yes ? _resources.ShareToggleSyncOffName : _resources.ShareToggleSyncOnName;
        }

        /// <summary>
        /// Any item without the Directory flag counts as a file.
        /// </summary>
        private ItemType GetItemType(FileAttributes vFileAttributes) {
            return FileAttributes.Directory == (vFileAttributes & FileAttributes.Directory) ? ItemType.Directory : ItemType.File;
        }
    }
}
