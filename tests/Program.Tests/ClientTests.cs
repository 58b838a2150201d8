/*
 * Exercises the client's login, explorer context menu, share list, session log, public links,
 * toasts and logging on real objects. Each remote server is a local Listener whose handler maps
 * each request to a status and a body. SetAppSetting points the API URLs at that listener, and the
 * AppSettings collection keeps these tests from running in parallel with others in that collection
 * that change the same settings. CoreWithShares gives the menu and share-list tests a core with
 * two mounted shares. The nested Toasts handler lets a test await the next toast published on an
 * event aggregator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ApiInterface;
using ApiInterface.Dtos;
using BRIVABEX.ClientPC.Events;
using BRIVABEX.ClientPC.IPC;
using BRIVABEX.ClientPC.Logging;
using BRIVABEX.ClientPC.Login;
using BRIVABEX.ClientPC.Managers;
using BRIVABEX.ClientPC.UIL;
using BRIVABEX.ClientPC.ViewModels;
using BRIVABEX.ClientPC.Models;
using BRIVABEX.ClientPC.Interfaces;
using Caliburn.Micro;
using Common;
using Common.Events.Messages;
using Common.Skinning;
using DataAccess;
using DataAccess.Models;
using Localization.Cultures;
using OblaRo;
using OblaRo.DeviceId;
using Xunit;
using static Program.Tests.ApiInterfaceTests;
using SessionEvent = DataAccess.Models.SessionEvent;

namespace Program.Tests
{
    /// <summary>
    /// The client's services (002) that touch no WPF type, through the classes the program joins;
    /// the servers they call are listeners on 127.0.0.1.
    /// </summary>
    [Collection("AppSettings")]
    public class ClientTests
    {
        /// <summary>
        /// Each test gets a new instance and so its own configuration file under a fresh temp
        /// folder, so device ids, logs and databases never mix between tests.
        /// </summary>
        private readonly ClientPcConfigurationManager _config = new ClientPcConfigurationManager(null,
            Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "ClientPcConfiguration.cfg"));

        [Fact]
        public async Task PasswordLogin_GivesTheDomainTokenToTheApiClients_AndReadsTheProfile()
        {
            // Stays null until the listener exists; the handler below captures the variable, so
            // its answers use the address set later.
            string domain = null;
            // Flipped to true only for the login-screen part, to make the profile endpoint answer
            // 500.
            var profileDown = false;
            // Routes: the user-domain lookup answers the user and the listener's own address as
            // domain; device registration answers 201; the token request answers by the password
            // in the body ("pw" gives tokens for second.example and for the primary domain, "pw2"
            // only for second.example, anything else 400); the profile answers 500 or a profile;
            // any other path 404.
            using (var server = new Listener(r =>
                r.Path == "/getuserdomain.aspx" ? (200, "ann@example.com," + domain) :
                r.Path.StartsWith("/api/devices/") ? (201, "") :
                r.Path == "/api/domaintokens/" ? (r.Body.Contains("\"Password\":\"pw\"")
                    ? (200, "{\"Data\":{\"DomainTokens\":[{\"DomainUrl\":\"second.example\",\"DomainToken\":\"t2\"},{\"DomainUrl\":\"" + domain + "\",\"DomainToken\":\"t1\"}]}}")
                    : r.Body.Contains("\"Password\":\"pw2\"") ? (200, "{\"Data\":{\"DomainTokens\":[{\"DomainUrl\":\"second.example\",\"DomainToken\":\"t2\"}]}}")
                    : (400, "")) :
                r.Path == "/api/users/userprofile/" ? (profileDown ? (500, "") : (200, "{\"Data\":{\"Id\":\"u1\",\"FirstName\":\"Ann\",\"PrimaryCompany\":{\"Name\":\"Acme\"}}}")) :
                (404, "")))
            {
                // Known only once the listener has started.
                domain = server.Address;
                SetAppSetting("GlobalUrl", $"http://{domain}/");
                SetAppSetting("ClientGatewayUrl", "http://");
                // The same token handler goes to the gateway client and to the authenticator, so
                // the token the login stores is the one the client sends (checked on the last
                // request below).
                var tokens = new AccessTokenHandler();
                var login = new LoginAuthenticator(new ClientGatewayApiClient(tokens), _config, new DeviceIdProvider(new SkinningLabels(), _config), tokens);

                // "wrong" matches neither password in the handler, so the token request gets 400.
                Assert.Equal(AuthenticationResult.Failed, await login.Login("ann@example.com", "wrong"));
                // Tokens that hold none for the primary domain are no login.
                Assert.Equal(AuthenticationResult.Failed, await login.Login("ann@example.com", "pw2"));
                // The primary token is picked by the domain the user-domain lookup returned, not
                // by list position: t2 comes first but t1 is the one kept.
                Assert.Equal(AuthenticationResult.Authenticated, await login.Login("ann@example.com", "pw"));
                var profile = await login.GetUserProfile("ann@example.com");

                Assert.Equal("t1", tokens.GetAccessToken());
                Assert.Equal(domain, tokens.PrimaryDomain);
                Assert.Equal(new[] { "second.example" }, tokens.SecondaryDomains);
                // The last request is the profile request, which carries the primary domain's
                // token.
                Assert.Equal("Bearer t1", server.Requests.Last().Auth);
                // The profile names one company, yet the user is expected to be in several: the
                // login holds tokens for two domains.
                Assert.Equal(("Ann", "Acme", true), (profile.FirstName, profile.Company, profile.UserInMultipleCompanies));
                // The device id was created and stored in this configuration during login.
                Assert.False(string.IsNullOrEmpty(_config.Configuration.DeviceId));

                // The login screen: a profile request that fails shows the error and lets the user try again.
                profileDown = true;
                var screen = new LoginViewModel(new EventAggregator(), login, _config, new WindowsCredentialManagerHelper(), new SkinningLabels());
                // The login itself succeeds, but the screen's login reports false because the
                // profile endpoint now answers 500.
                Assert.False(await screen.Login("ann@example.com", "pw", true));
                Assert.Equal((true, Resources.l_U101_message), (screen.CanLogin, screen.ErrorMessage));
            }
        }

        [Fact]
        public void ExplorerMenu_OffersTheActionsOfShareFolderAndFile_AndItsActionsSetSyncInTheCore()
        {
            var (core, _, docs, pics) = CoreWithShares();
            var labels = new SkinningLabels { ProductName = "IxreVex" };
            var service = new IxreVexServiceImplementation(core, new RFMessageBox(null), labels, _config, new FolderIconSetter(new FolderIconManager(), _config), new EventAggregator());
            // The status service is not public, so it is found by name and built through
            // reflection.
            var statusType = typeof(IxreVexServiceImplementation).Assembly.GetType("BRIVABEX.ClientPC.IPC.StatusServiceImplementation");
            var status = Activator.CreateInstance(statusType, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                new object[] { service, new ExplorerContextMenuResources(labels), new SeriLogInterfacer(_config).UiLog }, null);
            // Renders an item's menu as "Type: action,action"; a null action list counts as empty,
            // which gives "None: ".
            string Menu(string path)
            {
                var info = statusType.GetMethod("QueryItemInfo").Invoke(status, new object[] { path });
                var actions = (Array)info.GetType().GetField("Actions").GetValue(info) ?? new object[0];
                return info.GetType().GetField("Type").GetValue(info) + ": " + string.Join(",", actions.Cast<object>().Select(a => a.GetType().GetField("Type").GetValue(a)));
            }
            // The action name is parsed into the enum type of InvokeAction's first parameter; the
            // third argument is passed as null.
            void Invoke(string action, string path) => statusType.GetMethod("InvokeAction").Invoke(status,
                new object[] { Enum.Parse(statusType.GetMethod("InvokeAction").GetParameters()[0].ParameterType, action), path, null });

            // The share root of the writable share.
            Assert.Equal("Share: ToggleSynchronization,Share,CreateShare", Menu(@"X:\Docs"));
            Assert.Equal("Directory: Download,ToggleSynchronization,CreateLink,CreateLinkAndSend", Menu(@"X:\Docs\Sub"));
            Assert.Equal("File: Download,CreateLink,CreateLinkAndSend,Lock", Menu(@"X:\Docs\a.txt"));
            // In the share built with ACLType.Unknown, a file offers only Download.
            Assert.Equal("File: Download", Menu(@"X:\Pics\p.jpg"));
            // A path naming no item in the share gets type None and no actions.
            Assert.Equal("None: ", Menu(@"X:\Docs\none.txt"));

            // c.txt is the only file in Sub.
            var c = docs.Fileshare.Context.mFileList.Single(f => f.PublicName == "Sub").Context.mFileList.Single();
            Invoke("Download", @"X:\Docs\Sub\c.txt");
            // Download on an unsynchronised file marks it for a single download and queues it on
            // its share.
            Assert.Equal(SyncType.DownloadOnce, c.Sync);
            Assert.Contains(c, docs.DownloadList);
            // A file that is kept in sync stays so when it is downloaded.
            var a = docs.Fileshare.Context.mFileList.Single(f => f.PublicName == "a.txt");
            a.Sync = SyncType.Yes;
            Invoke("Download", @"X:\Docs\a.txt");
            Assert.Equal(SyncType.Yes, a.Sync);

            // The share comes from the core with None: the menu offers "on", and the toggle turns it on.
            var p = pics.Fileshare.Context.mFileList.Single();
            // The toggle completes off this thread, so the test polls for up to 5 seconds.
            Invoke("ToggleSynchronization", @"X:\Pics");
            Assert.True(SpinWait.SpinUntil(() => p.Sync == SyncType.Yes, 5000));
            Assert.Equal(SyncType.Yes, pics.Fileshare.Sync);
            Assert.Contains(p, pics.DownloadList);
        }

        [Fact]
        public void ShareList_ShowsTheCoresSharesWithSizes_AndRenamesInTheCore()
        {
            var (core, list, _, _) = CoreWithShares();

            // Docs holds a.txt (1 GB) and c.txt (3 GB), 4 GB; a.txt is the only file marked Local,
            // and 1 of 4 GB is the 25% shown. Pics has one 1 GB file, none local, shown as 0%.
            Assert.Equal(new[] { "Docs: 25% (4GB)", "Pics: 0% (1GB)" }, list.Shares.Select(s => $"{s.Name}: {s.DisplaySize}"));
            // 4 GB + 1 GB.
            Assert.Equal(5, list.UsedSpaceInGb);

            // Renames s2 (Pics) to the name s1 already has, so the core appends a number.
            list.RenameShare(new BRIVABEX.ClientPC.Models.ShareListItem { Id = "s2", Name = "Docs" });

            Assert.Equal("Docs (1)", core.Shares.Single(s => s.ShareId == "s2").AliasName);
            Assert.Equal("Docs (1)", list.Shares.Single(s => s.Id == "s2").Name);

            // A name that is only part of another share's numbered name is free.
            list.RenameShare(new BRIVABEX.ClientPC.Models.ShareListItem { Id = "s1", Name = "Doc" });
            Assert.Equal("Doc", core.Shares.Single(s => s.ShareId == "s1").AliasName);
        }

        [Fact]
        public void SessionLog_StoresCoreEvents_ReadsAPage_AndExportsTheCsv()
        {
            // Written before the session store is opened, as DataAccessTests does in its
            // constructor.
            _config.SaveClientPcConfigFile();
            var manager = new SessionEventManager(new EventAggregator(), new SessionDataAccess(_config));
            var upload = new SessionEvent { ActionType = ActionType.LocalAddFile, FileName = "a,b.txt", FilePath = "Docs", StartTime = DateTime.Now, SizeInBytes = 1536 };
            // The same object is pushed once as a start (true) and once as an end (false) with its
            // end time; the page below shows it as one event.
            manager.PushSessionEvent(upload, true);
            upload.EndTime = DateTime.Now;
            manager.PushSessionEvent(upload, false);
            manager.PushSessionEvent(new SessionEvent { ActionType = ActionType.DownloadFile, FileName = "c.txt", StartTime = DateTime.Now, ErrorMessage = "no space" }, true);

            // Newest first: c.txt was started last. Page 1 with a page size of 10.
            Assert.Equal(new[] { "c.txt", "a,b.txt" }, manager.GetSessionEvents(null, false, false, 1, 10, true).Select(e => e.FileName));
            var log = new SessionLogViewModel(new EventAggregator(), manager, new RFMessageBox(null), new SkinningLabels());
            // Choosing the Upload type reloads FileEvents; the file-add event is listed under it.
            log.SelectedEventType = log.EventTypes.Single(t => t.EventType == EventTypeEnum.Upload);
            Assert.Equal("a,b.txt", log.FileEvents.Single().FileName);
            // The second flag narrows the page to c.txt alone, the one event with an error
            // message.
            Assert.Equal("c.txt", manager.GetSessionEvents(null, true, false, 1, 10, true).Single().FileName);

            var csv = Path.Combine(_config.UserConfigPath, "log.csv");
            manager.SaveSessionLogs(csv, null, false, false);
            var lines = File.ReadAllLines(csv);
            // One header line and one line per event, newest first.
            Assert.Equal(3, lines.Length);
            Assert.Contains($",{Resources.l_download},c.txt,", lines[1]);
            Assert.Contains(",no space,", lines[1]);
            // The file-add event is written under the file-create label, and the name holding a
            // comma is quoted.
            Assert.Contains($",{Resources.l_FileCreate},\"a,b.txt\",Docs,", lines[2]);
        }

        /// <summary>
        /// The aggregator holds its subscribers weakly, and a test that awaits a toast is held only
        /// through that subscriber: this field keeps it while the link is made.
        /// </summary>
        private static Toasts _toasts;

        [Fact]
        public async Task PublicLink_IsCopiedWithAToast_AndARefusedOneWarns()
        {
            // Answers a link only for a request about f1; any other body gets an empty Data
            // object.
            using (var server = new Listener(r => r.Body.Contains("\"InternalName\":\"f1\"") ? (200, "{\"Data\":{\"FullLink\":\"https://l.example/x\"}}") : (200, "{\"Data\":{}}")))
            {
                SetAppSetting("ClientGatewayUrl", "http://");
                var events = new EventAggregator();
                var toasts = _toasts = new Toasts();
                events.Subscribe(toasts);
                // Token handlers with no login behind them; the gateway is reached at the domain
                // URL given in the message.
                var links = new PublicLinkManager(events, new ClientGatewayApiClient(new AccessTokenHandler()), new UserGatewayApiClient(new AccessTokenHandler()));
                var message = new CreatePublicLinkMessage { UserDomain = new UserDomain { Domain = new Domain { Url = server.Address } }, VirtualFile = new VirtualFile("a.txt") };

                // Each toast is awaited from before its call: the link is made on another thread.
                var next = toasts.Next;
                links.CreatePublicLink(new CreatePublicLinkDto { InternalName = "f1" }, message);
                var made = await next;
                next = toasts.Next;
                links.CreatePublicLink(new CreatePublicLinkDto { InternalName = "f2" }, message);
                var refused = await next;

                // Made link: an information toast with id FILE600 and the FILE601 text.
                Assert.Equal(("FILE600", ToastEventType.Information, Resources.FILE601), (made.MessageId, made.ToastEventType, made.Data1));
                // A request that returns no link gives a warning that the file is not uploaded
                // yet.
                Assert.Equal((ToastEventType.Warn, Resources.FileNotUploadedYet), (refused.ToastEventType, refused.Data1));
            }
        }

        [Fact]
        public void Toasts_AsTheCoreAndTheLinkManagerPublishThem_ReachTheToastList()
        {
            var events = new EventAggregator();
            // One handler is shared by the container and the manager.
            var handler = new ToastEventHandler();
            var container = new ToastContainerViewModel(new SkinningLabels { ProductName = "IxreVex" }, _config, events, handler);
            var manager = new ToastManager(container, events, _config, handler);
            var shown = new List<IToastUiInfo>();
            // Items may be added from other threads, hence the lock; a change without new items
            // adds nothing.
            container.Toasts.CollectionChanged += (s, e) => { lock (shown) shown.AddRange(e.NewItems?.Cast<IToastUiInfo>() ?? new IToastUiInfo[0]); };
            manager.Start();

            // The core publishes through the client's EventPublisher, the link manager on the aggregator.
            var core = new EventPublisher(events);
            // Two file events from the network with the same message id; the assertion below
            // expects them joined into one toast with a file name on each line.
            foreach (var name in new[] { "a.txt", "b.txt" })
                core.Publish(new ToastEvent { MessageId = "FILE101", ToastEventType = ToastEventType.FileEvent, IsFromNetwork = true, HandleType = ToastHandleType.Open,
                    VirtualFile = new VirtualFile(name) { FolderPath = @"Y:\Docs" } });
            // Published with type System, it is expected to show as a Download progress toast.
            core.Publish(new FileProgressToastEvent { Type = FileToastEventType.System, Percentage = 40, FileName = "c.txt" });
            events.PublishOnUIThread(new ToastEvent { ToastEventType = ToastEventType.Warn, Data1 = Resources.FileNotUploadedYet });

            // Four publishes but three toasts: the joined file toast, the progress toast and the
            // warning; allowed up to 10 seconds.
            Assert.True(SpinWait.SpinUntil(() => { lock (shown) return shown.Count == 3; }, 10000));
            manager.Stop();
            var toasts = shown.OfType<ToastEventUiInfo>().ToList();
            // Which name lands on which line is not fixed, so the two are compared sorted.
            Assert.Contains(toasts, t => new[] { t.Line1, t.Line2 }.OrderBy(n => n).SequenceEqual(new[] { "a.txt", "b.txt" }));
            Assert.Contains(toasts, t => t.Line1 == Resources.FileNotUploadedYet);
            Assert.Contains(shown, t => t is FileProgressToastUiInfo p && p.Type == FileToastEventType.Download && p.Line1 == "c.txt");
        }

        [Fact]
        public void Logging_WritesTheLogFilesUnderTheConfigPath()
        {
            var logs = new SeriLogInterfacer(_config);
            // The first argument is written before the message, and the format argument is filled
            // in: "[ERR] 2.5 failed upload".
            logs.UiLog.LogError("2.5", "failed {0}", "upload");
            // A message with an unmatched brace is still written as given.
            logs.UiLog.LogInfo("{broken");
            // Disposed before reading, so the file holds all entries and is no longer held open.
            logs.UiLogger.Dispose();

            // Exactly one file is expected in the Ui log folder.
            var text = File.ReadAllText(Directory.GetFiles(Path.Combine(_config.UserConfigPath, "NewClientLogs", "Ui")).Single());
            Assert.Contains("[ERR] 2.5 failed upload", text);
            Assert.Contains("[INF] {broken", text);
        }


        /// <summary>
        /// The core with two shares mounted as it mounts the stored ones: "Docs" (writable: a.txt,
        /// Sub/c.txt) and "Pics" (read-only, not synchronised: p.jpg); the share list is fed by it.
        /// </summary>
        private (GarleVo, ShareListItemManager, ManagedShare, ManagedShare) CoreWithShares()
        {
            // One GB is 2^30 bytes.
            const long gb = 1L << 30;
            // The explorer paths in the menu test start with this drive letter.
            _config.Configuration.DriveLetter = "X:";
            var events = new EventAggregator();
            var labels = new SkinningLabels();
            // The other dependencies are passed as null; the core starts with no shares and a root
            // directory as disk context.
            var core = new GarleVo(new SpaceManagerLogger(new SeriLogInterfacer(_config)), null, null, new DeviceIdProvider(labels, _config), new EventPublisher(events),
                new FolderIconSetter(new FolderIconManager(), _config), _config, labels, null, null)
            { Shares = new List<ManagedShare>(), g_DiskContext = new VirtualFile("\\") { Attributes = FileAttributes.Directory, InternalName = "Root" } };
            // Built before the shares are mounted.
            var list = new ShareListItemManager(events, core, _config, new ShareColorManager(), labels);
            var sub = new VirtualFile("Sub") { InternalName = "d1", Attributes = FileAttributes.Directory };
            // 3 GB, so Docs totals 4 GB with a.txt.
            sub.AddFile(new VirtualFile("c.txt") { InternalName = "c1", EndOfFile = 3 * gb });
            // a.txt is the only file marked Local.
            var docs = Share("s1", "Docs", ACLType.R, new VirtualFile("a.txt") { InternalName = "a1", EndOfFile = gb, Local = true }, sub);
            var pics = Share("s2", "Pics", ACLType.Unknown, new VirtualFile("p.jpg") { InternalName = "p1", EndOfFile = gb });
            core.MountShare(docs);
            core.MountShare(pics);
            return (core, list, docs, pics);
        }

        /// <summary>
        /// Builds a share root directory named after the share, with the alias equal to the name,
        /// as the rename test expects.
        /// </summary>
        private static ManagedShare Share(string id, string name, ACLType acl, params VirtualFile[] files)
        {
            var root = new VirtualFile(name) { Attributes = FileAttributes.Directory };
            foreach (var file in files) root.AddFile(file);
            return new ManagedShare { ShareId = id, ShareName = name, AliasName = name, ShareAcl = new ShareACL { AclType = acl }, Fileshare = root };
        }

        /// <summary>
        /// Hands out the next published toast as a task; a caller reads Next before the action that
        /// raises the toast, since a toast handled earlier completes a task no one is waiting on.
        /// </summary>
        private class Toasts : IHandle<ToastEvent>
        {
            private TaskCompletionSource<ToastEvent> _next = new TaskCompletionSource<ToastEvent>();

            public Task<ToastEvent> Next => _next.Task;

            public void Handle(ToastEvent message)
            {
                // The task is replaced before it is completed: SetResult can run an awaiting
                // continuation inline, and that continuation reads Next again and must see the
                // fresh task.
                var done = _next;
                _next = new TaskCompletionSource<ToastEvent>();
                done.SetResult(message);
            }
        }
    }
}
