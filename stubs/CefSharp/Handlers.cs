// Stand-in for CefSharp: the browser's handler interfaces and the objects they are given, written
// from the callers (OAuthView sets a request handler, which reports each navigation to the view,
// and a context-menu handler; the stand-in browser calls neither). Only the members these handlers
// and the view's event handlers need are here. CefSharp names the browser instance IBrowser; here
// it is ICefBrowser, because the callers import both CefSharp and IdentityModel.OidcClient.Browser
// and mean the latter by IBrowser. These types touch no WPF type.
namespace CefSharp
{
    /// <summary>
    /// The browser control, as the handlers are given it.
    /// </summary>
    public interface IWebBrowser
    {
    }

    /// <summary>
    /// One browser instance inside the control.
    /// </summary>
    public interface ICefBrowser
    {
        IFrame MainFrame { get; }
    }

    public interface IFrame
    {
        string Url { get; }
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IRequestHandler
    {
        /// <summary>
        /// Called before the browser navigates to request.Url; true cancels the navigation.
        /// </summary>
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, ICefBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
    }

    public interface IMenuModel
    {
        /// <summary>
        /// Removes every entry, so no menu is shown.
        /// </summary>
        bool Clear();
    }

    public interface IContextMenuHandler
    {
        /// <summary>
        /// Called before the context menu is shown, with the entries it would show.
        /// </summary>
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, ICefBrowser browser, IFrame frame, IMenuModel model);
    }

    /// <summary>
    /// The browser control raises no load error, so nothing builds these.
    /// </summary>
    public class LoadErrorEventArgs : System.EventArgs
    {
        public CefErrorCode ErrorCode { get; }
    }

    /// <summary>
    /// The browser control loads nothing, so nothing builds these.
    /// </summary>
    public class LoadingStateChangedEventArgs : System.EventArgs
    {
        public ICefBrowser Browser { get; }

        public bool IsLoading { get; }
    }
}
