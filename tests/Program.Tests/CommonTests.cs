using System;
using System.IO;
using System.Threading;
using Common;
using Common.Skinning;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// 001 by itself: the skin file, the user's configuration, the uninstaller's XML labels, the
    /// retry rule and the worker loop. In the AppSettings collection because 006's tests also
    /// write the skin folder.
    /// </summary>
    [Collection("AppSettings")]
    public class CommonTests
    {
        [Fact]
        public void LoadSkinningLabels_ReadsTheIni_AndTakesDefaultsForMissingKeys()
        {
            // The skin folder is shared, which is why this class sits in the AppSettings
            // collection.
            var ini = Path.Combine(Paths.SkinningPath, "program-name.ini");
            Directory.CreateDirectory(Paths.SkinningPath);
            // The blank line must be skipped, and the tenant value holds its own '=', so only the
            // first '=' splits key from value.
            File.WriteAllText(ini, "ProductName=Acme\nColor=#FF112233\n\nOAuthTenant=https://id.acme.test/?tenant=a\nSoftwareRendering=true\n");
            try
            {
                var labels = new SkinningManager(null).LoadSkinningLabels();

                Assert.Equal("Acme", labels.ProductName);
                Assert.Equal("#FF112233", labels.Color);
                Assert.Equal("https://id.acme.test/?tenant=a", labels.OAuthTenant);
                Assert.True(labels.SoftwareRendering);
                // Keys the file lacks keep the built-in defaults.
                Assert.Equal("http://helpdesk.ixrevex.com", labels.SupportUrl);
                Assert.Equal("IxreVexWebInstaller.exe", labels.WebInstallerName);
                Assert.Equal(10, labels.UploadChunkSizeMb);
            }
            finally
            {
                // Deleted in finally so later tests see the default skin.
                File.Delete(ini);
            }

            // With the file gone, the default product name comes back.
            Assert.Equal("IxreVex", new SkinningManager().LoadSkinningLabels().ProductName);
        }

        [Fact]
        public void Configuration_IsSavedAndLoadedBack()
        {
            // A unique folder per run, removed with everything in it at the end.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "ClientPcConfiguration.cfg");
            try
            {
                var manager = new ClientPcConfigurationManager(new WindowsCredentialManagerHelper(), file);
                manager.Configuration.UserId = "bo@acme.test";
                manager.Configuration.UpdateCheckInterval = 120;
                manager.Configuration.DisableIncomingFilesToasts = true;
                manager.SaveClientPcConfigFile();

                var loaded = new ClientPcConfigurationManager(new WindowsCredentialManagerHelper(), file).Configuration;

                Assert.Equal("bo@acme.test", loaded.UserId);
                Assert.Equal(120, loaded.UpdateCheckInterval);
                Assert.True(loaded.DisableIncomingFilesToasts);
                // The storage path is derived from the configuration file's folder: a file in T\
                // gives T\LocalStorage.db.
                Assert.Equal(Path.Combine(Path.GetDirectoryName(file), "LocalStorage.db"), loaded.LocalStorageConnectionString);
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(file), true);
            }
        }

        [Fact]
        public void GetText_TranslatesXmlLabels_WithEnglishFallback()
        {
            const string xml = "<Labels>" +
                "<Item><Label>languages</Label><en>English</en><da>Dansk</da></Item>" +
                "<Item><Label>l_Hello</Label><en>Hello %0</en><da>Hej %0</da></Item>" +
                "<Item><Label>l_Bye</Label><en>Bye</en><da></da></Item>" +
                "</Labels>";

            var handler = new LocalizationHandler("da", xml);

            // %0 is replaced by the first argument: "Hej %0" with "Bo" gives "Hej Bo".
            Assert.Equal("Hej Bo", handler.GetText("l_Hello", new[] { "Bo" }));
            // An empty Danish text falls back to the English one.
            Assert.Equal("Bye", handler.GetText("l_Bye", null));
            // An unknown label returns a message naming it instead of throwing.
            Assert.Equal("No language label: l_Nope", handler.GetText("l_Nope", null));
            // The "languages" item lists the languages in column order.
            Assert.Equal(new[] { "en", "da" }, handler.LanguageList.ConvertAll(l => l.Id));
        }

        [Fact]
        public void RetryHelper_RetriesWhileTheResultAsksForIt_AndOnlyFilteredExceptions()
        {
            var calls = 0;
            // The predicate asks for another try while the result is under 2: the first call
            // returns 1 and retries, the second returns 2 and stops.
            var result = RetryHelper.Execute(() => ++calls, null, r => r < 2);
            Assert.Equal(2, result);

            calls = 0;
            Assert.Throws<InvalidOperationException>(() =>
                RetryHelper.Execute<int>(() => { calls++; throw new InvalidOperationException(); }, null, null, e => e is TimeoutException));
            Assert.Equal(1, calls);
        }

        [Fact]
        public void WorkerService_RunsItsWorkUntilStopped()
        {
            var worker = new CountingWorker();
            worker.Start(TimeSpan.FromMilliseconds(10));
            Assert.True(SpinWait.SpinUntil(() => worker.Count >= 3, 5000));

            worker.Stop();
            // The pause lets a run already under way finish before the count is sampled.
            Thread.Sleep(100);
            var stoppedAt = worker.Count;
            Thread.Sleep(100);
            Assert.Equal(stoppedAt, worker.Count);
        }

        private class CountingWorker : WorkerService
        {
            private int _count;

            public int Count => _count;

            protected override void DoServiceWork()
            {
                Interlocked.Increment(ref _count);
            }
        }
    }
}
