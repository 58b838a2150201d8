/*
 * Hosts an embedded browser that runs an OIDC sign-in flow and reports how it ended through
 * IBrowser.InvokeAsync. InvokeAsync stores the options and creates a semaphore with count 0. It
 * sets Timeout as the default result, starts a periodic reachability check against the authority's
 * discovery document, points the browser at the start URL and then waits on the semaphore. The
 * wait ends in one of three ways: SignalNavigating sees a URL that starts with the end URL
 * (success), a DNS load error or repeated failed checks mark the session offline, or the token is
 * cancelled. ResetAndReturn stops the timer, clears the failure count and releases the semaphore,
 * so _result has to be set before it is called.
 */
using Caliburn.Micro;
using CefSharp;
using BRIVABEX.ClientPC.UIL;
using IdentityModel.OidcClient.Browser;
using Localization.Cultures;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Controls;
using System.Windows.Input;
using Timer = System.Timers.Timer;
using AuthorizationCustomBrowserViewModel=BRIVABEX.ClientPC.ViewModels.OAuthViewModel;

namespace BRIVABEX.ClientPC.Views
{
    /// <summary>
    /// Interaction logic for OAuthView.xaml
    /// </summary>
    public partial class OAuthView : IBrowser
    {
        #region Properties

        #region Const

        /// <summary>
        /// Timer period in milliseconds, so a check runs every 10 seconds.
        /// </summary>
        private const int ConnectionCheckInterval = 10000;
        /// <summary>
        /// Number of failed checks that ends the flow as offline, which takes about 30 seconds at
        /// the earliest. A successful check does not reset the counter, so the failures need not
        /// come one after another.
        /// </summary>
        private const int ConnectionCheckCounterMax = 3;
        private const string ConnectionCheckPath = ".well-known/openid-configuration";
        /// <summary>
        /// Default check URL, used until SetConCheckUrlToAuthority replaces it with one built from
        /// the view model's authority.
        /// </summary>
        private string _connectionCheckUrl = $"https://auth.ixrevex.com/{ConnectionCheckPath}";

        #endregion Const

        private Timer _connectionCheckTimer;
        private BrowserOptions _options;
        private BrowserResult _result;

        /// <summary>
        /// Created anew in each InvokeAsync with count 0 and maximum 1, so the wait blocks until a
        /// single Release.
        /// </summary>
        private SemaphoreSlim _signal;
        private int _connectionCheckCounter;

        #endregion Properties

        public OAuthView()
        {
            // The Accept-Language preference is applied only when CEF is already initialized;
            // otherwise it is left untouched.
            if (Cef.IsInitialized)
                SetBrowserLanguage(Localization.Cultures.Resources.Culture.Name);

            InitializeComponent();

            Browser.RequestHandler = new CefRequestHandler(this);
            Browser.MenuHandler = new CefMenuHandler();

            Browser.IsBrowserInitializedChanged += (sender, args) =>
            {
                FocusBrowser();
            };

            Browser.LoadError += (sender, args) =>
            {
                // Only an unresolvable host name counts as offline; any other load error leaves
                // InvokeAsync waiting.
                if (args.ErrorCode is CefErrorCode.NameNotResolved)
                    ReturnWithOfflineStatus();
            };

            Browser.LoadingStateChanged += (sender, args) =>
            {
                // The event can arrive off the WPF dispatcher thread, so the DataContext and focus
                // are reached through Execute.OnUIThread.
                Execute.OnUIThread(() =>
                {
                    AuthorizationCustomBrowserViewModel viewModel = (AuthorizationCustomBrowserViewModel)DataContext;
                    // Loading-started is always forwarded. Loading-finished is forwarded only when
                    // the frame URL does not contain the return URL, so the view model is never
                    // told loading ended on the redirect page.
                    if (args.IsLoading || !args.Browser.MainFrame.Url.Contains(viewModel.AuthenticatorReturnUrl))
                    {
                        viewModel.SignalBrowserLoadingChanged(args.IsLoading);
                        if (!args.IsLoading)
                            FocusBrowser();
                    }
                });
            };
        }

        #region helper

        /// <summary>
        /// Focus is requested only once the browser has initialized, because this is also called
        /// from the initialization event.
        /// </summary>
        private void FocusBrowser()
        {
            if (Browser.IsBrowserInitialized)
                Browser.Focus();
        }

        /// <summary>
        /// Runs on a thread-pool thread at each timer tick; a successful check returns without
        /// changing the counter.
        /// </summary>
        private void ConnectionCheckElapsed(object sender, ElapsedEventArgs args)
        {
            bool connected = CheckConnection();
            if (connected)
                return;

            _connectionCheckCounter++;
            if (_connectionCheckCounter >= ConnectionCheckCounterMax)
                ReturnWithOfflineStatus();
        }

        private void StartConnectionChecker()
        {
            // A new timer is made for each InvokeAsync. It repeats every interval until
            // ResetAndReturn or cancellation stops it.
            _connectionCheckTimer = new Timer(ConnectionCheckInterval);
            _connectionCheckTimer.Elapsed += ConnectionCheckElapsed;
            _connectionCheckTimer.Start();
        }

