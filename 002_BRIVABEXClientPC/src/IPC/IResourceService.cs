/*
 * Read-only display names and icon paths for the offered actions, grouped by item kind: the root
 * menu, shares, directories and files. Each entry pairs a name string with an icon path string,
 * matching the Name and IconPath fields of an action.
 */
namespace BRIVABEX.ClientPC.IPC
{
    interface IResourceService
    {
        string RootMenuName { get; }
        string RootMenuIconPath { get; }

        /// <summary>
        /// Toggle entries have separate on and off names but share a single icon path.
        /// </summary>
        string ShareToggleSyncOnName { get; }
        string ShareToggleSyncOffName { get; }
        string ShareToggleSyncIconPath { get; }

        string ShareCreateShareName { get; }
        string ShareCreateShareIconPath { get; }

        string ShareShareName { get; }
        string ShareShareIconPath { get; }

        string DirectoryDownloadName { get; }
        string DirectoryDownloadIconPath { get; }

        string DirectoryToggleSyncOnName { get; }
        string DirectoryToggleSyncOffName { get; }
        string DirectoryToggleSyncIconPath { get; }

        string DirectoryCreateLinkName { get; }
        string DirectoryCreateLinkIconPath { get; }

        string DirectoryMailLinkName { get; }
        string DirectoryMailLinkIconPath { get; }

        /// <summary>
        /// Lock and unlock, unlike the toggles, each have their own icon.
        /// </summary>
        string FileUnlockName { get; }
        string FileLockName { get; }
        string FileUnlockIconPath { get; }
        string FileLockIconPath { get; }

        string FileDownloadName { get; }
        string FileDownloadIconPath { get; }

        string FileCreateLinkName { get; }
        string FileCreateLinkIconPath { get; }

        string FileMailLinkName { get; }
        string FileMailLinkIconPath { get; }
    }
}
