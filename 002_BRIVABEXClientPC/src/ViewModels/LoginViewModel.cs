/*
 * Drives user sign-in: Login checks the input, asks LoginAuthenticator for a result and passes it
 * to ProcessLoginResult, which takes the profile from the server when authenticated or from the
 * saved configuration when the result is undetermined, then accepts the login only if the profile
 * id equals the trimmed user id. Success publishes a LoginMessage and the profile; failure either
 * shows an error on this screen or, for a login not started from the view, publishes a
 * LogoutMessage. The loading overlay is toggled through ToggleLoadingVisibilityMessage along the
 * way, and the last profile is cached so it can be republished on request.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Caliburn.Micro;
using Common;
using Common.Events.Messages;
using Common.Skinning;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Login;
using BRIVABEX.ClientPC.Models;
using Localization.Cultures;
using Serilog;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class LoginViewModel : AuthenticationViewModel, IHandle<RequestUserProfileMessage>, IHandle<RequestLogoutMessage>
    {
        /// <summary>
        /// Hex color strings bound through BorderColor: neutral while idle, error after a failed
        /// login started from the view.
        /// </summary>
        private const string NeutralColorCode = "#868686";
        private const string ErrorColorCode = "#FF0000";
        private readonly LoginAuthenticator _authenticator;
        private readonly ClientPcConfigurationManager _configurationManager;
        private readonly WindowsCredentialManagerHelper _credentialManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly SkinningLabels _skinningLabels;
        private bool _canLogin;
        private string _errorMessage;
        private bool _openBrowserIsVisible;
        /// <summary>
        /// Profile of the last processed login; set in ProcessLoginResult and republished by the
        /// RequestUserProfileMessage handler.
        /// </summary>
        private UserInfo _userProfile;
        private string _borderColor = NeutralColorCode;

        public LoginViewModel(IEventAggregator eventAggregator, LoginAuthenticator authenticator, ClientPcConfigurationManager configurationManager, WindowsCredentialManagerHelper credentialManager, SkinningLabels skinningLabels)
        {
            _eventAggregator = eventAggregator;
            _eventAggregator.Subscribe(this);

            _authenticator = authenticator;
            _configurationManager = configurationManager;
            _credentialManager = credentialManager;
            _skinningLabels = skinningLabels;
        }

        public bool OpenBrowserIsVisible
        {
            get => _openBrowserIsVisible;
            set
            {
                _openBrowserIsVisible = value;
                NotifyOfPropertyChange(() => OpenBrowserIsVisible);
            }
        }

        public string BorderColor
        {
            get => _borderColor;
            set
            {
                _borderColor = value;
                NotifyOfPropertyChange(() => BorderColor);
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

        public bool CanLogin
        {
            get => _canLogin;
            set
            {
                _canLogin = value;
                NotifyOfPropertyChange(() => CanLogin);
            }
        }

        public void Handle(RequestLogoutMessage message)
        {
            // The loading overlay is shown before LogoutMessage is published, so it is already up
            // while listeners handle the logout.
            _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(true));
            _eventAggregator.PublishOnUIThread(new LogoutMessage());
        }

        public void Handle(RequestUserProfileMessage message)
        {
            Log.Verbose("Publishing user info because requested");
            // Nothing is published until a login has set the profile, so a request before the
            // first login gets no reply.
            if (_userProfile != null) _eventAggregator.PublishOnUIThread(_userProfile);
        }

        protected override void OnActivate()
        {
            // Hides the loading overlay whenever the login screen is activated, for instance after
            // a logout has shown it.
            _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(false));
            OpenBrowserIsVisible = _skinningLabels.OpenBrowserIsVisible;
        }

        public void OpenBrowser()
        {
            Process.Start(_skinningLabels.OpenBrowserUrl);
        }

        public async Task<bool> Login(string userId, string password, bool fromView = false)
        {
            // The button is disabled on the UI thread first; only NotifyUiLoginFail with fromView
            // set turns it back on.
            Execute.OnUIThread(() => { CanLogin = false; });

            try
            {
                Log.Information("LoginViewModel: Logging in");
                if (!string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(password))
                {
                    _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(true));

                    userId = userId.Trim();
                    var authenticatorResult = await _authenticator.Login(userId, password);

                    return await ProcessLoginResult(userId, password, fromView, authenticatorResult);
                }

                // A null or empty id or password ends here: no overlay, no error text, and
                // CanLogin stays false.
                return false;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error when logging in");
                // A failed request shows the error on this screen whoever started the login: it
                // is no reason to log out and clear the saved user.
                NotifyUiLoginFail(true, Resources.l_U101_message);
                // The exception path hides the overlay and re-enables the button through
                // NotifyUiLoginFail with fromView forced to true.
                return false;
            }
        }

        private async Task<bool> ProcessLoginResult(string userId, string password, bool fromView,
            AuthenticationResult authenticatorResult)
        {
            if (authenticatorResult != AuthenticationResult.Failed)
            {
                Log.Information("LoginViewModel: Login ok");

                // Authenticated: the profile comes from the server and is saved locally;
                // Undetermined: the profile is rebuilt from the saved configuration without a
                // server call.
                if (authenticatorResult == AuthenticationResult.Authenticated)
                {
                    Log.Information("LoginViewModel: Getting user profile from the server");
                    _userProfile = await _authenticator.GetUserProfile(userId);
                    SaveNewUser(password);
                }
                else if (authenticatorResult == AuthenticationResult.Undetermined)
                {
                    Log.Information("LoginViewModel: Getting user profile from the configuration");
                    _userProfile = GetSavedProfile();
                }

                Log.Information($"UserId: {_userProfile.Id}");

                if (userId == _userProfile.Id)
                {
                    Log.Information("LoginViewModel: Provided user id matches user profile id (either form the server or from the local saved profile)");
                    NotifyUiLoginOk();
                    return true;
                }

                Log.Information("LoginViewModel: Provided user id does not match user profile id (either form the server or from the local saved profile)");
                NotifyUiLoginFail(fromView, Resources.l_User_offline);
                return false;
            }

            // Reached only for AuthenticationResult.Failed.
            NotifyUiLoginFail(fromView, Resources.l_U101_message);
            return false;
        }

        private void NotifyUiLoginFail(bool fromView, string errorMessage)
        {
            Log.Information($"LoginViewModel: Login failed: - {errorMessage} -");
            _eventAggregator.PublishOnUIThread(new ToggleLoadingVisibilityMessage(false));

            // fromView decides who sees the failure: the screen gets the re-enabled button, red
            // border and message; any other caller gets a LogoutMessage instead.
            if (fromView)
            {
                Log.Information("Showing failed login in UI");
                Execute.OnUIThread(() => { CanLogin = true; });
                BorderColor = ErrorColorCode;
                ErrorMessage = errorMessage;
            }
            else
            {
                Log.Information("Logging out in order to clear state");
                _eventAggregator.PublishOnUIThread(new LogoutMessage());
            }
        }

        private UserInfo GetSavedProfile()
        {
            // Rebuilds a profile from the fields SaveProfileInfo wrote and the saved UserId; the
            // saved id is also used as Email and AltEmail.
            var userInMultipleCompanies = _configurationManager.Configuration.UserInMultipleCompanies;
            var firstName = _configurationManager.Configuration.UserFirstName;
            var lastName = _configurationManager.Configuration.UserLastName;
            var company = _configurationManager.Configuration.UserCompanyName;
            var profilePicture = _configurationManager.Configuration.UserProfilePicture;
            var id = _configurationManager.Configuration.UserId;
            var newUser = new UserInfo
            {
                Id = id,
                Email = id,
                AltEmail = id,
                FirstName = firstName,
                LastName = lastName,
                Company = company,
                ProfilePicture = profilePicture,
                UserInMultipleCompanies = userInMultipleCompanies
            };

            return newUser;
        }

        /// <summary>
        /// When no user or another user is saved, the id and profile are written first; the
        /// credential store is then updated unless the id and password already match what is
        /// stored.
        /// </summary>
        private void SaveNewUser(string password)
        {
            var userId = _configurationManager.Configuration.UserId;
            // The ?. leaves userPassword null when no credentials are found; null never equals the
            // non-empty password that Login required, so the credentials get written.
            var userPassword = _credentialManager.GetCredentials("IxreVex")?.Password;
            if (string.IsNullOrEmpty(userId) || userId != _userProfile.Id)
            {
                _configurationManager.Configuration.UserId = _userProfile.Id;
                // For a new or changed user the config file is saved here and again inside
                // SaveProfileInfo.
                _configurationManager.SaveClientPcConfigFile();
                SaveProfileInfo();
            }

            // After the branch above, userId still holds the old value (empty, or the previous
            // user's id), so a first login or a change of user always reaches SaveCredentials.
            if (userId == _userProfile.Id && userPassword == password)
            {
                SaveProfileInfo();
            }
            else
            {
                _credentialManager.SaveCredentials(_userProfile.Id, password, "IxreVex");
            }
        }

        private void SaveProfileInfo()
        {
            // Writes the five profile fields other than the id and saves the file; GetSavedProfile
            // reads the same fields back for undetermined logins.
            _configurationManager.Configuration.UserInMultipleCompanies = _userProfile.UserInMultipleCompanies;
            _configurationManager.Configuration.UserFirstName = _userProfile.FirstName;
            _configurationManager.Configuration.UserLastName = _userProfile.LastName;
            _configurationManager.Configuration.UserCompanyName = _userProfile.Company;
            _configurationManager.Configuration.UserProfilePicture = _userProfile.ProfilePicture;
            _configurationManager.SaveClientPcConfigFile();
        }

        private void NotifyUiLoginOk()
        {
            Log.Verbose("LoginViewModel: Notifying UI of login ok");
            ErrorMessage = string.Empty;
            // The login message goes out before the profile, so listeners receive the domain URL
            // first; both are published on the UI thread.
            _eventAggregator.PublishOnUIThread(new LoginMessage(_authenticator.PrimaryDomainUrl));
            _eventAggregator.PublishOnUIThread(_userProfile);
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            // Resets the border so a red error border does not carry over to the next time the
            // screen is shown; ErrorMessage is left as it was.
            BorderColor = NeutralColorCode;
        }
    }
}
