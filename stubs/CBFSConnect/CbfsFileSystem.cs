// Stand-in for the CBFS Connect library (callback.CBFSConnect): the file-system side of the driver.
// It keeps the state a driver keeps (initialized, storage created, mounting points, media mounted)
// and raises the 21 file-system events to the handlers the program attached. On Windows the kernel
// raises them when a process uses the drive; here a host (a test or an example) raises them through
// Raise, as a process would through the drive. Written from the callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace callback.CBFSConnect
{
    public partial class Cbfs
    {
        private const int ERROR_INVALID_FUNCTION = 1;
        private const int ERROR_NOT_READY = 21;
        private const int ERROR_INVALID_PARAMETER = 87;
        private static readonly List<Cbfs> _mounted = new List<Cbfs>();
        private readonly object _serialEvents = new object();
        private readonly Dictionary<Type, Delegate> _handlers = new Dictionary<Type, Delegate>();
        private readonly Dictionary<string, string> _config = new Dictionary<string, string> { { "SectorSize", "512" } };

        /// <summary>The storages whose media are mounted in this process: the drives a host can use.</summary>
        public static Cbfs[] Mounted
        {
            get { lock (_mounted) return _mounted.ToArray(); }
        }

        public bool SerializeEvents { get; set; }
        public int StorageCharacteristics { get; set; }
        public string FileSystemName { get; set; }

        /// <summary>The product guid given to Initialize; null before.</summary>
        private string _productGuid;
        public bool StoragePresent { get; private set; }
        public bool Active { get; private set; }
        public List<string> MountingPoints { get; } = new List<string>();

        public event EventHandler<CbfsMountEventArgs> OnMount { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsUnmountEventArgs> OnUnmount { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsGetVolumeSizeEventArgs> OnGetVolumeSize { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsGetVolumeLabelEventArgs> OnGetVolumeLabel { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsSetVolumeLabelEventArgs> OnSetVolumeLabel { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsGetVolumeIdEventArgs> OnGetVolumeId { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsCreateFileEventArgs> OnCreateFile { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsOpenFileEventArgs> OnOpenFile { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsCloseFileEventArgs> OnCloseFile { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsGetFileInfoEventArgs> OnGetFileInfo { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsEnumerateDirectoryEventArgs> OnEnumerateDirectory { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsCloseDirectoryEnumerationEventArgs> OnCloseDirectoryEnumeration { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsSetAllocationSizeEventArgs> OnSetAllocationSize { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsSetFileSizeEventArgs> OnSetFileSize { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsSetFileAttributesEventArgs> OnSetFileAttributes { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsCanFileBeDeletedEventArgs> OnCanFileBeDeleted { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsDeleteFileEventArgs> OnDeleteFile { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsRenameOrMoveFileEventArgs> OnRenameOrMoveFile { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsReadFileEventArgs> OnReadFile { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsWriteFileEventArgs> OnWriteFile { add => AddHandler(value); remove => RemoveHandler(value); }
        public event EventHandler<CbfsIsDirectoryEmptyEventArgs> OnIsDirectoryEmpty { add => AddHandler(value); remove => RemoveHandler(value); }

        public void Initialize(string productGuid)
        {
            _productGuid = productGuid;
        }

        public void CreateStorage()
        {
            if (_productGuid == null)
                throw new CBFSConnectCbfsException(ERROR_INVALID_FUNCTION, "Incorrect function: Initialize was not called");
            StoragePresent = true;
        }

        /// <summary>
        /// This stub only records the point in the list and creates no drive, unlike the real
        /// library, which makes the drive visible to the system.
        /// </summary>
        public void AddMountingPoint(string mountingPoint, int flags, long authenticationId)
        {
            if (!StoragePresent)
                throw new CBFSConnectCbfsException(ERROR_NOT_READY, "The device is not ready: no storage");
            MountingPoints.Add(mountingPoint);
        }

        public void RemoveMountingPoint(int index, string mountingPoint, int flags, long authenticationId)
        {
            if (index >= 0 && index < MountingPoints.Count)
                MountingPoints.RemoveAt(index);
            else if (!MountingPoints.Remove(mountingPoint))
                throw new CBFSConnectCbfsException(ERROR_INVALID_PARAMETER, "The parameter is incorrect: no such mounting point");
        }

        public void MountMedia(int timeout)
        {
            if (!StoragePresent)
                throw new CBFSConnectCbfsException(ERROR_NOT_READY, "The device is not ready: no storage");
            Active = true;
            lock (_mounted)
                _mounted.Add(this);
            Raise(new CbfsMountEventArgs());
        }

        public void UnmountMedia(bool forceUnmount)
        {
            if (!Active)
                throw new CBFSConnectCbfsException(ERROR_NOT_READY, "The device is not ready: no media mounted");
            Raise(new CbfsUnmountEventArgs());
            Active = false;
            lock (_mounted)
                _mounted.Remove(this);
        }

        public void DeleteStorage(bool forceUnmount)
        {
            if (Active && !forceUnmount)
                throw new CBFSConnectCbfsException(ERROR_INVALID_FUNCTION, "Incorrect function: media is mounted");
            Active = false;
            lock (_mounted)
                _mounted.Remove(this);
            MountingPoints.Clear();
            StoragePresent = false;
        }

        public bool ResetTimeout(int timeout)
        {
            return true;
        }

        public string Config(string configurationString)
        {
            return _config.TryGetValue(configurationString, out var value) ? value : "";
        }

        public long GetOriginatorToken()
        {
            // Always 0 here; the real library returns a token handle of the process that made the
            // request.
            return 0;
        }

        public string GetOriginatorProcessName()
        {
            // Here every event is raised by the host process itself.
            return Process.GetCurrentProcess().ProcessName;
        }

        /// <summary>
        /// This stub sends no notification and only reports whether media is mounted, unlike the
        /// real call, which notifies the system of the change.
        /// </summary>
        public bool NotifyDirectoryChange(string fileName, int action, bool wait)
        {
            return Active;
        }

        /// <summary>
        /// Raises the event of these arguments to its handlers, as the driver does for a request
        /// on the drive, and returns the arguments with what the handlers filled in.
        /// </summary>
        public T Raise<T>(T args) where T : CbfsEventArgs
        {
            Delegate handler;
            lock (_handlers)
                _handlers.TryGetValue(typeof(T), out handler);
            if (SerializeEvents)
                lock (_serialEvents)
                    ((EventHandler<T>)handler)?.Invoke(this, args);
            else
                ((EventHandler<T>)handler)?.Invoke(this, args);
            return args;
        }

        private void AddHandler<T>(EventHandler<T> value)
        {
            lock (_handlers)
                _handlers[typeof(T)] = Delegate.Combine(_handlers.TryGetValue(typeof(T), out var d) ? d : null, value);
        }

        private void RemoveHandler<T>(EventHandler<T> value)
        {
            lock (_handlers)
                if (_handlers.TryGetValue(typeof(T), out var d))
                    _handlers[typeof(T)] = Delegate.Remove(d, value);
        }
    }
}
