/*
 * Abstracts creating the CBFSConnect virtual drive, handling its timeout, querying its sector
 * size, deleting it and sending change notifications for its directories. CreateDrive receives an
 * action for attaching event callbacks.
 */
using callback.CBFSConnect;
using System;
namespace OblaRo.VirtualDriveManagement
{
    internal interface IVirtualDriveManager
    {
        Cbfs Cbfs { get; }
        bool CreateDrive(Action eventCallBackSetterAction);
        void ResetDriveTimeout(int timeout);
        void ResetDriveTimeout();
        uint GetDriveSectorSize();
        IntPtr GetDriveOriginatorToken();
        void DeleteDrive();
        void NotifyDirectoryChange(string fileName, int cbNotifyFileAction);
        void NotifyDirectoryChange(string fileName, int cbNotifyFileAction, bool wait);
    }
}
