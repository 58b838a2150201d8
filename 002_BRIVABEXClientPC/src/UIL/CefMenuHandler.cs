using CefSharp;

namespace BRIVABEX.ClientPC.UIL
{
    /// <summary>
    /// Shows no context menu in the sign-in browser.
    /// </summary>
    public class CefMenuHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, ICefBrowser browser, IFrame frame, IMenuModel model)
        {
            model.Clear();
        }
    }
}
