using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using callback.CBFSConnect;
using ApiInterface;
using Common;
using Common.Events;
using Common.Skinning;
using Foundation.Logging;
using Newtonsoft.Json;
using OblaRo;
using OblaRo.DeviceId;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The core (003) built as the client's container builds it, started as the client starts it,
    /// with one stored share "Docs"; the drive's requests are raised through the driver stand-in
    /// as a process using the drive would make them.
    /// </summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// A fixed time so LastWriteTime can be compared exactly.
        /// </summary>
        private static readonly DateTime Written = new DateTime(2024, 5, 1, 12, 0, 0);
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder, core and drive.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly ClientPcConfigurationManager _config;
        private readonly GarleVo _core;
        private readonly bool _restartNeeded;
        private readonly Cbfs _drive;

        public CoreTests()
        {
            _config = new ClientPcConfigurationManager(null, Path.Combine(_dir, "ClientPcConfiguration.cfg"));
            _config.Configuration.DriveLetter = "X:";
            _config.Configuration.NetName = "IxreVex";
            var docs = new VirtualFile("Docs") { Attributes = FileAttributes.Directory };
            // a.txt is fully cached: LocalPos equals EndOfFile and DiskName points at the cache
            // file.
            docs.AddFile(new VirtualFile("a.txt") { InternalName = "a1", DiskName = "a1", EndOfFile = 5, LocalPos = 5, Local = true, LastWriteTime = Written });
            // b.txt has no cached copy, which is why its info reports Offline.
            docs.AddFile(new VirtualFile("b.txt") { InternalName = "b1", EndOfFile = 1000, LastWriteTime = Written });
            var share = new ManagedShare { ShareId = "s1", ShareName = "Docs", AliasName = "Docs", SharePath = "s1", ShareAcl = new ShareACL(), Fileshare = docs };
            Directory.CreateDirectory(Path.Combine(_dir, "s1"));
            // The share is stored as JSON under its id, and SharesList.db lists the ids to load.
            File.WriteAllText(Path.Combine(_dir, "s1", "Share.bin"), JsonConvert.SerializeObject(share));
            File.WriteAllText(Path.Combine(_dir, "SharesList.db"), "[\"s1\"]");
            Directory.CreateDirectory(Path.Combine(_config.Configuration.TempFilePath, "s1"));
            // The cached bytes, 5 of them, matching a.txt's EndOfFile.
            File.WriteAllText(Path.Combine(_config.Configuration.TempFilePath, "s1", "a1"), "hello");

            var host = new Host();
            var labels = new SkinningLabels { ProductName = "IxreVex Drive" };
            _core = new GarleVo(host, null, null, new DeviceIdProvider(labels, _config), host, new FolderIconSetter(new FolderIconManager(), _config),
                _config, labels, new ClientGatewayApiClient(null), new FileCacheApiClient(null)) { UpdateShareStatusList = (s, add) => { } };
            _restartNeeded = _core.StartServices();
            _drive = Cbfs.Mounted.Single();
        }

        public void Dispose()
        {
            // Skipped when a test has already closed the drive.
            if (_drive.Active)
                _core.CloseGarleVo(true);
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void StartServices_CreatesAndMountsTheDrive()
        {
            Assert.False(_restartNeeded);
            Assert.True(_drive.StoragePresent && _drive.Active);
            // Drive letter, NetName and product name with its space removed: "IxreVex Drive"
            // becomes "IxreVexDrive".
            Assert.Equal(new[] { "X:;IxreVex;IxreVexDrive" }, _drive.MountingPoints);
            // The volume label keeps the full product name, space included.
            Assert.Equal("IxreVex Drive", _drive.Raise(new CbfsGetVolumeLabelEventArgs()).Buffer);
        }

        [Fact]
        public void EnumerateDirectory_ListsTheSharesFiles_AndFileInfoGivesSizesAndTimes()
        {
            var names = new List<string>();
            var e = new CbfsEnumerateDirectoryEventArgs { DirectoryName = @"\Docs", Mask = "*", Restart = true };
            // Restart only on the first call; later calls continue from the enumeration context
            // until nothing more is found.
            for (; _drive.Raise(e).FileFound; e.Restart = false)
                names.Add(e.FileName);
            // Closing the enumeration with its context releases it before the info requests.
            _drive.Raise(new CbfsCloseDirectoryEnumerationEventArgs { DirectoryName = @"\Docs", EnumerationContext = e.EnumerationContext });

            Assert.Equal(new[] { "a.txt", "b.txt" }, names);
            var info = _drive.Raise(new CbfsGetFileInfoEventArgs { FileName = @"\Docs\b.txt" });
            Assert.True(info.FileExists);
            Assert.Equal(1000, info.Size);
            Assert.Equal(Written, info.LastWriteTime);
            Assert.True(((FileAttributes)info.Attributes).HasFlag(FileAttributes.Offline));
            Assert.False(_drive.Raise(new CbfsGetFileInfoEventArgs { FileName = @"\Docs\none.txt" }).FileExists);
        }

        [Fact]
        public void ReadFile_ReturnsTheCachedBytes()
        {
            Assert.Equal("hello", Read(@"\Docs\a.txt", 5));
            // Position 1 and 3 bytes of "hello" give "ell".
            Assert.Equal("ell", Read(@"\Docs\a.txt", 3, 1));
        }

        [Fact]
        public void CreateWriteClose_StoresTheFile_AndRenameAndDelete_AreJournaledForUpload()
        {
            var create = _drive.Raise(new CbfsCreateFileEventArgs { FileName = @"\Docs\new.txt", Attributes = (long)FileAttributes.Normal });
            // Written in two parts, as programs write: each write that reaches the end queues an update.
            var data = Marshal.AllocHGlobal(3);
            Marshal.Copy(new byte[] { 1, 2, 3 }, 0, data, 3);
            // The size is raised before each write, as a writing program extends a file first.
            _drive.Raise(new CbfsSetFileSizeEventArgs { FileName = @"\Docs\new.txt", FileContext = create.FileContext, Size = 2 });
            var write = _drive.Raise(new CbfsWriteFileEventArgs { FileName = @"\Docs\new.txt", FileContext = create.FileContext, BytesToWrite = 2, Buffer = data });
            _drive.Raise(new CbfsSetFileSizeEventArgs { FileName = @"\Docs\new.txt", FileContext = create.FileContext, Size = 3 });
            // The pointer moves 2 bytes on, so this write carries only the third byte.
            var write2 = _drive.Raise(new CbfsWriteFileEventArgs { FileName = @"\Docs\new.txt", FileContext = create.FileContext, Position = 2, BytesToWrite = 1, Buffer = data + 2 });
            // Freed once both writes return; the core must have copied the bytes by then.
            Marshal.FreeHGlobal(data);
            _drive.Raise(new CbfsCloseFileEventArgs { FileName = @"\Docs\new.txt", FileContext = create.FileContext });
            _drive.Raise(new CbfsRenameOrMoveFileEventArgs { FileName = @"\Docs\b.txt", NewFileName = @"\Docs\c.txt" });
            Assert.True(_drive.Raise(new CbfsCanFileBeDeletedEventArgs { FileName = @"\Docs\a.txt" }).CanBeDeleted);
            _drive.Raise(new CbfsDeleteFileEventArgs { FileName = @"\Docs\a.txt" });

            Assert.Equal(0, create.ResultCode + write.ResultCode + write2.ResultCode);
            Assert.Equal(3, write.BytesWritten + write2.BytesWritten);
            // Journals are compiled in order on the core's queue: once the delete is in, the write has reached the create.
            Assert.NotNull(Journal("a.txt", ClientJournalEventType.Delete));
            var created = Journal("new.txt", ClientJournalEventType.Create).vFile;
            // The cache copy lives under the share id and DiskName; the upload copy sits in
            // FilePath under UploadName.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_config.Configuration.TempFilePath, "s1", created.DiskName)));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_config.Configuration.FilePath, created.UploadName)));
            // The create carries the last write's copy; the copies it replaced are gone.
            Assert.Equal(new[] { created.UploadName, created.UploadName + "-new.txt.RFMETA" }, Directory.GetFiles(_config.Configuration.FilePath).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(@"\Docs\b.txt", Journal("c.txt", ClientJournalEventType.Rename).OldName);
            // Create, rename and delete: the two writes add no journals of their own.
            Assert.Equal(3, _core.Shares.Single().LocalClientJournals.Count);
            Assert.Equal(3, _drive.Raise(new CbfsGetFileInfoEventArgs { FileName = @"\Docs\new.txt" }).Size);
            Assert.False(_drive.Raise(new CbfsGetFileInfoEventArgs { FileName = @"\Docs\b.txt" }).FileExists);
        }

        [Fact]
        public void RefusedRenameAndFailedWrite_AreReported_AndLoseNoFile()
        {
            // a.txt is locked by another device: renaming it onto b.txt is refused, and b.txt stays.
            var a = _core.Shares.Single().Fileshare.Context.mFileList.Single(f => f.PublicName == "a.txt");
            a.IsFileLocked = true;
            a.FileLock = new FileLock { IsLocked = true, DeviceId = "other" };
            Assert.Equal(5, _drive.Raise(new CbfsRenameOrMoveFileEventArgs { FileName = @"\Docs\a.txt", NewFileName = @"\Docs\b.txt" }).ResultCode);
            Assert.True(_drive.Raise(new CbfsGetFileInfoEventArgs { FileName = @"\Docs\b.txt" }).FileExists);

            // b.txt's cache file can't be opened (a folder stands there): the write fails.
            Directory.CreateDirectory(Path.Combine(_config.Configuration.TempFilePath, "s1", "b1"));
            var data = Marshal.AllocHGlobal(1);
            var write = _drive.Raise(new CbfsWriteFileEventArgs { FileName = @"\Docs\b.txt", BytesToWrite = 1, Buffer = data });
            Marshal.FreeHGlobal(data);
            Assert.NotEqual(0, write.ResultCode);

            // A link asked for outside every share is refused, not thrown.
            _core.CreatePublicLink(@"\Gone\x.txt", false);
        }

        [Fact]
        public void CloseGarleVo_UnmountsAndRemovesTheDrive()
        {
            _core.CloseGarleVo(false);

            Assert.False(_drive.Active || _drive.StoragePresent);
            Assert.Empty(_drive.MountingPoints);
            Assert.DoesNotContain(_drive, Cbfs.Mounted);
        }

        private string Read(string fileName, int count, long position = 0)
        {
            // The driver hands over unmanaged memory, so the test does the same.
            var buffer = Marshal.AllocHGlobal(count);
            try
            {
                var e = _drive.Raise(new CbfsReadFileEventArgs { FileName = fileName, Position = position, BytesToRead = count, Buffer = buffer });
                // Only BytesRead bytes are copied, which may be fewer than asked.
                var bytes = new byte[e.BytesRead];
                Marshal.Copy(buffer, bytes, 0, bytes.Length);
                return System.Text.Encoding.ASCII.GetString(bytes);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        // Journals are compiled by the core's worker, which looks at its queue once a second.
        private LocalJournal Journal(string name, ClientJournalEventType type)
        {
            var share = _core.Shares.Single();
            // Up to 100 tries 100 ms apart, about 10 seconds, then null.
            for (var i = 0; i < 100; i++, Thread.Sleep(100))
                lock (share.LocalClientJournalSync)
                {
                    // Read under the share's journal lock, since the worker adds journals from its
                    // own thread.
                    var journal = share.LocalClientJournals.FirstOrDefault(j => j.vFile.PublicName == name && j.LocalJournalType == type);
                    if (journal != null)
                        return journal;
                }
            return null;
        }

        /// <summary>
        /// One object serves as every log and as the event publisher: logs are dropped, published
        /// messages are kept.
        /// </summary>
        internal class Host : IGarleVoLog, ILog, IMultiItemLogWithSeverity, IEventPublisher
        {
            public ILog SpaceManagerLog => this;
            public IMultiItemLogWithSeverity HubLog => this;
            public IMultiItemLogWithSeverity ShareLog => this;
            public ILog TotalFailureLog => this;
            public void LogException(string version, Exception ex, string message = "", string memberName = "", string filePath = "", int lineNumber = -1) { }
            public void LogError(string version, string message, params object[] formatArguments) { }
            public void LogInfo(string message, params object[] formatArguments) { }
            public void AddMessage(string itemId, LogSeverity severity, string message) { }
            /// <summary>
            /// A concurrent queue because the core may publish from its own threads.
            /// </summary>
            public readonly System.Collections.Concurrent.ConcurrentQueue<object> Published = new System.Collections.Concurrent.ConcurrentQueue<object>();
            public void Publish(object message) => Published.Enqueue(message);
        }
    }
}
