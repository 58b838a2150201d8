/*
 * Sets and clears custom folder icons for virtual folders on the mounted drive. Both methods first
 * build the folder's path by walking Parent links up to the top level. They then prefix that path
 * with the configured drive letter and a backslash before calling the folder icon manager. A share
 * icon can go on a folder at any depth, while a sync icon goes only below the top level. Resetting
 * a top-level folder deletes its current icon and then puts the share icon back.
 */
using Common;
using System.IO;

namespace OblaRo
{
    public class FolderIconSetter
    {

        readonly ClientPcConfigurationManager _configurationManager;

        readonly FolderIconManager _folderIconManager;

        public FolderIconSetter(FolderIconManager folderIconManager, ClientPcConfigurationManager configurationManager)
        {
            _folderIconManager = folderIconManager;
            _configurationManager = configurationManager;
        }

        public void SetFolderIcon(VirtualFile vFile, IconType iconType)
        {

            var file = vFile;
            var relativePath = vFile.PublicName;
            // The walk stops at a folder whose ParrentId is "Root". Example: for folder B under A,
            // where A's ParrentId is "Root", relativePath goes from "B" to "A\B", and the final
            // path is the drive letter, a backslash and A\B.
            while (file.ParrentId != "Root")
            {
                relativePath = Path.Combine(file.Parent.PublicName, relativePath);
                file = file.Parent;
            }

            if (iconType == IconType.Share)
            {
                var shareIconPath = Path.Combine(
                    System.AppDomain.CurrentDomain.BaseDirectory,
                    "Images",
                    "folder-pc-client_share.ico"
                );
                _folderIconManager.SetFolderIcon(shareIconPath, $"{_configurationManager.Configuration.DriveLetter}\\{relativePath}", 0);
            }

            // Top-level folders are skipped here, so they keep their share icon.
            if (iconType == IconType.Sync && vFile.ParrentId != "Root")
            {
                var syncIconPath = Path.Combine(
                    System.AppDomain.CurrentDomain.BaseDirectory,
                    "Images",
                    "folder-pc-client_synced.ico"
                );
                _folderIconManager.SetFolderIcon(syncIconPath, $"{_configurationManager.Configuration.DriveLetter}\\{relativePath}", 0);
            }
        }

        public void ResetFolderIcon(VirtualFile vFile)
        {
            var file = vFile;
            var relativePath = vFile.PublicName;
            while (file.ParrentId != "Root")
            {
                relativePath = Path.Combine(file.Parent.PublicName, relativePath);
                file = file.Parent;
            }
            _folderIconManager.DeleteFolderIcon($"{_configurationManager.Configuration.DriveLetter}\\{relativePath}");

            if (vFile.ParrentId == "Root")
            {

                var syncIconPath = Path.Combine(
                    System.AppDomain.CurrentDomain.BaseDirectory,
                    "Images",
                    "folder-pc-client_share.ico"
                );
                _folderIconManager.SetFolderIcon(syncIconPath, $"{_configurationManager.Configuration.DriveLetter}\\{relativePath}", 0);
            }
        }
    }
}
