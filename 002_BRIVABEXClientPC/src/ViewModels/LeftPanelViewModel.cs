/*
 * Drives the left side panel. It shows the signed-in user's name, email, company, domain and
 * picture, switches between the storage and settings pages, and offers commands to open the web
 * client, open the configured drive in Explorer and log out. As a Conductor it activates one page
 * at a time, and every activation starts on storage. The event aggregator feeds it user info,
 * login data for the browser address and language changes. Logout is confirmed by the user before
 * a RequestLogoutMessage is published.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using ApiInterface.Dtos;
using BRIVABEX.ClientPC.Events.Messages;
using BRIVABEX.ClientPC.Interfaces;
using BRIVABEX.ClientPC.Models;
using BRIVABEX.ClientPC.UIL;
using Caliburn.Micro;
using Common;
using Common.Events.Messages;
using Common.Skinning;
using Localization.Cultures;
using Serilog;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class LeftPanelViewModel : Conductor<Screen>, IHandle<LanguageChangedMessage>, IBrowserOpener,
        IHandle<OpenBrowserMessage>,
        IHandle<UserInfo>, IHandle<LoginMessage>
    {
        /// <summary>
        /// Prepended to the login message's primary domain to build the browser address: a domain
        /// value D gives this prefix followed directly by D, with no separator added.
        /// </summary>
        private const string WebClientUrlPrefix = "https://frontend.";
        private readonly ClientPcConfigurationManager _configurationManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly RFMessageBox _messageBox;
        private readonly SettingsViewModel _settingsViewModel;
        private readonly SkinningLabels _skinningLabels;
        private readonly StorageViewModel _storageViewModel;
        private readonly TransferCheckTaskRunner _transferCheckTaskRunner;
        private string _companyName;
        private string _domain;
        private string _fullName;
        private bool _openBrowserIsVisible;
        private string _openBrowserUrl;
        private BitmapImage _profilePicture;
        /// <summary>
        /// True while the settings page is active; it selects the toggle text and is reset to false
        /// on deactivation.
        /// </summary>
        private bool _showingSettings;
        private string _toggleText;
        private Visibility _optionsVisibility = Visibility.Collapsed;
        private string _userId;

        public LeftPanelViewModel(IEventAggregator eventAggregator, ClientPcConfigurationManager configurationManager,
            RFMessageBox messageBox, SkinningLabels skinningLabels, StorageViewModel storage,
            SettingsViewModel settings, TransferCheckTaskRunner transferCheckTaskRunner)
        {
            _eventAggregator = eventAggregator;
            _eventAggregator.Subscribe(this);
            _configurationManager = configurationManager;
            _messageBox = messageBox;
            _skinningLabels = skinningLabels;
            _storageViewModel = storage;
            _settingsViewModel = settings;
            _transferCheckTaskRunner = transferCheckTaskRunner;
        }

        public string FullName
        {
            get => _fullName;
            set
            {
                _fullName = value;
                NotifyOfPropertyChange(() => FullName);
            }
        }

        public string UserId
        {
            get => _userId;
            set
            {
                _userId = value;
                NotifyOfPropertyChange(() => UserId);
            }
        }

        public string CompanyName
        {
            get => _companyName;
            set
            {
                _companyName = value;
                NotifyOfPropertyChange(() => CompanyName);
            }
        }

        public string Domain
        {
            get => _domain;
            set
            {
                _domain = value;
                NotifyOfPropertyChange(() => Domain);
            }
        }

        public Visibility OptionsVisibility
        {
            get => _optionsVisibility;
            set
            {
                _optionsVisibility = value;
                NotifyOfPropertyChange(() => OptionsVisibility);
            }
        }

        public string ToggleText
        {
            get => _toggleText;
            set
            {
                _toggleText = value;
                NotifyOfPropertyChange(() => ToggleText);
            }
        }

        public BitmapImage ProfilePicture
        {
            get => _profilePicture;
            set
            {
                _profilePicture = value;
                NotifyOfPropertyChange(() => ProfilePicture);
            }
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

        public void OpenBrowser()
        {
            // Until a LoginMessage has set an address, the skinning label's URL is used, and it is
            // then kept in the field for later calls.
            if (string.IsNullOrEmpty(_openBrowserUrl)) _openBrowserUrl = _skinningLabels.OpenBrowserUrl;

            Process.Start(_openBrowserUrl);
        }

        public void Handle(LanguageChangedMessage message)
        {
            CalculateToggleText();
        }

        public void Handle(LoginMessage message)
        {
            _openBrowserUrl = WebClientUrlPrefix + message.PrimaryDomainUrl;
        }

        public void Handle(OpenBrowserMessage message)
        {
            OpenBrowser();
        }

        public void Handle(UserInfo message)
        {
            // Nothing is updated when message.Id equals the current UserId.
            if (message.Id != UserId)
            {
                CompanyName = message.Company;
                // A first name A and a last name B give "A B".
                FullName = $"{message.FirstName} {message.LastName}";
                UserId = message.Email;
                ProfilePicture = GetProfilePicture(message);
                Domain = message.Domain;
            }
        }

        private BitmapImage GetProfilePicture(UserDto message)
        {
            var bitmap = new BitmapImage();

            // The picture is expected as text in which base64 data follows a comma, as in a data
            // URI. The second comma-separated segment is decoded, and invalid base64 throws
            // FormatException.
            if (!string.IsNullOrEmpty(message?.ProfilePicture) && message.ProfilePicture.Contains(","))
            {
                var base64String = message.ProfilePicture.Split(',')[1];
                var stream = new MemoryStream(Convert.FromBase64String(base64String));

                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                bitmap.EndInit();
            }
            else
            {
                // Without a usable picture, a default avatar bundled in the application's
                // resources is loaded.
                bitmap = new BitmapImage(
                    new Uri("pack://application:,,,/CM.ClientPC;component/Images/Avatar.png"));
            }

            // Freezing makes the bitmap read-only, so it can be used on threads other than the one
            // that created it.
            bitmap.Freeze();

            return bitmap;
        }

        public void ShowOptions()
        {
            OptionsVisibility = Visibility.Visible;
        }

        public void HideOptions()
        {
            OptionsVisibility = Visibility.Collapsed;
        }

        public void ToggleActiveItem()
        {
            // Reads which page is active before switching: if storage is active, the flag becomes
            // true and settings is shown; otherwise storage is shown.
            _showingSettings = ActiveItem == _storageViewModel;

            if (_showingSettings) ShowSettings();
            else ShowStorage();

            // The toggle text names the page that is not on screen, so it is recalculated after
            // each switch.
            CalculateToggleText();
        }

        public void Logout()
        {
            var logout = _messageBox.Show(_skinningLabels.ProductName, Resources.LogoutPrompt, true);

            // The message box returns a nullable bool, and only an explicit true proceeds; both
            // null and false cancel the logout.
            if (logout.HasValue && logout.Value)
            {
                // The clearing and the logout message are handed to TransferCheckTaskRunner as one
                // callback instead of running directly here.
                _transferCheckTaskRunner.Run(() =>
                {
                    Log.Information("Logout approved. Logging out");

                    FullName = string.Empty;
                    UserId = string.Empty;
                    CompanyName = string.Empty;
                    ProfilePicture = null;
                    // DetailedStorageViewModel handles this message by clearing its chart values.
                    _eventAggregator.PublishOnUIThread(new RequestLogoutMessage());
                });
            }
        }

        public void OpenExplorer()
        {
            // The drive letter is wrapped in double quotes before it is passed to explorer.exe as
            // its argument.
            var drive = $"\"{_configurationManager.Configuration.DriveLetter}\"";
            Process.Start("explorer.exe", drive);
        }

        private void ShowStorage()
        {
            ActivateItem(_storageViewModel);
        }

        private void ShowSettings()
        {
            ActivateItem(_settingsViewModel);
        }

        private void CalculateToggleText()
        {
            ToggleText = _showingSettings
                ? Resources.StorageHeader
                : Resources.l_SettingsHeader;
        }

        protected override void OnDeactivate(bool close)
        {
            // Resetting the flag keeps the toggle text consistent with OnActivate, which always
            // shows storage again.
            _showingSettings = false;
        }

        protected override void OnActivate()
        {
            // Order matters here: the toggle text is computed from the flag that OnDeactivate
            // reset, so it matches the storage page activated right after.
            ToggleOpenBrowserVisibility();
            CalculateToggleText();
            ShowStorage();
        }

        private void ToggleOpenBrowserVisibility()
        {
            OpenBrowserIsVisible = _skinningLabels.OpenBrowserIsVisible;
        }
    }
}
