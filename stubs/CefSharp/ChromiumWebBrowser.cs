// Stand-in for CefSharp.Wpf: the browser control, a plain stand-in written from the callers
// (OAuthView). It renders nothing and loads nothing. It becomes initialized when it is loaded;
// setting Address navigates the way the handlers see it: the request handler is asked first (it
// may cancel), then the main frame takes the address and loading starts and ends.
using System;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly Frame _mainFrame = new Frame();
        private string _address;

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

        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;

        public IRequestHandler RequestHandler { get; set; }

        public IContextMenuHandler MenuHandler { get; set; }

        public bool IsBrowserInitialized { get; private set; }

        public string Address
        {
            get => _address;
            set
            {
                _address = value;
                if (RequestHandler?.OnBeforeBrowse(this, _mainFrame, _mainFrame, new Request(value), false, false) == true) return;

                _mainFrame.Url = value;
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(_mainFrame, true));
                LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(_mainFrame, false));
            }
        }

        /// <summary>
        /// The control has one browser with one frame.
        /// </summary>
        private class Frame : ICefBrowser, IFrame
        {
            public IFrame MainFrame => this;

            public string Url { get; set; }
        }

        private class Request : IRequest
        {
            public Request(string url)
            {
                Url = url;
            }

            public string Url { get; }
        }
    }
}
