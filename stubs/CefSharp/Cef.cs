// Stand-in for CefSharp: the global browser runtime and its settings, written from the callers
// (Bootstrapper.InitializeCef, OAuthView, IdentityAuthenticator). No Chromium runs: Initialize
// marks the runtime initialized, the request context accepts preferences without keeping them
// (nothing reads them), the cookie store is empty. These types touch no WPF type.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CefSharp
{
    public enum LogSeverity
    {
        Disable = 99
    }

    public enum CefErrorCode
    {
        NameNotResolved = -105
    }

    public class CefSettings
    {
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

        public string BrowserSubprocessPath { get; set; }

        public string UserAgent { get; set; }

        public LogSeverity LogSeverity { get; set; }

        public void DisableGpuAcceleration()
        {
            CefCommandLineArgs["disable-gpu"] = "1";
        }
    }

    /// <summary>
    /// Passed to Cef.Initialize; the callers pass none.
    /// </summary>
    public interface IBrowserProcessHandler
    {
    }

    public interface IRequestContext : System.IDisposable
    {
        bool SetPreference(string name, object value, out string error);
    }

    public interface ICookieManager
    {
        bool DeleteCookies(string url = null, string name = null);
    }

    public static class Cef
    {
        private static readonly RequestContext GlobalRequestContext = new RequestContext();

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Work for the browser's UI thread; here it runs on the thread pool.
        /// </summary>
        public static TaskFactory UIThreadTaskFactory { get; } = new TaskFactory();

        public static bool Initialize(CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            if (IsInitialized) return false;

            IsInitialized = true;
            return true;
        }

        public static IRequestContext GetGlobalRequestContext() => GlobalRequestContext;

        public static ICookieManager GetGlobalCookieManager() => new CookieManager();

        private class RequestContext : IRequestContext
        {
            public bool SetPreference(string name, object value, out string error)
            {
                error = null;
                return true;
            }

            /// <summary>
            /// The global context outlives its users.
            /// </summary>
            public void Dispose()
            {
            }
        }

        private class CookieManager : ICookieManager
        {
            public bool DeleteCookies(string url = null, string name = null) => true;
        }
    }
}