        private bool CheckConnection()
        {
            try
            {
                // The host counts as reachable as soon as OpenRead succeeds; the stream is never
                // read. Any exception, such as DNS, TLS or an HTTP error status, yields false.
                using (var client = new WebClient())
                using (var stream = client.OpenRead(_connectionCheckUrl))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        private void ReturnWithOfflineStatus()
        {
            _result = new BrowserResult
            {
                ResultType = BrowserResultType.HttpError,
                Error = "OFFLINE"
            };
            ResetAndReturn();
        }

        private void ResetAndReturn()
        {
            // Shared exit for success and offline. Releasing the semaphore resumes InvokeAsync,
            // which then returns whatever _result holds.
            _connectionCheckTimer.Stop();
            _connectionCheckTimer.Elapsed -= ConnectionCheckElapsed;
            _connectionCheckCounter = 0;
            _signal.Release();
        }

        private void ReturnWithSuccess(string requestUrl)
        {
            _result = new BrowserResult
            {
                ResultType = BrowserResultType.Success,
                Response = requestUrl
            };
            ResetAndReturn();
        }

        private void SetBrowserLanguage(string languageCode)
        {
            // The preference is set on CEF's UI thread. "intl.accept_languages" is Chromium's
            // Accept-Language setting, and the error output is ignored.
            Cef.UIThreadTaskFactory.StartNew(() =>
            {
                using (var context = Cef.GetGlobalRequestContext())
                {
                    context.SetPreference("intl.accept_languages", languageCode, out string error);
                }
            });
        }

        #endregion helper

        private void Input_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            AuthorizationCustomBrowserViewModel viewModel = (AuthorizationCustomBrowserViewModel)DataContext;

            // Clearing the field resets the view model status, while any text enables login.
            if (Input.Text == string.Empty)
                viewModel.ResetStatus();
            else
                viewModel.CanLogin = true;
        }

        private void OAuthView_OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Browser.UpdateLayout();
            // The check URL is resolved through the dispatcher after the view has loaded, once the
            // DataContext is expected to be set.
            Execute.OnUIThread(SetConnectionCheckUrl);
        }

        private void SetConnectionCheckUrl()
        {
            if (DataContext != null && DataContext is AuthorizationCustomBrowserViewModel viewModel)
                SetConCheckUrlToAuthority(viewModel);
        }

        private void SetConCheckUrlToAuthority(AuthorizationCustomBrowserViewModel viewModel)
        {
            // With no authority the current check URL is kept.
            if (String.IsNullOrEmpty(viewModel?.OidcAuthority))
                return;

            // The authority gets a trailing slash before the path is appended, so "…/tenant"
            // becomes "…/tenant/.well-known/openid-configuration".
            string url = viewModel.OidcAuthority.EndsWith("/") ? viewModel.OidcAuthority : $"{viewModel.OidcAuthority}/";
            _connectionCheckUrl = $"{url}{ConnectionCheckPath}";
        }

        #region IBrowser

        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Setup
            _options = options;
            _signal = new SemaphoreSlim(0, 1);
            _result = new BrowserResult { ResultType = BrowserResultType.Timeout };  // This is the default result if the user closes the window.
            AuthorizationCustomBrowserViewModel viewModel = this.DataContext as AuthorizationCustomBrowserViewModel;

            SetConCheckUrlToAuthority(viewModel);
            StartConnectionChecker();
            // Navigation is marshalled to the UI thread because InvokeAsync may be awaited from
            // another thread.
            Execute.OnUIThread(() => Browser.Address = _options.StartUrl);

            // Cancellation throws OperationCanceledException here; the connection timer is stopped
            // before it propagates.
            try
            {
                await _signal.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the timer is also disposed, not just stopped. The exception is
                // then rethrown to the caller.
                _connectionCheckTimer.Stop();
                _connectionCheckTimer.Elapsed -= ConnectionCheckElapsed;
                _connectionCheckTimer.Dispose();
                _connectionCheckCounter = 0;
                throw;
            }
            return _result;
        }

        private bool BrowserIsNavigatingToRedirectUri(string url)
        {
            // A prefix match, so a redirect carrying a query string still matches and its full URL
            // becomes the Response.
            return url.StartsWith(_options.EndUrl);
        }

        public void SignalNavigating(string requestUrl)
        {
            // Navigations to any other URL are ignored.
            if (BrowserIsNavigatingToRedirectUri(requestUrl))
                ReturnWithSuccess(requestUrl);
        }

        #endregion IBrowser

        private void Input_OnKeyUp(object sender, KeyEventArgs e)
        {
            // Enter logs in only while the Login button is enabled, matching a click on that
            // button.
            if (e.Key is Key.Enter && Login.IsEnabled)
            {
                AuthorizationCustomBrowserViewModel viewModel = (AuthorizationCustomBrowserViewModel)DataContext;
                viewModel.Login();
            }
        }
    }
}
