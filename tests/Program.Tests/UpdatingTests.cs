using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ApiInterface;
using Common;
using Common.Events;
using Common.Skinning;
using Ionic.Zip;
using Updating;
using Updating.UpdateChecking;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// 006 against an update server on 127.0.0.1 (UpdateUrl redirected): the update check and the
    /// OEM branding update.
    /// </summary>
    [Collection("AppSettings")]
    public class UpdatingTests
    {
        /// <summary>
        /// Stamped into every configuration. Server versions are compared against it.
        /// </summary>
        private const string Installed = "2.5.0.302";

        [Fact]
        public void Start_ChecksVersionInfo_AndPublishesToastForNewerVersion()
        {
            using (var server = UpdateServer("2.6.0.1"))
            {
                var events = new Publisher();
                var checker = new Checker(Config(), events);
                checker.Start();
                // Start checks in the background, so wait up to 15 s for the toast.
                Assert.True(events.Published.TryTake(out var published, 15000));
                checker.Stop();

                var toast = Assert.IsType<UpdateToastEvent>(published);
                Assert.Equal("UpdateAvailable", toast.MessageId);
                Assert.Equal("2.6.0.1", toast.Version);
                // A found update shortens the check interval to 30 minutes.
                Assert.Equal(TimeSpan.FromMinutes(30), checker.WorkInterval);
            }
        }

        [Fact]
        public void Check_SameVersion_PublishesNothing()
        {
            using (var server = UpdateServer(Installed))
            {
                var events = new Publisher();
                var checker = new Checker(Config(), events);
                checker.Check();

                Assert.Single(server.Seen);
                Assert.Empty(events.Published);
                // With nothing newer, the next check is 720 minutes away.
                Assert.Equal(TimeSpan.FromMinutes(720), checker.WorkInterval);
            }
        }

        [Fact]
        public void PostponeUpdate_SavesInterval_WhichAFoundUpdateKeeps()
        {
            // One file shared by both checkers, so the postponement saved by the first is read by
            // the second.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");
            // 2 is saved as 120 minutes.
            new Checker(Config(file), new Publisher()).PostponeUpdate(2);

            using (UpdateServer("2.6.0.1"))
            {
                var events = new Publisher();
                var checker = new Checker(Config(file), events);
                checker.Check();

                Assert.Single(events.Published);
                // The postponed interval wins over the 30 minutes a found update would otherwise
                // set.
                Assert.Equal(TimeSpan.FromMinutes(120), checker.WorkInterval);
            }
        }

        [Fact]
        public void OemUpdate_ReplacesBrandingFiles_KeepsBackupsOfTheRest()
        {
            var skin = Paths.SkinningPath;
            var versionFile = Path.Combine(Paths.ProgramDataPath, "OemVersion.txt");
            // No OEM version is recorded, so any listed skin version counts as new.
            File.Delete(versionFile);
            if (Directory.Exists(skin)) // the build ships the skin's icon there
                Directory.Delete(skin, true);
            Directory.CreateDirectory(skin);
            File.WriteAllText(Path.Combine(skin, "logo.png"), "old");
            File.WriteAllText(Path.Combine(skin, "program-name.ini"), "ProductName=Old");
            File.WriteAllText(Path.Combine(skin, "biglogo.png"), "kept");
            var zip = new MemoryStream();
            using (var archive = new ZipFile())
            {
                // A bare directory entry, which must not turn into a file.
                archive.AddDirectoryByName("Skin/ClientGraphic");
                archive.AddEntry("Skin/ClientGraphic/logo.png", "new");
                archive.AddEntry("program-name.ini", "ProductName=New");
                // Not branding. It must not reach the skin folder.
                archive.AddEntry("readme.txt", "not branding");
                archive.Save(zip);
            }

            try
            {
                using (var server = new TestServer(c =>
                    c.Request.Url.AbsolutePath == "/PcClient/install/Acme/Skinning/OemVersionInfos.txt" ? Encoding.UTF8.GetBytes("2.4.1 v9\n2.5.0 v2\n2.5.0.7 v3\n") :
                    c.Request.Url.AbsolutePath == "/PcClient/install/Acme/Skinning/v3/skinning.zip" ? zip.ToArray() : null))
                {
                    ApiInterfaceTests.SetAppSetting("UpdateUrl", server.Url);
                    var updater = new OemResourcesUpdater(new SkinningLabels { UpdateName = "Acme" }, Config(), new UpdateApiClient());

                    Assert.True(updater.Update());
                    Assert.Equal("new", File.ReadAllText(Path.Combine(skin, "logo.png")));
                    Assert.Equal("ProductName=New", File.ReadAllText(Path.Combine(skin, "program-name.ini")));
                    // biglogo.png is not in the archive and survives only as a .bak.
                    Assert.Equal(new[] { "biglogo.png.bak", "logo.png", "program-name.ini" }, SortedNames(skin));
                    // Only the number of "v3" is recorded.
                    Assert.Equal("3", File.ReadAllText(versionFile));

                    // The recorded version now matches, so a second run downloads nothing.
                    Assert.False(updater.Update());
                    Assert.Equal(1, server.Seen.FindAll(r => r.Url.AbsolutePath.EndsWith(".zip")).Count);
                }
            }
            finally
            {
                // Removes the folder holding the skin folder as well.
                Directory.Delete(Path.GetDirectoryName(skin), true);
                File.Delete(versionFile);
            }
        }

        private static string[] SortedNames(string folder)
        {
            var names = Array.ConvertAll(Directory.GetFiles(folder), Path.GetFileName);
            // Ordinal order makes the expected array deterministic.
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        private static TestServer UpdateServer(string latest)
        {
            // Only the Acme version file is answered. Every other path gets a 404.
            var server = new TestServer(c => c.Request.Url.AbsolutePath == "/PcClient/install/Acme/Version.info"
                ? Encoding.UTF8.GetBytes("{\"VersionNumber\":\"" + latest + "\",\"Type\":0}") : null);
            ApiInterfaceTests.SetAppSetting("UpdateUrl", server.Url);
            return server;
        }

        private static ClientPcConfigurationManager Config(string file = null)
        {
            var config = new ClientPcConfigurationManager(null, file ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg"));
            config.Configuration.VersionInfo.VersionNumber = Installed;
            return config;
        }

        private class Checker : UpdateChecker
        {
            public Checker(ClientPcConfigurationManager config, IEventPublisher events)
                : base(config, events, new SkinningLabels { UpdateName = "Acme" }, new UpdateApiClient())
            {
            }

            /// <summary>
            /// Runs one check synchronously, without Start's timer.
            /// </summary>
            public void Check() => DoServiceWork();
        }

        private class Publisher : IEventPublisher
        {
            /// <summary>
            /// A blocking collection lets the test wait, with a timeout, for a publish from Start's
            /// background work.
            /// </summary>
            public readonly BlockingCollection<object> Published = new BlockingCollection<object>();
            public void Publish(object message) => Published.Add(message);
        }
    }

    /// <summary>
    /// Answers each request with the bytes the handler returns (404 for null; the handler may set
    /// status and headers first), and records the requests.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly List<HttpListenerRequest> Seen = new List<HttpListenerRequest>();
        public readonly string Url = $"http://127.0.0.1:{ApiInterfaceTests.FreePort()}/";

        public TestServer(Func<HttpListenerContext, byte[]> answer)
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    // The test thread reads the list too. A request is recorded before it is
                    // answered, even if answering fails.
                    lock (Seen) Seen.Add(context.Request);
                    try
                    {
                        context.Response.KeepAlive = false;
                        var body = answer(context);
                        if (body == null)
                            context.Response.StatusCode = 404;
                        else
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // A client that hung up early (the gateway's reachability probe) must not
                        // stop the server.
                    }
                }
            });
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which ends the loop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
