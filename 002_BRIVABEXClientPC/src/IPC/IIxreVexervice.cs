/*
 * Item operations keyed by local path: download, public link with an optional email, lock, unlock,
 * sync toggle and share, plus a settable public-link switch.
 */
using Common;

namespace BRIVABEX.ClientPC.IPC
{
    interface IIxreVexervice
    {
        bool PublicLinkEnabled { get; set; }

        VirtualFile GetVirtualFileByLocalPath(string fileSystemPath);

        void Download(string path);
        void CreatePublicLink(string path, bool email);

        void Lock(string path);
        void Unlock(string path);

        void ToggleSynchronization(string path);

        void Share(string path);
        void CreateShare();
    }
}
