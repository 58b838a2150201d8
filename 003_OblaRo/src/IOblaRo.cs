/*
 * Declares three contracts. IGarleVo covers shares, login, pausing uploads and downloads, file
 * locking and virtual path lookup. IGarleVoEx extends it with setters for desktop images, UI
 * progress and status callbacks, plus a conflict event. IGarleVoLog exposes the separate logs.
 * Several properties have only setters, so callers push state in without being able to read it
 * back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Common;
using Foundation.Logging;

namespace OblaRo
{
    public interface IGarleVo
    {
        System.Collections.Generic.List<Common.ManagedShare> Shares
        {
            get;
        }

        bool PauseTransmit
        {
            get;
            set;
        }

        OblaRo.GlobalLoginResponce GlobalLoginResponce
        {
            get;
        }

        bool BetaFunctionAvalible
        {
            set;
        }

        bool IgnoreIncomming
        {
            get; set;
        }

        bool Started
        {
            set;
        }

        bool StartServices();
        int calculateTotalUpload();
        void StartLogin();
        void CloseGarleVo(bool cleanup);
        void ForceToSendLockedFilesJournal();
        bool FilesystemChanged
        {
            set;
        }

        bool DownloadIdel
        {
            get;
        }
        /// <summary>
        /// Being a BlockingCollection, a consumer can block on Take until a path string is added.
        /// </summary>
        System.Collections.Concurrent.BlockingCollection<string> IdleDownload
        {
            get;
        }
        List<Common.SharingCompany> SharingCompanies { get; }

        /// <summary>
        /// The bool result reports the lookup outcome, and the ref parameter carries the file back
        /// to the caller.
        /// </summary>
        bool FindVirtualFile(string fileSystemPath, ref Common.VirtualFile virtualFile);
        void LockFileFromRightClickMenu(string path, bool lockOrUnlock);
        void PauseOrContinueUpload();
        void CancelDownload();
        string GetVirtuelPath(Common.RfVirtualFile rfVirtualFile);
        string GetVirtuelPath(Common.VirtualFile valueParent);
        bool IsUploadPaused();
        List<Common.ManagedShare> GetSharesList();
    }

    public interface IGarleVoEx : IGarleVo
    {
        byte[] desktopOn
        {
            set;
        }

        byte[] desktopShare
        {
            set;
        }
        /// <summary>
        /// Write-only delegate slot the UI fills, so the implementation can drive the share detail
        /// progress bar with a flag and an integer.
        /// </summary>
        System.Action<bool, int> UpdateShareDetailProgressBar
        {
            set;
        }
        System.Action<Common.ManagedShare, bool> UpdateShareStatusList
        {
            set;
        }

        /// <summary>
        /// Raised with the share, a string and a flag; because it is an event rather than a
        /// settable delegate, several handlers can subscribe at once.
        /// </summary>
        event System.Action<ManagedShare, string, bool> ConflictEvent;
        void ClearData();
        void RenameShare(Common.ManagedShare share, string newName);
        void CreatePublicLink(string path, bool email);
        void DebugClearCache();
        void Explore(string folderPath, string fileToSelect);
        void DebugCatchupShares();
    }

    public interface IGarleVoLog
    {
        ILog SpaceManagerLog
        {
            get;
        }

        /// <summary>
        /// The hub and share logs use the multi-item severity log type, unlike the plain ILog
        /// members.
        /// </summary>
        IMultiItemLogWithSeverity HubLog
        {
            get;
        }

        IMultiItemLogWithSeverity ShareLog
        {
            get;
        }

        ILog TotalFailureLog
        {
            get;
        }
    }
}
