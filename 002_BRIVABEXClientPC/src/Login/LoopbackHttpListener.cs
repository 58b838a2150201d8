using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace BRIVABEX.ClientPC.Login
{
    /// <summary>
    /// Serves one loopback request and keeps the OIDC response from it. For GET that is the raw URL
    /// including the query, and for POST it is the form body.
    /// </summary>
    public class LoopbackHttpListener : IDisposable
    {
        private readonly HttpListener _host;

        public LoopbackHttpListener(string url)
        {
            _host = new HttpListener();
            _host.Prefixes.Add(url);
            _host.Start();
        }

        public string Result { get; private set; }

        /// <summary>
        /// Returns at once, and the listener is closed on a background task 500 ms later.
        /// </summary>
        public void Dispose()
        {
            #pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
            Task.Run(async () =>
            {
                await Task.Delay(500);
                _host.Close();
            });
            #pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed
        }

        public void Listen()
        {

            // Blocks until one request arrives. Only that single request is handled.
            var context = _host.GetContext();

            if (context.Request.HttpMethod == "GET")
            {
                SetResult(context.Request.RawUrl, context);
            }
            else if (context.Request.HttpMethod == "POST")
            {
                // A POST without a content type is still read as a form body. Other types get 415
                // and leave Result null, which SystemBrowser reports as a cancel.
                if (context.Request.ContentType != null && !context.Request.ContentType.Equals("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = 415;
                }
                else
                {
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        var body = reader.ReadToEnd();
                        SetResult(body, context);
                    }
                }
            }
            else
            {
                context.Response.StatusCode = 405;
            }
        }

        /// <summary>
        /// Result is set only after the page is written. If writing throws, the client gets 400 and
        /// Result keeps its old value.
        /// </summary>
        private void SetResult(string value, HttpListenerContext ctx)
        {
            try
            {
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "text/html";
                using (var s = new StreamWriter(ctx.Response.OutputStream))
                {
                    s.WriteLine("<h1>You can now close this window.</h1>");
                }

                Result = value;
            }
            catch
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.ContentType = "text/html";
                using (var s = new StreamWriter(ctx.Response.OutputStream))
                {
                    s.WriteLine("<h1>Invalid request.</h1>");
                }
            }
        }
    }
}
