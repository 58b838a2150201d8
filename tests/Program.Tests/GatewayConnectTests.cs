using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Common;
using Foundation.Logging;
using GatewayConnect;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// 014's login step against a gateway on 127.0.0.1; there is no SignalR server here, so the
    /// hub start that follows is only seen as its negotiate request.
    /// </summary>
    public class GatewayConnectTests
    {
        private const string Profile = "{\"LoginToken\":\"TokenOK\",\"Cookie\":\"auth-1\",\"Groups\":[{\"GroupId\":\"g1\"}]}";

        [Fact]
        public void Timer_LogsIn_ThenStartsHubWithAuthCookie()
        {
            var loggedIn = new ManualResetEventSlim();
            var hubStarted = new ManualResetEventSlim();
            var reprobed = new ManualResetEventSlim();
            using (var server = new TestServer(c =>
            {
                var path = c.Request.Url.AbsolutePath;
                // The login answers only when the query carries the user's address and the token
                // t1 set on the connector.
                if (path == "/ClientLogin.aspx" && c.Request.QueryString["userEmail"] == "ann@example.com" && c.Request.QueryString["token"] == "t1")
                {
                    // The server sets a cookie of its own. The negotiate check below needs it
                    // beside the .ASPXAUTH cookie made from the profile's "auth-1".
                    c.Response.AppendCookie(new System.Net.Cookie("srv", "s1", "/"));
                    return Encoding.UTF8.GetBytes(Profile);
                }
                if (path == "/signalr/negotiate" && c.Request.Headers["Cookie"]?.Contains(".ASPXAUTH=auth-1") == true && c.Request.Headers["Cookie"].Contains("srv=s1"))
                    hubStarted.Set();
                // A probe of the root after the hub start shows the connector checking the server
                // again.
                if (path == "/" && hubStarted.IsSet)
                    reprobed.Set();
                return path == "/" ? new byte[0] : null;
            }))
            {
                var connector = Connector(server.Url, false, _ => loggedIn.Set());
                // The other tests pass 60000 here and still find the connector Offline; 100 lets
                // the timer log in within the wait.
                connector.StartConnection(new ClientInfo { UserId = "ann@example.com", ClientName = "pc1" }, 100);
                // The && skips the hub wait when the login never came.
                var started = loggedIn.Wait(20000) && hubStarted.Wait(10000);
                // No hub answers here: the start fails, the connector tears the hub down and probes again.
                var failed = reprobed.Wait(10000);
                connector.StopConnection();

                Assert.True(started && failed);
                Assert.Equal("g1", connector.clientLoginResponce.Groups[0].GroupId);
            }
        }

        /// <summary>
        /// The plain login answered with "TokenBad" yields no cookie. The OAuth login is sent with
        /// the bearer token from Tokens and answered inside "Data", and it yields "auth-1".
        /// </summary>
        [Theory]
        [InlineData(false, "/ClientLogin.aspx", "{\"LoginToken\":\"TokenBad\",\"Cookie\":\"auth-1\"}", null)]
        [InlineData(true, "/api/client/fullprofile", "{\"Data\":" + Profile + "}", "auth-1")]
        public void GetCookie_TakesCookieOnlyFromAcceptedLogin(bool oauth, string loginPath, string answer, string cookie)
        {
            using (var server = new TestServer(c =>
                c.Request.Url.AbsolutePath == "/" ? new byte[0] :
                c.Request.Url.AbsolutePath == loginPath && (!oauth || c.Request.Headers["Authorization"] == "Bearer at1") ? Encoding.UTF8.GetBytes(answer) : null))
            {
                var connector = Connector(server.Url, oauth, _ => { });
                connector.StartConnection(new ClientInfo { UserId = "ann@example.com" }, 60000);

                var result = connector.GetCookie();
                connector.StopConnection();

                Assert.Equal(cookie, result?.Value);
                // The login token is kept even when it refuses the login.
                Assert.Equal(oauth ? "TokenOK" : "TokenBad", connector.clientLoginResponce.LoginToken);
                Assert.Equal(GatewayConnector.NetworkStates.Offline, connector.NetworkState);
                if (result != null)
                    Assert.Equal((".ASPXAUTH", "127.0.0.1"), (result.Name, result.Domain));
            }
        }

        [Fact]
        public void Login_SendsAnAddressAndATokenWithPlusSignsAsTheyAre()
        {
            // The listener decodes the query, where a bare '+' would read as a space. These
            // matches therefore hold only if the '+' signs arrive encoded.
            using (var server = new TestServer(c => c.Request.Url.AbsolutePath == "/" ? new byte[0] :
                c.Request.QueryString["userEmail"] == "ann+1@example.com" && c.Request.QueryString["token"] == "a+b/c=" ? Encoding.UTF8.GetBytes(Profile) : null))
            {
                var connector = Connector(server.Url, false, _ => { });
                connector.Token = "a+b/c=";
                connector.StartConnection(new ClientInfo { UserId = "ann+1@example.com" }, 60000);

                var cookie = connector.GetCookie();
                connector.StopConnection();

                Assert.Equal("auth-1", cookie?.Value);
            }
        }

        private static GatewayConnector Connector(string url, bool oauth, Action<GatewayConnector> loginOk) =>
            new GatewayConnector(new Log(), new Log(), url, _ => { }, loginOk, (e, c) => { }, oauth, new Tokens())
            {
                UserDomain = new UserDomain { Domain = new Domain { DomainId = "d1", Url = "127.0.0.1" } },
                Token = "t1"
            };

        private class Log : ILog, IMultiItemLogWithSeverity
        {
            public void LogException(string version, Exception ex, string message = "", string memberName = "", string filePath = "", int lineNumber = -1) { }
            public void LogError(string version, string message, params object[] formatArguments) { }
            public void LogInfo(string message, params object[] formatArguments) { }
            public void AddMessage(string itemId, LogSeverity severity, string message) { }
        }

        internal class Tokens : ITokenHandler
        {
            public string PrimaryDomain { get; set; }
            public List<string> SecondaryDomains { get; set; }
            public string RefreshToken { get; set; }
            /// <summary>
            /// A fixed access token; the OAuth case matches it as "Bearer at1".
            /// </summary>
            public string GetAccessToken(bool forceRefresh = false) => "at1";
            public void SetAccessToken(string accessToken, DateTime expiration) { }
            public void Reset() { }
        }
    }
}
