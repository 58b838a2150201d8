using BRIVABEX.ClientPC.Views;
using CefSharp;

namespace BRIVABEX.ClientPC.UIL
{
    /// <summary>
    /// Reports each navigation of the sign-in browser to its view, which ends the sign-in when the
    /// browser reaches the redirect address.
    /// </summary>
    public class CefRequestHandler : IRequestHandler
    {
        private readonly OAuthView _view;

        public CefRequestHandler(OAuthView view)
        {
            _view = view;
        }

        public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, ICefBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            _view.SignalNavigating(request.Url);
            return false;
        }
    }
}
