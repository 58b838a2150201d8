using IdentityModel.OidcClient.Browser;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BRIVABEX.ClientPC.Login
{
    public class SystemBrowser : IBrowser
    {
        private readonly string _url;

        /// <summary>
        /// Without a port, a free loopback port is picked once, and the redirect URL is fixed to
        /// it.
        /// </summary>
        public SystemBrowser(int? port = null)
        {
            if (!port.HasValue)
            {
                port = GetRandomUnusedPort();
                _url = $"http://localhost:{port}/";
            }
            else
            {
                _url = $"http://localhost:{port.Value}/";
            }
        }

        public string RedirectUrl { get => _url; }

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, System.Threading.CancellationToken token)
        {
            // The listener is started before the browser opens, so it is ready for the redirect.
            using (var listener = new LoopbackHttpListener(_url))
            {
                OpenBrowser(options.StartUrl);

                try
                {
                    await Task.Run(() => { listener.Listen(); }, token);
                    var result = listener.Result;
                    // An empty response, including one from a 405 or 415 request, is reported as
                    // UserCancel.
                    if (string.IsNullOrWhiteSpace(result))
                        return new BrowserResult { ResultType = BrowserResultType.UserCancel, Error = "Empty response." };

                    return new BrowserResult { Response = result, ResultType = BrowserResultType.Success };
                }
                catch (TaskCanceledException ex)
                {
                    // Cancellation maps to Timeout; any other failure maps to UserCancel.
                    return new BrowserResult { ResultType = BrowserResultType.Timeout, Error = ex.Message };
                }
                catch (Exception ex)
                {
                    return new BrowserResult { ResultType = BrowserResultType.UserCancel, Error = ex.Message };
                }
            }
        }

        private int GetRandomUnusedPort()
        {
            // Port 0 lets the OS assign a free port. The socket is stopped so HttpListener can
            // bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            return port;
        }

        public void OpenBrowser(string url)
        {
            try
            {
                // Failures to open the browser are ignored, and the listener keeps waiting.
                System.Diagnostics.Process.Start(url);
            }
            catch { }
        }
    }
}
