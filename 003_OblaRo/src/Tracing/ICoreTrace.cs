/*
 * Declares the tracing hooks for journal processing and for the CBFSConnect virtual file system
 * callbacks. Methods that return IDisposable are called when an operation begins, and the caller
 * disposes the returned object when it ends. The void methods ending in Result record what an
 * operation produced. Handle allocation and release are reported as a pair, and legacy text
 * messages carry a severity from LegacyTraceSeverity.
 */
using System;

using callback.CBFSConnect;
using Common;

namespace OblaRo.Tracing
{
    /// <summary>
    /// Each member name repeats its explicit value, and the values are not consecutive, so code
    /// must not assume a member exists for every number in between.
    /// </summary>
    internal enum LegacyTraceSeverity
    {
        Ts_2 = 2,
        Ts_5 = 5,
        Ts_10 = 10,
        Ts_13 = 13,
        Ts_15 = 15,
        Ts_18 = 18,
        Ts_20 = 20,
        Ts_30 = 30,
        Ts_50 = 50,
        Ts_77 = 77,
        Ts_99 = 99,
    }



    internal interface ICoreTrace
    {
        IDisposable TraceCompileJournals(LocalJournal localJournal, ManagedShare managedShare);
        IDisposable TraceAddLocalJournalEvent(VirtualFile virtualFile, ClientJournalEventType clientJournalEventType, String oldName);
        IDisposable TraceSendLocalJournal(ManagedShare managedShare);
        /// <summary>
        /// Unlike the overload above, this one returns nothing and also receives the local journal
        /// being sent.
        /// </summary>
        void TraceSendLocalJournal(ManagedShare managedShare, LocalJournal localJournal);
        IDisposable TraceSendFileJournal(FileJournalEvent fileJournalEvent, ManagedShare managedShare);
        IDisposable CbFs_Callback_Mount();
        IDisposable CbFs_Callback_Unmount();
        IDisposable CbFs_Callback_GetVolumeSize();
        /// <summary>
        /// Reports the drive name with the total and free sector counts computed for the volume
        /// size request.
        /// </summary>
        void CbFs_Callback_GetVolumeSizeResult(String clientConfigDrive, Int64 numberOfSectors, Int64 numberOfFreeSectors);
        IDisposable CbFs_Callback_GetVolumeLabel();
        void CbFs_Callback_GetVolumeLabelResult(String volumeLabel);
        IDisposable CbFs_Callback_SetVolumeLabel(String label);
        IDisposable CbFs_Callback_GetVolumeId();
        void CbFs_Callback_GetVolumeIdResult(Int32 volumeId);
        IDisposable CbFs_Callback_CreateFile(String fileName, Int32 desiredAccess, Int32 fileAttribute, Int32 shareMode);
        IDisposable CbFs_Callback_OpenFile(CbfsOpenFileEventArgs e);
        IDisposable CbFs_Callback_CloseFile(CbfsCloseFileEventArgs e);
        IDisposable CbFs_Callback_GetFileInfo(String fileName);
        void CbFs_Callback_GetFileInfoResult(VirtualFile virtualFile, CbfsGetFileInfoEventArgs e);
        IDisposable CbFs_Callback_EnumerateDirectory(CbfsEnumerateDirectoryEventArgs e);

        /// <summary>
        /// Receives the directory being listed, the entry produced and the original event
        /// arguments.
        /// </summary>
        void CbFs_Callback_EnumerateDirectoryResult(
        VirtualFile virtualDirectory,
        VirtualFile virtualFile,
        CbfsEnumerateDirectoryEventArgs e);

        IDisposable CbFs_Callback_CloseDirectoryEnumeration(String directoryName, System.IntPtr directoryContext, System.IntPtr enumerationContext);
        IDisposable CbFs_Callback_SetAllocationSize(CbfsSetAllocationSizeEventArgs e);
        IDisposable CbFs_Callback_SetEndOfFile(CbfsSetFileSizeEventArgs e);
        IDisposable CbFs_Callback_SetFileAttributes(CbfsSetFileAttributesEventArgs e);
        IDisposable CbFs_Callback_CanFileBeDeleted(CbfsCanFileBeDeletedEventArgs e);
        void CbFs_Callback_CanFileBeDeletedResult(VirtualFile virtualFile, bool canBeDeleted);
        IDisposable CbFs_Callback_DeleteFile(CbfsDeleteFileEventArgs e);
        void CbFs_Callback_DeleteFileResult(VirtualFile virtualFile);
        IDisposable CbFs_Callback_RenameOrMoveFile(CbfsRenameOrMoveFileEventArgs e);
        void CbFs_Callback_RenameOrMoveFileResult(VirtualFile virtualFile, VirtualFile virtualDir);
        IDisposable CbFs_Callback_ReadFile(CbfsReadFileEventArgs e);
        void CbFs_Callback_ReadFileResult(VirtualFile virtualFile, Int32 bytesRead);
        IDisposable CbFs_Callback_WriteFile(CbfsWriteFileEventArgs e);
        void CbFs_Callback_WriteFileResult(VirtualFile virtualFile, Int64 bytesWritten);
        IDisposable CbFs_Callback_IsDirectoryEmpty(CbfsIsDirectoryEmptyEventArgs e);
        void CbFs_Callback_IsDirectoryEmptyResult(VirtualFile virtualDirectory, bool isEmpty);
        /// <summary>
        /// Alloc and Free both take the native handle together with its virtual file, so the two
        /// calls can be matched by handle.
        /// </summary>
        void CbFs_VirtualFileHandle_Alloc(IntPtr handle, VirtualFile file);
        void CbFs_VirtualFileHandle_Free(IntPtr handle, VirtualFile file);
        void CbFs_Error(Int32 errorCode);
        /// <summary>
        /// Callers can check TraceLegacyMessageEnabled before building the operation and parameter
        /// strings passed here.
        /// </summary>
        void TraceLegacyMessage(VirtualFile vfile, String operation, String parms, LegacyTraceSeverity severity);
        Boolean TraceLegacyMessageEnabled { get; }
    }
}
