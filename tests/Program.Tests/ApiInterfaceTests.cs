using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ApiInterface;
using ApiInterface.Dtos;
using Common;
using RestSharp;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// 015's REST clients against a listener on 127.0.0.1: the hosts they name are redirected
    /// through their appSettings entries.
    /// </summary>
    [Collection("AppSettings")]
    public class ApiInterfaceTests
    {
        [Fact]
        public void Execute_SendsBearerToken_RefreshesOnceOn401AndRetries()
        {
            // Only "Bearer fresh" gets a 200, so the first call, made with the stale token, must
            // get a 401 and lead to one forced refresh and one retry.
            using (var server = new Listener(r => r.Auth == "Bearer fresh" ? (200, "{\"FromTick\":7}") : (401, "")))
            {
                var tokens = new Tokens();
                var response = new FileCacheApiClient(tokens).Execute<CatchUp>($"http://{server.Address}/api/shares/s1/metadata", Method.POST, new CatchUp { FromTick = 3 });

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(7, response.Data.FromTick);
                Assert.Equal(1, tokens.Refreshes);
                // Exactly two requests: a second refresh or a further retry would add to this
                // list.
                Assert.Equal(new[] { "Bearer stale", "Bearer fresh" }, server.Requests.ConvertAll(r => r.Auth));
                Assert.Contains("\"FromTick\":3", server.Requests[0].Body);
            }
        }

        [Fact]
        public async Task Login_FindsDomain_RegistersDevice_AndGetsDomainTokens()
        {
            // The handler reads this at request time; it can only be set once the listener exists,
            // because the address comes from the listener.
            string domain = null;
            using (var server = new Listener(r =>
                r.Path == "/getuserdomain.aspx" ? (200, Uri.UnescapeDataString(r.Query).Equals("useremail=ann@example.com", StringComparison.OrdinalIgnoreCase) ? "ann@example.com," + domain : "unknown") :
                r.Path.StartsWith("/api/devices/") && r.Method == "PUT" ? (201, "") :
                r.Path == "/api/domaintokens/" ? (200, "{\"Data\":{\"DomainTokens\":[{\"DomainUrl\":\"" + domain + "\",\"DomainToken\":\"dt\"}],\"WipeDevice\":false},\"Message\":\"Ok.\"}") :
                (404, "")))
            {
                domain = server.Address;
                SetAppSetting("GlobalUrl", $"http://{domain}/");
                // With a bare scheme here, a call given the listener's address as its domain
                // reaches the listener.
                SetAppSetting("ClientGatewayUrl", "http://");
                var client = new ClientGatewayApiClient(new Tokens());

                Assert.Equal(domain, client.GetPrimaryDomainUrl("ann@example.com"));
                Assert.Equal(domain, client.GetPrimaryDomainUrl("Ann@Example.com"));
                Assert.Equal(ClientGatewayApiClient.InvalidLoginDomainUrl, client.GetPrimaryDomainUrl("bob@example.com"));
                Assert.True(client.CreateDeviceAssociation("dev1", domain, new DeviceDto { UserName = "ann@example.com", DeviceName = "pc1" }));
                var tokens = await client.GetTokensAsync(domain, new DomainTokenRequestDto { UserName = "ann@example.com", DeviceId = "dev1" });

                Assert.Equal("dt", tokens.DomainTokens[0].DomainToken);
                Assert.Equal(domain, tokens.DomainTokens[0].DomainUrl);
                var device = server.Requests.Find(r => r.Method == "PUT");
                Assert.Equal("/api/devices/dev1", device.Path);
                Assert.Contains("\"DeviceName\":\"pc1\"", device.Body);
                // Device registration sends the current token without forcing a refresh; the 201
                // leaves no reason to retry.
                Assert.Equal("Bearer stale", device.Auth);
            }
        }

        [Fact]
        public async Task Login_FailuresAreReported()
        {
            // The device PUT gets 200 instead of 201, and the tokens request gets WipeDevice set
            // and no tokens; both must be reported as failures.
            using (var server = new Listener(r => r.Path == "/api/devices/dev1" ? (200, "") : (200, "{\"Data\":{\"WipeDevice\":true}}")))
            {
                SetAppSetting("ClientGatewayUrl", "http://");
                var client = new ClientGatewayApiClient(new Tokens());

                Assert.False(client.CreateDeviceAssociation("dev1", server.Address, new DeviceDto()));
                Assert.Null(await client.GetTokensAsync(server.Address, new DomainTokenRequestDto()));
                // Two requests: neither failure is retried.
                Assert.Equal(2, server.Requests.Count);
            }

            // Nothing listens on a port just freed, so the connection is refused; that must give
            // UndeterminedDomainUrl, not InvalidLoginDomainUrl.
            SetAppSetting("GlobalUrl", $"http://127.0.0.1:{FreePort()}/");
            Assert.Equal(ClientGatewayApiClient.UndeterminedDomainUrl, new ClientGatewayApiClient(new Tokens()).GetPrimaryDomainUrl("ann@example.com"));
        }

        [Fact]
        public void UpdateClient_FetchesVersionInfo()
        {
            const string versionInfo = "{\"VersionNumber\":\"2.6.0.1\",\"Type\":0}";
            using (var server = new Listener(r => r.Path == "/PcClient/install/Ixrevex/Version.info" ? (200, versionInfo) : (404, "")))
            {
                SetAppSetting("UpdateUrl", $"http://{server.Address}/");
                // A fresh folder per run, so the check below sees only what this call leaves
                // behind.
                var workDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

                Assert.Equal(versionInfo, new UpdateApiClient().GetLatestVersion(workDir, "Ixrevex"));
                Assert.Empty(Directory.GetFiles(workDir));
            }
        }

        /// <summary>
        /// Under Mono, RestSharp brings in System.Web, whose configuration system then replaces the
        /// client one (WebConfigurationManager.Init) and serves one cached, read-only AppSettings
        /// collection. It is swapped in first, so that the change holds for every later read.
        /// </summary>
        internal static void SetAppSetting(string key, string value)
        {
            // When the type or method cannot be found, the ?. skips the call and the client
            // configuration collection is changed directly.
            Type.GetType("System.Web.Configuration.WebConfigurationManager, System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")
                ?.GetMethod("Init", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null)?.Invoke(null, null);
            var settings = ConfigurationManager.AppSettings;
            // Test classes run in parallel, and the collection is not safe for two writers.
            lock (settings)
            {
                // The flag is cleared on every call, since the collection handed out can be
                // read-only.
                typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
                settings[key] = value;
            }
        }

        /// <summary>
        /// Port 0 lets the system pick a free port; it is released again at once, so it stays free
        /// only until something else takes it.
        /// </summary>
        internal static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public class CatchUp
        {
            public int FromTick { get; set; }
        }

        private class Tokens : ITokenHandler
        {
            public int Refreshes;
            public string PrimaryDomain { get; set; }
            public List<string> SecondaryDomains { get; set; }
            public string RefreshToken { get; set; }
            /// <summary>
            /// Gives "stale" until the first forced refresh and "fresh" from then on; Refreshes
            /// counts only forced calls.
            /// </summary>
            public string GetAccessToken(bool forceRefresh = false) => (forceRefresh ? ++Refreshes : Refreshes) > 0 ? "fresh" : "stale";
            public void SetAccessToken(string accessToken, DateTime expiration) { }
            public void Reset() { }
        }

        internal class Request
        {
            public string Method, Path, Query, Auth, Body;
        }

        /// <summary>
        /// Answers each request with the handler's status and body, and records the requests.
        /// </summary>
        internal sealed class Listener : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly List<Request> Requests = new List<Request>();
            /// <summary>
            /// Field initialisers run before the constructor, so the address is set when the prefix
            /// is added.
            /// </summary>
            public readonly string Address = $"127.0.0.1:{FreePort()}";

            public Listener(Func<Request, (int Status, string Body)> handle)
            {
                _listener.Prefixes.Add($"http://{Address}/");
                _listener.Start();
                Task.Run(async () =>
                {
                    try
                    {
                        // One request at a time: the next is accepted only after the response is
                        // closed.
                        while (true)
                        {
                            var context = await _listener.GetContextAsync();
                            var request = new Request
                            {
                                Method = context.Request.HttpMethod,
                                Path = context.Request.Url.AbsolutePath,
                                Query = context.Request.Url.Query.TrimStart('?'),
                                Auth = context.Request.Headers["Authorization"],
                                Body = new StreamReader(context.Request.InputStream).ReadToEnd()
                            };
                            // Requests are recorded on the listener's task while the test runs on
                            // another thread.
                            lock (Requests) Requests.Add(request);
                            var (status, body) = handle(request);
                            var bytes = Encoding.UTF8.GetBytes(body);
                            context.Response.StatusCode = status;
                            context.Response.ContentType = "application/json";
                            context.Response.KeepAlive = false;
                            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            context.Response.Close();
                        }
                    }
                    catch
                    {
                        // The listener was closed.
                    }
                });
            }

            /// <summary>
            /// Closing makes the pending GetContextAsync throw, which ends the loop through the
            /// catch.
            /// </summary>
            public void Dispose() => _listener.Close();
        }
    }
}
