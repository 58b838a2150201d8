// Stand-in for CefSharp.Wpf: the browser control, a plain stand-in written from the callers
// (OAuthView). It renders nothing and loads nothing: Address is a plain property, the handlers are
// kept but never called, and no loading or load-error event is raised. It becomes initialized when
// it is loaded.
using System;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        public ChromiumWebBrowser()
        {
            Loaded += (sender, args) =>
            {
                if (IsBrowserInitialized) return;
                IsBrowserInitialized = true;
                IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public event EventHandler IsBrowserInitializedChanged;

        /// <summary>
        /// Raised when a page cannot be loaded; never here, as nothing is loaded.
        /// </summary>
        public event EventHandler<LoadErrorEventArgs> LoadError;

        /// <summary>
        /// Raised when loading starts and ends; never here, as nothing is loaded.
        /// </summary>
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public IRequestHandler RequestHandler { get; set; }

        public IContextMenuHandler MenuHandler { get; set; }

        public bool IsBrowserInitialized { get; private set; }

        public string Address { get; set; }
    }
}
