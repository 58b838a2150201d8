/*
 * Drives the sign-in screen. It picks one of three ways to get tokens, runs that way through
 * IdentityAuthenticator, and turns the result into bound UI state and aggregator messages.
 * Authenticate checks for a typed-in authority first, then the system browser, and otherwise uses
 * the embedded browser. RefreshAuthentication reuses the persisted authority together with a
 * stored refresh token. The chosen way is kept in _authMethod, which Login reads when the user
 * submits the input box. Every path ends in ProcessAuthenticationResult, which on success
 * publishes LoginMessage and the profile and saves the profile, primary URL and refresh token.
 */
using Caliburn.Micro;
using BRIVABEX.ClientPC.Events.Messages;
using Common;
using Common.Events.Messages;
using Common.Skinning;
using BRIVABEX.ClientPC.Login;
using BRIVABEX.ClientPC.Models;
using IdentityModel.OidcClient.Browser;
using Localization.Cultures;
using Serilog;
using System;
using System.Configuration;
using System.Net.Mail;
using System.Threading.Tasks;
using LogoutMessage = BRIVABEX.ClientPC.Events.Messages.LogoutMessage;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class OAuthViewModel : AuthenticationViewModel, IHandleWithTask<RequestLogoutMessage>, IHandle<RequestUserProfileMessage>
    {
        private readonly IdentityAuthenticator _authenticator;
        private readonly ClientPcConfigurationManager _configurationManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly SkinningLabels _skinningLabels;
        private readonly AuthorityProvider _authorityProvider;
        private readonly RefreshTokenLocalStorage _tokenStorage;

        private bool _canLogin;
        private string _errorMessage;
        private bool _retryIsVisible;
        private string _statusColor;
        private bool _inputIsVisible;
        private string _input;
        private string _inputHint;
        private UserInfo _userProfile;
        private object _view;
        private string _oidcAuthority;
        private bool _browserIsVisible = true;
        /// <summary>
        /// The default path; ShowAuthorityInput, ShowSystemBrowser and a
        /// ShouldRetryWithSystemBrowser result change it, and Login dispatches on it.
        /// </summary>
        private AuthMethod _authMethod = AuthMethod.EmbeddedBrowser;

        /// <summary>
        /// Key read from the app config appSettings; only a value that bool.TryParse reads as true
        /// enables the system browser.
        /// </summary>
        private const string UseSystemBrowserSetting = "UseSystemBrowser";
        private const string ErrorColorCode = "#FF0000";
        private const string NeutralColorCode = "#868686";

        public OAuthViewModel(IdentityAuthenticator authenticator,
            IEventAggregator eventAggregator,
            ClientPcConfigurationManager configurationManager,
            RefreshTokenLocalStorage tokenStorage,
            SkinningLabels skinningLabels,
            AuthorityProvider authorityProvider)
        {
            _authenticator = authenticator;
            _eventAggregator = eventAggregator;
            _configurationManager = configurationManager;
            _tokenStorage = tokenStorage;
            _skinningLabels = skinningLabels;
            _authorityProvider = authorityProvider;
            // Subscribing lets the aggregator deliver RequestLogoutMessage and
            // RequestUserProfileMessage to the Handle methods below.
            _eventAggregator.Subscribe(this);
            // Starts on the skinning authority; RefreshAuthentication and InputAuthorityLogin
            // replace it later.
            OidcAuthority = _authorityProvider.GetSkinningAuthority();
        }

        public string Input
        {
            get => _input;
            set
            {
                _input = value;
                NotifyOfPropertyChange(() => Input);
            }
        }

        public string InputHint
        {
            get => _inputHint;
            set
            {
                _inputHint = value;
                NotifyOfPropertyChange(() => InputHint);
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                NotifyOfPropertyChange(() => ErrorMessage);
            }
        }

        public bool InputIsVisible
        {
            get => _inputIsVisible;
            set
            {
                _inputIsVisible = value;
                NotifyOfPropertyChange(() => InputIsVisible);
            }
        }

        public bool BrowserIsVisible
        {
            get => _browserIsVisible;
            set
            {
                _browserIsVisible = value;
                NotifyOfPropertyChange(() => BrowserIsVisible);
            }
        }

        public string StatusColor
        {
            get => _statusColor;
            set
            {
                _statusColor = value;
                NotifyOfPropertyChange(() => StatusColor);
            }
        }

        public bool CanLogin
        {
            get => _canLogin;
            set
            {
                // Change notification is raised only when the value really changes.
                if (_canLogin == value) return;
                _canLogin = value;
                NotifyOfPropertyChange(() => CanLogin);
            }
        }

        public string AuthenticatorReturnUrl => _authenticator.ReturnUrl;

        public string OAuthTenant => _skinningLabels.OAuthTenant;

        public string OidcAuthority
        {
            get => _oidcAuthority;
            private set => _oidcAuthority = value;
        }

        public bool RetryIsVisible
        {
            get => _retryIsVisible;
            set
            {
                _retryIsVisible = value;
                NotifyOfPropertyChange(() => RetryIsVisible);
            }
        }

        /// <summary>
        /// Re-publishes the cached profile on request; before a successful login _userProfile is
        /// null and nothing is sent.
        /// </summary>
        public void Handle(RequestUserProfileMessage message)
        {
            Log.Verbose("Publishing user info because requested");
            if (_userProfile != null) _eventAggregator.PublishOnUIThread(_userProfile);
        }

        /// <summary>
        /// Shows the loading overlay and waits for the authenticator to sign out. Then it publishes
        /// LogoutMessage, which RightPanelViewModel answers by switching back to the authentication
        /// screen.
        /// </summary>
        public async Task Handle(RequestLogoutMessage message)
        {
            _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(true));
            await _authenticator.Logout();
            _eventAggregator.PublishOnUIThread(new LogoutMessage());
        }

        /// <summary>
        /// The view is kept because AuthenticateUsingEmbeddedBrowser hands it to the authenticator
        /// as the IBrowser.
        /// </summary>
        protected override void OnViewLoaded(object view)
        {
            StatusColor = NeutralColorCode;
            _view = view;
        }

        /// <summary>
        /// Entry point when no refresh token exists. The typed-in authority option wins over the
        /// UseSystemBrowser setting. Both of those only show the input box and leave the rest to
        /// Login. Only when neither applies does sign-in start at once in the embedded browser.
        /// </summary>
        public async Task Authenticate()
        {
            Log.Information("Authenticate method called (means no previous refresh token)");
            _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(false));

            var useInputAuthority = _skinningLabels.OidcAuthorityFromInput;
            if (useInputAuthority)
            {
                ShowAuthorityInput();
                return;
            }

            var useSystemBrowser = GetUseSystemBrowserSetting();
            if (useSystemBrowser)
            {
                ShowSystemBrowser();
                return;
            }

            Log.Information("Must not use system browser. Authenticating using embedded browser on skinning authority");
            await AuthenticateUsingEmbeddedBrowser(null, _authorityProvider.GetSkinningAuthority());
        }

        /// <summary>
        /// The hint comes from the skinning placeholder domain; no error text is passed, so any
        /// current message stays.
        /// </summary>
        private void ShowAuthorityInput()
        {
            Log.Information("Must show authority input. Hiding embedded browser and showing authority input");
            HideEmbeddedBrowser(_skinningLabels.UmbrellaPlaceholderDomain);
            _authMethod = AuthMethod.InputAuthority;
        }

        private void ShowSystemBrowser()
        {
            Log.Information("Must use system browser because configured. Hiding embedded browser and showing system browser");
            HideEmbeddedBrowser(Resources.l_userid, Resources.OpeningBrowser);
            _authMethod = AuthMethod.SystemBrowser;
        }

        /// <summary>
        /// Switches from the browser to the input box; errorMessage replaces ErrorMessage only when
        /// it is non-empty.
        /// </summary>
        private void HideEmbeddedBrowser(string inputHint, string errorMessage = null)
        {
            BrowserIsVisible = false;
            InputIsVisible = true;
            InputHint = inputHint;

            if (!string.IsNullOrEmpty(errorMessage))
                ErrorMessage = errorMessage;
        }

        /// <summary>
        /// The inverse of HideEmbeddedBrowser; it also clears the hint and the error text.
        /// </summary>
        private void ShowEmbeddedBrowser()
        {
            BrowserIsVisible = true;
            InputIsVisible = false;
            InputHint = string.Empty;
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Uses the authority persisted by InputAuthorityLogin rather than the skinning one, so the
        /// refresh token goes to the authority the user signed in with.
        /// </summary>
        public async Task RefreshAuthentication(string refreshToken)
        {
            var savedAuthority = _authorityProvider.GetPersistedAuthority();
            OidcAuthority = savedAuthority;

            Log.Information("RefreshAuthentication called. Authenticating using embedded browser");
            await AuthenticateUsingEmbeddedBrowser(refreshToken, savedAuthority);
        }

        /// <summary>
        /// Undoes the offline state set by ProcessAuthenticationResult. It then publishes a logout
        /// request, which this class handles itself, followed by RetryLoginMessage.
        /// </summary>
        public void Retry()
        {
            BrowserIsVisible = true;
            ErrorMessage = string.Empty;
            RetryIsVisible = false;
            _eventAggregator.PublishOnUIThread(new RequestLogoutMessage());
            _eventAggregator.PublishOnUIThread(new RetryLoginMessage());
        }

        private async Task AuthenticateUsingEmbeddedBrowser(string refreshToken, string authority)
        {
            Log.Information($"AuthenticateUsingEmbeddedBrowser called. Passing view as IBrowser instance to the authenticator (view is null: {_view == null})");
            // Casting a null _view gives null, so a call before OnViewLoaded passes no browser;
            // the log line above records this.
            var authResult = await _authenticator.AuthenticateUsingEmbeddedBrowser((IBrowser)_view, null, authority, refreshToken);
            await ProcessAuthenticationResult(authResult);
        }

        private static bool GetUseSystemBrowserSetting()
        {
            // A missing key gives null, which TryParse rejects, so an absent, empty or unparsable
            // value such as "yes" means false.
            var settingExists = bool.TryParse(ConfigurationManager.AppSettings[UseSystemBrowserSetting], out var value);
            return settingExists && value;
        }

        private async Task AuthenticateUsingSystemBrowser()
        {
            // Input holds the user id typed in the box, already checked as an email address by
            // SystemBrowserLogin.
            var authResult = await _authenticator.AuthenticateUsingSystemBrowser(Input);
            await ProcessAuthenticationResult(authResult);
        }

        public async void Login()
        {
            // Nothing happens while CanLogin is false; ResetStatus sets it to false.
            if (!CanLogin) return;

            switch (_authMethod)
            {
                // The embedded browser drives its own sign-in, so submitting the input box does
                // nothing in this mode.
                case AuthMethod.EmbeddedBrowser: return;
                case AuthMethod.SystemBrowser:
                    await SystemBrowserLogin();
                    break;
                case AuthMethod.InputAuthority:
                    await InputAuthorityLogin();
                    break;
            }
        }

        private async Task InputAuthorityLogin()
        {
            // An empty result means the typed domain gave no authority; the error shows in red and
            // nothing is persisted.
            var authority = _authorityProvider.GetNewAuthority(Input);
            if (string.IsNullOrEmpty(authority))
            {
                ErrorMessage = Resources.multiDomainDataIslandError;
                StatusColor = ErrorColorCode;
                return;
            }

            OidcAuthority = authority;
            // Persisted so that a later RefreshAuthentication reaches the same authority.
            _authorityProvider.PersistAuthority(OidcAuthority);
            // The browser must be visible again before authenticating, since the view serves as
            // the IBrowser.
            ShowEmbeddedBrowser();

            _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(true));
            await AuthenticateUsingEmbeddedBrowser(null, OidcAuthority);
        }

        private async Task SystemBrowserLogin()
        {
            // Invalid input stays in the box with a red message, and no overlay or browser is
            // started.
            if (!IsValidEmail(Input))
            {
                ErrorMessage = Resources.l_InvalidEmail;
                StatusColor = ErrorColorCode;
                return;
            }

            _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(true));
            await AuthenticateUsingSystemBrowser();
        }

        private bool IsValidEmail(string email)
        {
            try
            {
                var mailAddress = new MailAddress(email);
                return mailAddress.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps the four outcomes to UI state and messages; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private async Task ProcessAuthenticationResult(AuthenticationResult authResult)
        {
            switch (authResult)
            {
                case AuthenticationResult.Authenticated:
                    var profile = await _authenticator.GetUserProfile();
                    // When the authenticator returns no profile, the profile last saved in the
                    // client configuration is used instead.
                    _userProfile = profile ?? LoadSavedUSerProfile();
                    // With typed-in authorities the profile needs a domain. It takes the current
                    // Input, or the saved UserInputDomain when the box is empty.
                    if (_skinningLabels.OidcAuthorityFromInput && string.IsNullOrEmpty(_userProfile.Domain))
                        _userProfile.Domain = string.IsNullOrEmpty(Input) ? _configurationManager.Configuration.UserInputDomain : Input;

                    await _eventAggregator.PublishOnUIThreadAsync(new ToggleLoadingVisibilityMessage(true));
                    // LoginMessage goes out on a background thread; RightPanelViewModel handles it
                    // by showing the tab screen.
                    _eventAggregator.PublishOnBackgroundThread(new LoginMessage(_authenticator.PrimaryDomain));
                    await _eventAggregator.PublishOnUIThreadAsync(_userProfile);

                    // The primary URL is stored and the config saved before SaveNewUser, which may
                    // save the file again.
                    _configurationManager.Configuration.PrimaryUrl = _authenticator.PrimaryDomain;
                    _configurationManager.SaveClientPcConfigFile();

                    SaveNewUser();

                    // Only a non-empty refresh token is stored, so a login without one keeps any
                    // token saved earlier.
                    if (!string.IsNullOrEmpty(_authenticator.RefreshToken))
                        _tokenStorage.Save(_authenticator.RefreshToken);
                    break;
                // Undetermined is treated as offline: the browser is hidden and Retry is offered.
                case AuthenticationResult.Undetermined:
                    await _eventAggregator.PublishOnUIThreadAsync(new ToggleLoadingVisibilityMessage(false));
                    BrowserIsVisible = false;
                    ErrorMessage = Resources.l_User_offline;
                    RetryIsVisible = true;
                    break;
                case AuthenticationResult.Failed:
                    // Failure publishes LogoutMessage, which returns to the sign-in screen through
                    // RightPanelViewModel.
                    await _eventAggregator.PublishOnUIThreadAsync(new LogoutMessage());
                    break;
                case AuthenticationResult.ShouldRetryWithSystemBrowser:
                    // Shows the input box with the opening-browser text so the user can type a
                    // user id.
                    await _eventAggregator.PublishOnUIThreadAsync(new ToggleLoadingVisibilityMessage(false));
                    BrowserIsVisible = false;
                    InputIsVisible = true;
                    ErrorMessage = Resources.OpeningBrowser;
                    // Login then runs the system-browser flow with the user id typed in.
                    _authMethod = AuthMethod.SystemBrowser;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Rebuilds a profile from the fields SaveProfileInfo writes; the stored UserId fills Id,
        /// Email and AltEmail alike.
        /// </summary>
        private UserInfo LoadSavedUSerProfile()
        {
            var multipleCo = _configurationManager.Configuration.UserInMultipleCompanies;
            var firstName = _configurationManager.Configuration.UserFirstName;
            var lastName = _configurationManager.Configuration.UserLastName;
            var companyName = _configurationManager.Configuration.UserCompanyName;
            var profilePicture = _configurationManager.Configuration.UserProfilePicture;
            var userId = _configurationManager.Configuration.UserId;
            var domain = _configurationManager.Configuration.UserInputDomain;

            var userInfo = new UserInfo
            {
                Id = userId,
                Email = userId,
                AltEmail = userId,
                FirstName = firstName,
                LastName = lastName,
                Company = companyName,
                ProfilePicture = profilePicture,
                UserInMultipleCompanies = multipleCo,
                Domain = domain
            };

            return userInfo;
        }

        /// <summary>
        /// With no user saved yet, the new user's Id is stored and the profile is saved. When the
        /// saved Id matches, the profile is refreshed. A different user leaves the stored id and
        /// profile fields unchanged.
        /// </summary>
        private void SaveNewUser()
        {
            var savedUserId = _configurationManager.Configuration.UserId;

            if (string.IsNullOrEmpty(savedUserId))
            {
                _configurationManager.Configuration.UserId = _userProfile.Id;
                _configurationManager.SaveClientPcConfigFile();
                SaveProfileInfo();
            }

            if (savedUserId == _userProfile.Id)
                SaveProfileInfo();
        }

        /// <summary>
        /// Copies the profile fields into the client configuration and saves it;
        /// LoadSavedUSerProfile reads them back.
        /// </summary>
        private void SaveProfileInfo()
        {
            _configurationManager.Configuration.UserInMultipleCompanies = _userProfile.UserInMultipleCompanies;
            _configurationManager.Configuration.UserFirstName = _userProfile.FirstName;
            _configurationManager.Configuration.UserLastName = _userProfile.LastName;
            _configurationManager.Configuration.UserCompanyName = _userProfile.Company;
            _configurationManager.Configuration.UserProfilePicture = _userProfile.ProfilePicture;
            _configurationManager.Configuration.UserInputDomain = _userProfile.Domain;
            _configurationManager.SaveClientPcConfigFile();
        }

        /// <summary>
        /// Lets the view forward the embedded browser's loading state to the loading overlay.
        /// </summary>
        public void SignalBrowserLoadingChanged(bool loading)
        {
            _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(loading));
        }

        /// <summary>
        /// Clears the red state and disables Login. In system-browser mode the opening-browser text
        /// stays instead of being blanked.
        /// </summary>
        public void ResetStatus()
        {
            StatusColor = NeutralColorCode;
            CanLogin = false;
            ErrorMessage = _authMethod == AuthMethod.SystemBrowser ? Resources.OpeningBrowser : string.Empty;
        }
    }
}
