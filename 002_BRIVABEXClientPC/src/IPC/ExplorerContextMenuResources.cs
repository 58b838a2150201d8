/*
 * Supplies the icon file paths and localized labels that the Explorer context menu needs, as an
 * IResourceService. The root menu icon comes from the skinning directory and the root label from
 * the skinning product name. Every other icon is a fixed file name under an Images/ContextMenu
 * folder beside the running assembly, and every other label comes from the localized Resources
 * class. Each property builds its path or reads its label on every access, so nothing is cached
 * beyond the three directories captured in the constructor.
 */
using System.IO;
using System.Reflection;
using Common;
using Common.Skinning;
using Localization.Cultures;

namespace BRIVABEX.ClientPC.IPC
{
    public class ExplorerContextMenuResources : IResourceService
    {
        private readonly string _baseDirectory;
        private readonly string _contextMenuImagesDirectory;
        private readonly string _skinningImagesDirectory;
        private readonly SkinningLabels _skinningLabels;

        public ExplorerContextMenuResources(SkinningLabels skinningLabels)
        {
            _skinningLabels = skinningLabels;
            // The directory of the assembly that contains this code, so the menu images must be
            // deployed next to it.
            _baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            _contextMenuImagesDirectory = Path.Combine(_baseDirectory, "Images", "ContextMenu");
            // Read once here, so a later change to Paths.SkinningPath is not seen by
            // RootMenuIconPath.
            _skinningImagesDirectory = Paths.SkinningPath;
        }

        public string RootMenuIconPath => Path.Combine(_skinningImagesDirectory, "root.png");

        public string ShareToggleSyncIconPath => Path.Combine(_contextMenuImagesDirectory, "ShareSync.png");
        public string ShareShareIconPath => Path.Combine(_contextMenuImagesDirectory, "Share.png");
        public string ShareCreateShareIconPath => Path.Combine(_contextMenuImagesDirectory, "CreateShare.png");

        public string DirectoryDownloadIconPath => Path.Combine(_contextMenuImagesDirectory, "DownloadDirectory.png");
        public string DirectoryToggleSyncIconPath => Path.Combine(_contextMenuImagesDirectory, "ToggleSyncDirectory.png");
        public string DirectoryCreateLinkIconPath => Path.Combine(_contextMenuImagesDirectory, "CreateLinkDirectory.png");
        public string DirectoryMailLinkIconPath => Path.Combine(_contextMenuImagesDirectory, "MailLinkDirectory.png");

        public string FileDownloadIconPath => Path.Combine(_contextMenuImagesDirectory, "DownloadFile.png");
        public string FileUnlockIconPath => Path.Combine(_contextMenuImagesDirectory, "UnlockFile.png");
        public string FileLockIconPath => Path.Combine(_contextMenuImagesDirectory, "LockFile.png");
        public string FileCreateLinkIconPath => Path.Combine(_contextMenuImagesDirectory, "CreateLinkFile.png");
        public string FileMailLinkIconPath => Path.Combine(_contextMenuImagesDirectory, "MailLinkFile.png");

        /// <summary>
        /// Follows the skinning product name, so a rebranded build shows its own name as the menu
        /// header.
        /// </summary>
        public string RootMenuName => _skinningLabels.ProductName;

        public string ShareShareName => Resources.l_ShareWithOthers;
        public string ShareCreateShareName => Resources.NewShareHeader;
        /// <summary>
        /// The share and directory toggles use the same two labels. StatusServiceImplementation
        /// picks Off when sync is Yes and On otherwise.
        /// </summary>
        public string ShareToggleSyncOffName => Resources.l_Toggle_Syncronization_Off;
        public string ShareToggleSyncOnName => Resources.l_Toggle_Syncronization_On;

        public string DirectoryDownloadName => Resources.l_Download_direcotory;
        public string DirectoryCreateLinkName => Resources.l_createLink;
        public string DirectoryMailLinkName => Resources.l_createLinkMail;
        public string DirectoryToggleSyncOffName => Resources.l_Toggle_Syncronization_Off;
        public string DirectoryToggleSyncOnName => Resources.l_Toggle_Syncronization_On;

        public string FileDownloadName => Resources.l_download;
        public string FileUnlockName => Resources.l_UnlockFile;
        public string FileLockName => Resources.l_LockFile;
        public string FileCreateLinkName => Resources.l_createLink;
        public string FileMailLinkName => Resources.l_createLinkMail;
    }
}
