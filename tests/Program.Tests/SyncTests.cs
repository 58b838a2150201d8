/*
 * Integration tests that run the sync core against a local HTTP server, which answers from a fixed
 * switch, and a virtual drive driven through Cbfs. They check the recorded requests, the share's
 * tree and the files in the cache. Each SyncTests instance writes a stored share and a partly
 * cached file into a fresh temp folder, starts the core with StartCore, and blocks until login and
 * the two-page catch-up bring share s1 to tick 2. Drive calls go through Cbfs.Raise, hub messages
 * through Receive, and Wait polls for work the core does on its own threads. A second class runs
 * the password login before the same core start, and both sit in one non-parallel collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using callback.CBFSConnect;
using ApiInterface;
using BRIVABEX.ClientPC.IPC;
using BRIVABEX.ClientPC.Login;
using BRIVABEX.ClientPC.UIL;
using Common;
using Common.Skinning;
using DataAccess.Interfaces;
using DataAccess.Models;
using GatewayConnect;
using Newtonsoft.Json;
using OblaRo;
using OblaRo.DeviceId;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The core's sync jobs, started as the client starts them after login (StartServices,
    /// StartLogin), against a gateway and file cache on 127.0.0.1. The stored share "Docs" (s1) is
    /// in the login answer with a new share "Team" (s2); its catch-up comes in two pages. No SignalR
    /// hub runs here, so envelopes are handed to the core as the connector's receive task hands them.
    /// They run alone, after the others: they mount a drive beside CoreTests' and change appSettings.
    /// </summary>
    [Collection(nameof(SyncTests))]
    public class SyncTests : IDisposable
    {
        /// <summary>
        /// Login answer served for /api/client/fullprofile: s1 matches the share stored on disk in
        /// the constructor, and s2 is known only from this answer.
        /// </summary>
        private const string Profile = "{\"Data\":{\"LoginToken\":\"TokenOK\",\"Cookie\":\"c1\",\"SharingCompanies\":[],\"ManagedShares\":["
            + "{\"ShareId\":\"s1\",\"ShareName\":\"Docs\",\"SharePath\":\"s1\",\"ShareAcl\":{}},{\"ShareId\":\"s2\",\"ShareName\":\"Team\",\"SharePath\":\"s2\",\"ShareAcl\":{}}]}}";
        /// <summary>
        /// A fresh folder per test instance, so stored shares, SharesList.db and the cache never
        /// carry over between tests; Dispose deletes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        /// <summary>
        /// Every request the server receives, as method, path, Range header and body. It is filled
        /// on the listener's thread, so readers that may race it take the lock.
        /// </summary>
        private readonly List<(string Method, string Path, string Range, string Body)> _requests = new List<(string, string, string, string)>();
        private readonly TestServer _server;
        private readonly ClientPcConfigurationManager _config;
        private readonly GarleVo _core;
        private readonly Cbfs _drive;
        /// <summary>
        /// The same Host instance is passed to GarleVo in two parameter slots, so one object
        /// records everything the core publishes.
        /// </summary>
        private readonly CoreTests.Host _host = new CoreTests.Host();
        private readonly ManagedShare _docs;
        /// <summary>
        /// Counts hits on /upload/1. Serve reads the first value to send a BadRange answer, and
        /// tests poll it to see how many chunks arrived.
        /// </summary>
        private int _uploads;
        private readonly Sessions _sessions = new Sessions();

        public SyncTests()
        {
            _server = new TestServer(Answer);
            // The gateway and cache URLs are left as the bare scheme, with the host coming from
            // the tokens' PrimaryDomain below.
            ApiInterfaceTests.SetAppSetting("ClientGatewayUrl", "http://");
            ApiInterfaceTests.SetAppSetting("FileCacheUrl", "http://");
            // Placeholders are host, share and upload name, so a read of b.txt lands on
            // /api/shares/s1/files/ub1/content, which Serve answers.
            ApiInterfaceTests.SetAppSetting("DownloadUrlPath", "http://{0}/api/shares/{1}/files/{2}/content");
            _config = new ClientPcConfigurationManager(null, Path.Combine(_dir, "ClientPcConfiguration.cfg"));
            _config.Configuration.DriveLetter = "Y:";
            var docs = new VirtualFile("Docs") { Attributes = FileAttributes.Directory };
            // Eleven bytes on the server but marked Offline, and the cache below holds only its
            // first five. This sets up the ranged read test.
            docs.AddFile(new VirtualFile("b.txt") { InternalName = "b1", UploadName = "ub1", EndOfFile = 11, Attributes = FileAttributes.Offline });
            // Stored but absent from the server's pages, except as a deleted entry at tick 2, so
            // catch-up must remove it.
            docs.AddFile(new VirtualFile("old.txt") { InternalName = "o1", UploadName = "uo1", EndOfFile = 1 });
            var share = new ManagedShare { ShareId = "s1", ShareName = "Docs", AliasName = "Docs", SharePath = "s1", ShareAcl = new ShareACL(), Fileshare = docs };
            Directory.CreateDirectory(Path.Combine(_dir, "s1"));
            File.WriteAllText(Path.Combine(_dir, "s1", "Share.bin"), JsonConvert.SerializeObject(share));
            // Lists the shares whose Share.bin the core loads at start. Only s1 is here, and the
            // Login test checks that s2 is added.
            File.WriteAllText(Path.Combine(_dir, "SharesList.db"), "[\"s1\"]");
            Directory.CreateDirectory(Path.Combine(_config.Configuration.TempFilePath, "s1"));
            // Five of b.txt's eleven bytes, so a read must fetch only bytes 5 onward.
            File.WriteAllText(Path.Combine(_config.Configuration.TempFilePath, "s1", "ub1"), "hello");

            var tokens = new GatewayConnectTests.Tokens { PrimaryDomain = _server.Url.Substring(7).TrimEnd('/'), SecondaryDomains = new List<string>() };
            // UploadChunkSizeMb of 1 is what the big-file upload test measures its request bodies
            // against.
            var labels = new SkinningLabels { ProductName = "IxreVex Drive", OAuthIsEnabled = true, UploadChunkSizeMb = 1 };
            _core = StartCore(_host, _sessions, tokens, labels, _config);
            _drive = Cbfs.Mounted.Single(d => d.MountingPoints.Any(m => m.StartsWith("Y:")));
            _docs = _core.Shares.Single(s => s.ShareId == "s1");
            // Tick 2 is the largest tick of the second metadata page, so every test body starts
            // after both pages are applied.
            Assert.True(Wait(() => _docs.LastApplyedJournalTick == 2 && _docs.Status == ManagedShareStatusCodes.Active), "login and catch-up");
        }

        public void Dispose()
        {
            // Closes the core first so it stops touching files under _dir before the folder is
            // deleted.
            _core.CloseGarleVo(true);
            // The server stays up: the connectors' last probes may still come after the close, and
            // under Mono a listener closed while a request is in hand leaves them waiting for good.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void Login_ConnectsToTheDomain_AndStoresTheSharesOfItsAnswer()
        {
            // Both shares come from one login answer, so they are expected to share a single
            // connector pointing at the test server.
            var connector = (GatewayConnector)_docs.GatewayConnector;
            Assert.Equal(_server.Url, connector.ParentHub);
            Assert.Contains(_requests, r => r.Path == "/api/client/fullprofile");
            Assert.Equal(new[] { "Docs", "Team" }, _core.Shares.Select(s => s.Fileshare.PublicName).OrderBy(n => n));
            Assert.Same(connector, _core.Shares.Single(s => s.ShareId == "s2").GatewayConnector);
            // Polled because the list is rewritten after login, and a file still held open reads
            // as an IOException, which Wait treats as not done.
            Assert.True(Wait(() => File.ReadAllText(Path.Combine(_dir, "SharesList.db")).Contains("s2")));
            Assert.True(File.Exists(Path.Combine(_dir, "s2", "Share.bin")));
        }

        [Fact]
        public void CatchUp_AppliesBothPages()
        {
            // c1 arrives on page one and c2 on page two, old.txt is deleted on page two, and b.txt
            // comes from disk.
            Assert.Equal(new[] { "b.txt", "c1.txt", "c2.txt" }, _docs.Fileshare.Context.mFileList.Select(f => f.PublicName).OrderBy(n => n));
            // Takes the text between the first ':' and the next ':' or ',' of each body, which is
            // the FromTick value when it is the first property. The expected sequence is -1, then
            // 1 (page one's LargestTick), then 2.
            Assert.Equal(new[] { "-1", "1", "2" }, _requests.Where(r => r.Path == "/api/shares/s1/metadata").Select(r => r.Body.Split(':', ',')[1]));

            // A journal that skips ticks asks for a catch-up; with nothing past tick 2 the share is ready again.
            Receive(MessageType.ClientJournal, new ClientJournalEvent { ClientJournalEventType = ClientJournalEventType.Create, RfVirtualFile = new RfVirtualFile { ShareId = "s1", InternalName = "g1" }, ShareTick = 9 });
            // Tick 9 is far past the applied tick 2, so instead of applying it the core asks again
            // from 2. Serve answers with an empty Page(2), giving a fourth metadata request.
            Assert.True(Wait(() => { lock (_requests) return _requests.Count(r => r.Path == "/api/shares/s1/metadata") == 4 && _docs.Status == ManagedShareStatusCodes.Active; }, 40));
        }

        [Fact]
        public void IncomingJournal_AddsTheFileToTheShareAndTheDrive()
        {
            // Tick 3 directly follows the applied tick 2, so this event is applied rather than
            // triggering a catch-up.
            var file = new RfVirtualFile { ShareId = "s1", ParrentId = "s1", InternalName = "n1", PublicName = "in.txt", UploadName = "un1", EndOfFile = 2, Tick = 3 };
            var journal = new ClientJournalEvent { ClientJournalEventType = ClientJournalEventType.Create, RfVirtualFile = file, ShareTick = 3, DeviceId = "other" };
            Receive(MessageType.ClientJournal, journal);

            Assert.True(Wait(() => _docs.LastApplyedJournalTick == 3));
            Assert.Equal(2, _docs.VFileIdIndex["n1"].EndOfFile);
            // Restart begins the listing anew, and the mask limits it to the new name, so
            // FileFound alone proves the file is on the drive.
            var e = new CbfsEnumerateDirectoryEventArgs { DirectoryName = @"\Docs", Mask = "in.txt", Restart = true };
            Assert.True(_drive.Raise(e).FileFound);
            Assert.Equal("in.txt", e.FileName);
        }

        [Fact]
        public void MenuDownload_FetchesTheFileIntoTheCache_AndReportsTheSharesProgress()
        {
            // The service behind the Explorer menu, built with a real core and stub UI pieces;
            // only Download is used.
            var service = new IxreVexServiceImplementation(_core, new RFMessageBox(null), new SkinningLabels(), _config,
                new FolderIconSetter(new FolderIconManager(), _config), new Caliburn.Micro.EventAggregator());
            service.Download(@"Y:\Docs\c1.txt");

            // The cache keeps files under share id and upload name; c1's upload name is "uc1",
            // from Entry.
            var cached = Path.Combine(_config.Configuration.TempFilePath, "s1", "uc1");
            Assert.True(Wait(() => File.Exists(cached) && File.ReadAllText(cached) == "data"));
            // Progress is reported against the share's folder on the mounted drive letter.
            Assert.True(Wait(() => _host.Published.OfType<ShareEventMessage>().Any(m => m.Path == @"Y:\Docs" && m.Type == ManagedShareEventType.CategoryProgress)));
        }

        [Fact]
        public void NewLocalFile_IsCreatedOnTheServer_AndUploadedInChunksFromWhereTheServerStands()
        {
            // Create, set size, write, close is the order the file system driver delivers, and the
            // close is what queues the upload.
            var create = _drive.Raise(new CbfsCreateFileEventArgs { FileName = @"\Docs\new.txt", Attributes = (long)FileAttributes.Normal });
            _drive.Raise(new CbfsSetFileSizeEventArgs { FileName = @"\Docs\new.txt", FileContext = create.FileContext, Size = 3 });
            var data = Marshal.AllocHGlobal(3);
            Marshal.Copy(Encoding.ASCII.GetBytes("abc"), 0, data, 3);
            _drive.Raise(new CbfsWriteFileEventArgs { FileName = @"\Docs\new.txt", FileContext = create.FileContext, BytesToWrite = 3, Buffer = data });
            Marshal.FreeHGlobal(data);
            _drive.Raise(new CbfsCloseFileEventArgs { FileName = @"\Docs\new.txt", FileContext = create.FileContext });

            // Two upload requests: the first gets BadRange with CurrentPosition 1, and the second
            // resends from there. An empty LocalClientJournals means the server's Success answer
            // was taken in.
            Assert.True(Wait(() => _uploads == 2 && _docs.LocalClientJournals.Count == 0, 30));
            // Checked before big.txt is created, since that file posts to the same path and would
            // make Single fail.
            var post = _requests.Single(r => r.Method == "POST" && r.Path == "/api/shares/s1/files/");
            Assert.Contains("\"PublicName\":\"new.txt\"", post.Body);
            // "abc" is the first attempt and "bc" resumes at byte 1, the position the server
            // reported.
            Assert.Equal(new[] { "abc", "bc" }, _requests.Where(r => r.Path == "/upload/1").Select(r => r.Body));
            lock (_sessions.Pushed) Assert.Contains(_sessions.Pushed, s => s.FileName == "new.txt" && s.ActionType == ActionType.LocalAddFile);

            // A file over one chunk (1 MB here, 1,000,000 bytes): no request carries more than the chunk.
            var big = _drive.Raise(new CbfsCreateFileEventArgs { FileName = @"\Docs\big.txt", Attributes = (long)FileAttributes.Normal });
            // 1,100,000 bytes exceed one 1,000,000-byte chunk, so at least two chunk requests are
            // needed.
            _drive.Raise(new CbfsSetFileSizeEventArgs { FileName = @"\Docs\big.txt", FileContext = big.FileContext, Size = 1100000 });
            data = Marshal.AllocHGlobal(1100000);
            Marshal.Copy(Enumerable.Repeat((byte)'x', 1100000).ToArray(), 0, data, 1100000);
            _drive.Raise(new CbfsWriteFileEventArgs { FileName = @"\Docs\big.txt", FileContext = big.FileContext, BytesToWrite = 1100000, Buffer = data });
            Marshal.FreeHGlobal(data);
            _drive.Raise(new CbfsCloseFileEventArgs { FileName = @"\Docs\big.txt", FileContext = big.FileContext });
            Assert.True(Wait(() => _uploads >= 3, 30));
            // Bodies are read as text, and 'x' is one byte in ASCII, so Length equals the byte
            // count.
            lock (_requests) Assert.All(_requests.Where(r => r.Path == "/upload/1"), r => Assert.True(r.Body.Length <= 1000000));
        }

        [Fact]
        public void Read_OfAPartlyCachedFile_DownloadsTheRestIntoTheCache()
        {
            var buffer = Marshal.AllocHGlobal(11);
            var e = _drive.Raise(new CbfsReadFileEventArgs { FileName = @"\Docs\b.txt", BytesToRead = 11, Buffer = buffer });
            Marshal.FreeHGlobal(buffer);

            Assert.Equal(11, e.BytesRead);
            Assert.Equal("hello world", File.ReadAllText(Path.Combine(_config.Configuration.TempFilePath, "s1", "ub1")));
            // The cache already holds five bytes, so only the rest is asked for; Serve answers 206
            // with " world".
            Assert.Equal("bytes=5-", _requests.Single(r => r.Path == "/api/shares/s1/files/ub1/content").Range);

            // A download that stalls short of the file's size ends its session with an error.
            buffer = Marshal.AllocHGlobal(4);
            // c2's EndOfFile is 4 from Entry, but Serve sends only "da", so the download stops two
            // bytes short.
            _drive.Raise(new CbfsReadFileEventArgs { FileName = @"\Docs\c2.txt", BytesToRead = 4, Buffer = buffer });
            Marshal.FreeHGlobal(buffer);
            Assert.True(Wait(() => { lock (_sessions.Pushed) return _sessions.Pushed.Any(s => s.FileName == "c2.txt" && s.ErrorMessage != null); }, 30));
        }

        [Fact]
        public void LockFromTheMenu_SendsALockEvent()
        {
            // The true argument locks; Serve's answer to the PUT supplies the lock's owner.
            _core.LockFileFromRightClickMenu(@"\Docs\b.txt", true);

            var request = _requests.Single(r => r.Method == "PUT" && r.Path == "/api/shares/s1/files/b1/");
            // Accepts the event type as a number or as its name, the two ways Json.NET can write
            // an enum.
            Assert.Matches($"\"ClientJournalEventType\":({(int)ClientJournalEventType.LockFile}|\"LockFile\")", request.Body);
            var file = _docs.VFileIdIndex["b1"];
            // The lock shows on the file both in its lock state and as the Device attribute flag.
            Assert.True(file.IsFileLocked && file.Attributes.HasFlag(FileAttributes.Device));
            Assert.Equal("ann", file.FileLock.LockedBy);
        }

        /// <summary>
        /// Callback for every request to the test server. It logs the request, then returns the
        /// UTF-8 bytes of Serve's answer, or null when Serve has none.
        /// </summary>
        private byte[] Answer(System.Net.HttpListenerContext c)
        {
            var body = new StreamReader(c.Request.InputStream).ReadToEnd();
            // Locked because test threads read the list while the listener adds to it.
            lock (_requests) _requests.Add((c.Request.HttpMethod, c.Request.Url.AbsolutePath, c.Request.Headers["Range"], body));
            c.Response.ContentType = "application/json";
            var answer = Serve(c.Request.Url.AbsolutePath, body, c.Response);
            return answer == null ? null : Encoding.UTF8.GetBytes(answer);
        }

        /// <summary>
        /// Route table for the fake gateway and cache. It may set the status code on the response
        /// before returning the body text.
        /// </summary>
        private string Serve(string path, string body, System.Net.HttpListenerResponse response)
        {
            switch (path)
            {
                // Root path answered with an empty body; reachability probes hit it.
                case "/":
                    return "";
                case "/api/client/fullprofile":
                    return Profile;
                case "/api/shares/s1/metadata":
                    // FromTick -1 gives page one, up to tick 1. FromTick 1 gives page two: c2 and
                    // old.txt deleted, up to tick 2. Any other value gives an empty page at tick
                    // 2. The trailing comma keeps ":1," from matching ":12".
                    return body.Contains("\"FromTick\":-1") ? Page(1, Entry("c1", 1)) : body.Contains("\"FromTick\":1,") ? Page(2, Entry("c2", 2), Entry("o1", 2, true)) : Page(2);
                case "/api/shares/s2/metadata":
                    return Page(0);
                case "/api/shares/s1/files/":
                    // Creating a file returns the upload URL, which points back at this server.
                    return "{\"Code\":\"Success\",\"Data\":{\"Url\":\"" + _server.Url + "upload/1\"}}";
                case "/upload/1":
                    // Only the very first upload of the test instance gets 400 BadRange at
                    // position 1; every later one succeeds.
                    response.StatusCode = ++_uploads == 1 ? 400 : 200;
                    return _uploads == 1 ? "{\"Code\":\"BadRange\",\"Data\":{\"CurrentPosition\":1}}" : "{\"Code\":\"Success\",\"Data\":{\"ClientJournalEvent\":{\"RfVirtualFile\":{\"Tick\":1}}}}";
                case "/api/shares/s1/files/uc1/content":
                    return "data";
                case "/api/shares/s1/files/uc2/content":
                    // Two bytes, though c2's listed size is 4, so reads of c2 stall short.
                    return "da";
                case "/api/shares/s1/files/ub1/content":
                    // A 206 partial answer carrying only the missing tail of b.txt.
                    response.StatusCode = 206;
                    return " world";
                case "/api/shares/s1/files/b1/":
                    return "{\"Code\":\"Success\",\"Data\":{\"ClientJournalEvent\":{\"RfVirtualFile\":{\"FileLock\":{\"IsLocked\":true,\"LockedBy\":\"ann\"}}}}}";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds one page entry as JSON: parent and share s1, public name id plus ".txt", upload
        /// name "u" plus id, four bytes long. Deleted marks removals such as old.txt.
        /// </summary>
        private static string Entry(string id, int tick, bool deleted = false) =>
            JsonConvert.SerializeObject(new RfVirtualFileJsonData { Id = id, ParentId = "s1", ShareId = "s1", PublicName = id + ".txt", UploadName = "u" + id, EndOfFile = 4, ShareTick = tick, Deleted = deleted });

        /// <summary>
        /// The core built as the client's container builds it, started as ShellViewModel starts it.
        /// </summary>
        internal static GarleVo StartCore(CoreTests.Host host, ISessionEventManager sessions, ITokenHandler tokens, SkinningLabels labels, ClientPcConfigurationManager config)
        {
            // UpdateShareStatusList is set to a no-op so the core can report share status with no
            // UI attached.
            var core = new GarleVo(host, sessions, tokens, new DeviceIdProvider(labels, config), host, new FolderIconSetter(new FolderIconManager(), config),
                config, labels, new ClientGatewayApiClient(tokens), new FileCacheApiClient(tokens)) { UpdateShareStatusList = (s, add) => { } };
            // Services first, then login, matching the client's order; Started is set last.
            core.StartServices();
            core.StartLogin();
            core.Started = true;
            return core;
        }

        /// <summary>
        /// Metadata page JSON; the doubled braces are literal braces in the interpolated string.
        /// Page(2) with no files gives {"Data":{"LargestTick":2,"VirtualFiles":[]}}.
        /// </summary>
        internal static string Page(int largestTick, params string[] files) =>
            $"{{\"Data\":{{\"LargestTick\":{largestTick},\"VirtualFiles\":[{string.Join(",", files)}]}}}}";

        // Hands an envelope to the core as the connector's receive task does.
        private void Receive(MessageType type, object message) => Receive((GatewayConnector)_docs.GatewayConnector, type, message);

        internal static void Receive(GatewayConnector connector, MessageType type, object message)
        {
            // The receive callback is private to the connector, so it is read by reflection and
            // called with an envelope whose Message is the JSON of the given object.
            var handler = (Action<Envelope, GatewayConnector>)typeof(GatewayConnector).GetProperty("ReceiverCallbackAction", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connector);
            handler(new Envelope { MessageType = type, Message = JsonConvert.SerializeObject(message) }, connector);
        }

        /// <summary>
        /// Polls until done; a file the core still has open for writing counts as not done yet.
        /// </summary>
        internal static bool Wait(Func<bool> done, int seconds = 20)
        {
            // Up to seconds×10 checks, 100 ms apart; the default of 20 gives 200 checks, about 20
            // s.
            for (var i = 0; i < seconds * 10; i++, Thread.Sleep(100))
                try
                {
                    if (done())
                        return true;
                }
                catch (IOException)
                {
                }
            return false;
        }

        /// <summary>
        /// Session log stub: PushSessionEvent records under a lock for the tests to inspect, and
        /// every query returns nothing.
        /// </summary>
        internal class Sessions : ISessionEventManager
        {
            public readonly List<SessionEvent> Pushed = new List<SessionEvent>();
            public void PushSessionEvent(SessionEvent sessionEvent, bool start) { lock (Pushed) Pushed.Add(sessionEvent); }
            public List<SessionEvent> GetSessionEvents(IList<ActionType> actionTypes, bool onlyErrors, bool isIncomplete, int pageNumber, int pageLength, bool noCache) => null;
            public int GetPageCount(IList<ActionType> actionTypes, bool onlyErrors, bool isIncomplete, int pageLength) => 0;
            public void Start() { }
            public void Stop() { }
            public void SaveSessionLogs(string fileName, IList<ActionType> actionTypes, bool onlyErrors, bool isIncomplete) { }
            public void ClearSessionEvents() { }
        }
    }

    /// <summary>
    /// The default skin's sign-in: the client's password login, then the core started as the client
    /// starts it looks up the user's domain, logs in to the gateway with the domain's token and
    /// mounts the share of the gateway's answer.
    /// </summary>
    [Collection(nameof(SyncTests))]
    public class PasswordLoginSyncTests
    {
        [Fact]
        public async Task PasswordLogin_LetsTheCoreLogInToTheGateway_AndMountTheShareOfItsAnswer()
        {
            // A temp folder for this test's configuration, deleted in the finally block.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Read by the server's lambda when each request arrives, not when the lambda is made.
            // It is null until the server's address is known, and requests only come after that.
            string domain = null;
            // Left open, as SyncTests leave theirs: the connector may still probe it after the close.
            var server = new ApiInterfaceTests.Listener(r =>
                r.Path == "/getuserdomain.aspx" ? (200, "ann@example.com," + domain) :
                r.Path.StartsWith("/api/devices/") ? (201, "") :
                r.Path == "/api/domaintokens/" ? (200, "{\"Data\":{\"DomainTokens\":[{\"DomainUrl\":\"" + domain + "\",\"DomainToken\":\"t1\"}]}}") :
                r.Path == "/ClientLogin.aspx" && r.Query.Contains("token=t1") ? (200, "{\"LoginToken\":\"TokenOK\",\"Cookie\":\"c1\",\"SharingCompanies\":[],\"ManagedShares\":["
                    + "{\"ShareId\":\"s3\",\"ShareName\":\"Home\",\"SharePath\":\"s3\",\"ShareAcl\":{}}]}") :
                r.Path == "/api/shares/s3/metadata" ? (200, SyncTests.Page(0)) :
                (r.Path == "/" ? 200 : 404, ""));
            // From here the lookup answer and the domain token both name this same server, so the
            // gateway login comes back to it.
            domain = server.Address;
            ApiInterfaceTests.SetAppSetting("GlobalUrl", $"http://{domain}/");
            ApiInterfaceTests.SetAppSetting("ClientGatewayUrl", "http://");
            var config = new ClientPcConfigurationManager(null, Path.Combine(dir, "ClientPcConfiguration.cfg"));
            config.Configuration.DriveLetter = "Z:";
            var labels = new SkinningLabels { ProductName = "IxreVex Drive" };
            var tokens = new AccessTokenHandler();
            var login = new LoginAuthenticator(new ClientGatewayApiClient(tokens), config, new DeviceIdProvider(labels, config), tokens);
            // The password login stores the domain's token in tokens, which is then handed to the
            // core.
            Assert.Equal(AuthenticationResult.Authenticated, await login.Login("ann@example.com", "pw"));
            config.Configuration.UserId = "ann@example.com"; // as the login screen saves a new user

            var core = SyncTests.StartCore(new CoreTests.Host(), new SyncTests.Sessions(), tokens, labels, config);
            try
            {
                // s3 exists only in the gateway's login answer, so its arrival shows that lookup,
                // token and login all ran.
                Assert.True(SyncTests.Wait(() => core.Shares.Any(s => s.ShareId == "s3"), 40));
                // No SignalR hub runs here, and each failed attempt to reach it takes the new share
                // offline; the hub's answer to the connected client is handed in as it would come.
                var connector = (GatewayConnector)core.Shares.Single(s => s.ShareId == "s3").GatewayConnector;
                // The ClientResponse is sent again on each poll, since a failed hub attempt
                // between polls can take the share offline once more.
                Assert.True(SyncTests.Wait(() =>
                {
                    SyncTests.Receive(connector, MessageType.ClientResponse, new ClientInfo { ConnectionUrl = $"http://{domain}/" });
                    return core.Shares.Single(s => s.ShareId == "s3").Status == ManagedShareStatusCodes.Active;
                }));
                // The core's own lookup (the user in a header, not in the query as the client's).
                Assert.Contains(server.Requests, r => r.Path == "/getuserdomain.aspx" && r.Query == "");
                var drive = Cbfs.Mounted.Single(d => d.MountingPoints.Any(m => m.StartsWith("Z:")));
                Assert.True(drive.Raise(new CbfsGetFileInfoEventArgs { FileName = @"\Home" }).FileExists);
            }
            finally
            {
                core.CloseGarleVo(true);
                Directory.Delete(dir, true);
            }
        }
    }

    /// <summary>
    /// One non-parallel collection for both classes, whose fixture is disposed only after the last
    /// of their tests.
    /// </summary>
    [CollectionDefinition(nameof(SyncTests), DisableParallelization = true)]
    public class SyncTestsCollection : ICollectionFixture<SyncTestsCollection.LastProbes>
    {
        /// <summary>
        /// After the last test: a connector that lost its hub probes the server once more, up to
        /// 5 s after the close. It is let finish while the server still answers, because a probe
        /// left open when the tests unload holds the run for good.
        /// </summary>
        public sealed class LastProbes : IDisposable
        {
            /// <summary>
            /// Eight seconds outlasts the 5 s window in which a last probe can still arrive.
            /// </summary>
            public void Dispose() => Thread.Sleep(8000);
        }
    }
}
