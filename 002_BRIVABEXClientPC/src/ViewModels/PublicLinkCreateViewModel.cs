/*
 * Drives a dialog that collects the settings for a new public link: expiry, link type, download
 * limit, optional password, a personal message and, through a conducted mail list view model,
 * recipient e-mails. Each activation resets the form and refills the option collections from fixed
 * arrays, narrowed by the company defaults in CompanyInfo, so CompanyInfo has to be assigned
 * before activation for those limits to apply. Ok validates the form, builds a CreatePublicLinkDto
 * into PublicLinkSettings and closes with true; Cancel closes with false. Validation errors go
 * through PasswordErrorMessage, whose setter also keeps InputBorderColor in step.
 */
using Common.Skinning;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class PublicLinkCreateViewModel : Caliburn.Micro.Conductor<Caliburn.Micro.Screen>
    {
        /// <summary>
        /// Border colours for the password input: neutral while there is no password error, red
        /// while one is shown.
        /// </summary>
        private const string NeutralColorCode = "#868686";
        private const string ErrorColorCode = "#FF0000";
        private readonly SkinningLabels _skinningLabels;
        private readonly MailListViewModel _mailListViewModel;

        private string _inputBorderColor;
        private bool _linkTypeIsVisible;
        private bool _downloadLimitIsVisible;
        private string _password;
        private bool _passwordEnabled;
        private string _passwordErrorMessage;
        private string _personalMessage;
        private ExpirationOption _selectedExpirationOption;
        private LinkTypeOption _selectedLinkTypeOption;
        private DownloadLimitOption _selectedDownloadLimitOption;
        private bool _downloadLimitIsEnabled;

        /// <summary>
        /// Expiry choices in days, where -1 means the link never expires. PopulateExpirationOptions
        /// filters these by the company maximum.
        /// </summary>
        private readonly ExpirationOption[] _possibleExpirationOptions =
        {
            new ExpirationOption(1),
            new ExpirationOption(7),
            new ExpirationOption(14),
            new ExpirationOption(30),
            new ExpirationOption(60),
            new ExpirationOption(-1)
        };

        private readonly LinkTypeOption[] _possibleLinkTypeOptions =
        {
            new LinkTypeOption(ApiInterface.Dtos.LinkTypes.PreviewDownload),
            new LinkTypeOption(ApiInterface.Dtos.LinkTypes.Preview),
            new LinkTypeOption(ApiInterface.Dtos.LinkTypes.Download),
        };

        /// <summary>
        /// Limits 1 to 10 plus -1 for unlimited. Order matters because selections use
        /// LastOrDefault: with no company limit the last entry is unlimited, and with a limit of 5
        /// the filtered list ends at 5.
        /// </summary>
        private readonly DownloadLimitOption[] _possibleDownloadLimitOptions =
        {
            new DownloadLimitOption(1),
            new DownloadLimitOption(2),
            new DownloadLimitOption(3),
            new DownloadLimitOption(4),
            new DownloadLimitOption(5),
            new DownloadLimitOption(6),
            new DownloadLimitOption(7),
            new DownloadLimitOption(8),
            new DownloadLimitOption(9),
            new DownloadLimitOption(10),
            new DownloadLimitOption(-1)
        };

        public PublicLinkCreateViewModel(SkinningLabels skinningLabels, MailListViewModel mailListViewModel)
        {
            _skinningLabels = skinningLabels;
            this._mailListViewModel = mailListViewModel;
            // The collections are created once and only cleared and refilled on later activations,
            // so bound views keep the same instances.
            this.ExpirationOptions = new Caliburn.Micro.BindableCollection<ExpirationOption>();
            this.LinkTypeOptions = new Caliburn.Micro.BindableCollection<LinkTypeOption>();
            this.DownloadLimitOptions = new Caliburn.Micro.BindableCollection<DownloadLimitOption>();

            // The mail list field must already be assigned here, because ClearErrorMessages writes
            // to it. Clearing the password error also runs ResetInputStyle, so the border starts
            // out neutral.
            ClearErrorMessages();
        }

        #region Bindable Properties

        public string ApplicationTitle
        {
            get { return _skinningLabels.ProductName; }
        }

        public ApiInterface.Dtos.CreatePublicLinkDto PublicLinkSettings { get; set; }

        public ApiInterface.Dtos.CompanyDto CompanyInfo { get; set; }

        #region Message

        public string PersonalMessage
        {
            get { return _personalMessage; }
            set
            {
                _personalMessage = value;
                NotifyOfPropertyChange(() => PersonalMessage);
            }
        }

        #endregion

        #region Password

        public bool PasswordEnabled
        {
            get { return _passwordEnabled; }
            // Turning the password off also clears any pending password error, which resets the
            // border colour. PasswordIsVisible is notified here because it has no backing field of
            // its own.
            set
            {
                _passwordEnabled = value;
                NotifyOfPropertyChange(() => PasswordEnabled);
                NotifyOfPropertyChange(() => PasswordIsVisible);
                if (!_passwordEnabled)
                    PasswordErrorMessage = string.Empty;
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                NotifyOfPropertyChange(() => Password);
            }
        }

        #endregion Password

        public string InputBorderColor
        {
            get { return _inputBorderColor; }
            set
            {
                _inputBorderColor = value;
                NotifyOfPropertyChange(() => InputBorderColor);
            }
        }

        public ExpirationOption SelectedExpirationOption
        {
            get { return _selectedExpirationOption; }
            set
            {
                _selectedExpirationOption = value;
                NotifyOfPropertyChange(() => SelectedExpirationOption);
            }
        }

        public LinkTypeOption SelectedLinkTypeOption
        {
            get { return _selectedLinkTypeOption; }
            set
            {
                _selectedLinkTypeOption = value;
                NotifyOfPropertyChange(() => SelectedLinkTypeOption);

                // Choosing Preview disables the download limit and forces the last option:
                // unlimited when there is no company limit, otherwise the largest allowed value.
                // Any other type, or null, re-enables the limit selector and keeps the current
                // selection.
                if (_selectedLinkTypeOption != null && _selectedLinkTypeOption.Type == ApiInterface.Dtos.LinkTypes.Preview)
                {
                    DownloadLimitIsEnabled = false;
                    SelectedDownloadLimitOption = DownloadLimitOptions.LastOrDefault();
                }
                else
                {
                    DownloadLimitIsEnabled = true;
                }
            }
        }

        public string PasswordErrorMessage
        {
            get { return _passwordErrorMessage; }
            set
            {
                _passwordErrorMessage = value;
                NotifyOfPropertyChange(() => PasswordErrorMessage);
                // This setter is the single place that keeps the border colour matched to the
                // error: a null or empty message resets it to neutral, and any text switches it to
                // red.
                if (string.IsNullOrEmpty(_passwordErrorMessage))
                {
                    ResetInputStyle();
                }
                else
                {
                    InputBorderColor = ErrorColorCode;
                }
            }
        }

        /// <summary>
        /// Read-only mirror of PasswordEnabled; its change notification is raised by the
        /// PasswordEnabled setter.
        /// </summary>
        public bool PasswordIsVisible
        {
            get { return PasswordEnabled; }
        }

        public Caliburn.Micro.BindableCollection<ExpirationOption> ExpirationOptions { get; set; }

        public Caliburn.Micro.BindableCollection<LinkTypeOption> LinkTypeOptions { get; set; }

        public Caliburn.Micro.BindableCollection<DownloadLimitOption> DownloadLimitOptions { get; set; }

        public bool LinkTypeIsVisible
        {
            get { return _linkTypeIsVisible; }
            set
            {
                _linkTypeIsVisible = value;
                NotifyOfPropertyChange(() => LinkTypeIsVisible);
            }
        }

        public bool DownloadLimitIsVisible
        {
            get { return _downloadLimitIsVisible; }
            set
            {
                _downloadLimitIsVisible = value;
                NotifyOfPropertyChange(() => DownloadLimitIsVisible);
            }
        }

        public DownloadLimitOption SelectedDownloadLimitOption
        {
            get { return _selectedDownloadLimitOption; }
            set
            {
                _selectedDownloadLimitOption = value;
                NotifyOfPropertyChange(() => SelectedDownloadLimitOption);
            }
        }

        public bool DownloadLimitIsEnabled
        {
            get { return _downloadLimitIsEnabled; }
            set
            {
                _downloadLimitIsEnabled = value;
                NotifyOfPropertyChange(() => DownloadLimitIsEnabled);
            }
        }

        #endregion

        #region Commands

        #region Activation, Deactivaction and Closing View

        /// <summary>
        /// Runs on every activation, so a reused instance starts from a blank form. Each option
        /// list is rebuilt before its selection is set, because every selection is picked from the
        /// freshly filled collection.
        /// </summary>
        protected override void OnActivate()
        {
            // A missing CompanyInfo or missing PublicLinkSettings counts as disabled. This hides
            // the link type and download limit and is passed on to the mail list.
            var isEnabled = CompanyInfo?.PublicLinkSettings?.Enabled ?? false;

            PersonalMessage = string.Empty;
            PasswordEnabled = false;
            Password = string.Empty;

            PopulateExpirationOptions();
            // The selection follows the company default expiry; if no option matches that value,
            // the first option is selected.
            SelectedExpirationOption = 
                CompanyInfo != null 
                ? ExpirationOptions.FirstOrDefault(eo => eo.Value == CompanyInfo.CompanyDefault.PublicLinkExpireDefault) ?? ExpirationOptions.FirstOrDefault()
                : ExpirationOptions.FirstOrDefault();

            LinkTypeIsVisible = isEnabled;
            PopulateLinkTypeOptions();
            // The link type is set before the download limit list is rebuilt. The first option is
            // PreviewDownload, so here the setter only re-enables the limit selector and does not
            // pick from the old list.
            SelectedLinkTypeOption = LinkTypeOptions.FirstOrDefault();

            DownloadLimitIsVisible = isEnabled;
            PopulateDownloadLimitOptions();
            SelectedDownloadLimitOption = DownloadLimitOptions.LastOrDefault();

            // The mail list is shown or hidden, cleared and relabelled before it is activated as
            // this conductor's child item.
            _mailListViewModel.Visibility(isEnabled);
            _mailListViewModel.ResetInputValues();
            _mailListViewModel.CheckBoxText = Localization.Cultures.Resources.l_ShareOnlyPeopleList;
            ActivateItem(_mailListViewModel);
        }

        private void PopulateDownloadLimitOptions()
        {
            // With no CompanyInfo the limit is -1, and every option, including unlimited, is
            // offered.
            var downloadLimit = CompanyInfo?.CompanyDefault.PublicLinkDownloadLimit ?? -1;
            DownloadLimitOptions.Clear();
            if(downloadLimit == -1)
                DownloadLimitOptions.AddRange(_possibleDownloadLimitOptions);
            else
            {
                // -1 passes the Where filter for any non-negative limit, which is why unlimited
                // has to be removed explicitly. For example, a limit of 3 leaves 1, 2, 3 and then
                // 3 is preselected.
                DownloadLimitOptions.AddRange(_possibleDownloadLimitOptions.Where(dlo => dlo.Value <= downloadLimit));
                //The domain enforced limit is set, remove the unlimited limit
                var unlimitedOption = DownloadLimitOptions.FirstOrDefault(dlo => dlo.Value == -1);
                if(unlimitedOption != null)
                    DownloadLimitOptions.Remove(unlimitedOption);
            }
        }

        private void PopulateLinkTypeOptions()
        {
            LinkTypeOptions.Clear();
            LinkTypeOptions.AddRange(_possibleLinkTypeOptions);
        }

        private void PopulateExpirationOptions()
        {
            var isEnforced = CompanyInfo?.CompanyDefault.EnforceDefault ?? false;
            var maxDays = CompanyInfo?.CompanyDefault.PublicLinkExpireDefault ?? -1;

            ExpirationOptions.Clear();
            // The list is narrowed only when the default is enforced and is not -1. Enforced 14
            // gives 1, 7, 14 once never is removed. Enforced 10 gives 1, 7, and OnActivate then
            // falls back to the first option (1 day) because nothing matches 10. When not
            // enforced, all six options stay and the default only chooses the preselection.
            if (isEnforced && maxDays != -1)
            {
                ExpirationOptions.AddRange(_possibleExpirationOptions.Where(eo => eo.Value <= maxDays));
                //The domain enforced limit is set, remove the unlimited expiration
                var unlimitedOption = ExpirationOptions.FirstOrDefault(eo => eo.Value == -1);
                if(unlimitedOption != null)
                    ExpirationOptions.Remove(unlimitedOption);

            }
            else
            {
                ExpirationOptions.AddRange(_possibleExpirationOptions);
            }
        }
        #endregion

        #region Operations on View
        /// <summary>
        /// Both checks always run, so the password and e-mail errors can appear together. A
        /// whitespace-only password counts as empty. An empty e-mail list is rejected only while
        /// the mail list reports IsEnabled.
        /// </summary>
        private bool AreFormFieldsValid()
        {
            var valid = true;
            if (PasswordEnabled && (string.IsNullOrEmpty(Password) || string.IsNullOrWhiteSpace(Password)))
            {
                PasswordErrorMessage = string.Format("{0} {1}",Localization.Cultures.Resources.Password, Localization.Cultures.Resources.l_CannotBeEmpty);
                valid = false;
            }
            if (_mailListViewModel.IsEnabled && _mailListViewModel.EmailList.Count == 0)
            {
                _mailListViewModel.EmailErrorMessage = string.Format("{0}",Localization.Cultures.Resources.l_EmptyEmailWarning);
                valid = false;
            }
            return valid;
        }

        private void ClearErrorMessages()
        {
            PasswordErrorMessage = string.Empty;
            _mailListViewModel.EmailErrorMessage = string.Empty;
        }

        /// <summary>
        /// When validation fails, the error messages stay visible and the dialog stays open. On
        /// success, the errors are cleared before the DTO is built.
        /// </summary>
        public void Ok()
        {
            var isEnabled = CompanyInfo?.PublicLinkSettings?.Enabled ?? false;

            if (AreFormFieldsValid())
            {
                ClearErrorMessages();

                var options = new ApiInterface.Dtos.CreatePublicLinkDto
                {
                    DaysToExpire = SelectedExpirationOption.Value, 
                    Message = PersonalMessage,
                    EnablePassword = PasswordEnabled,
                    Password = Password.Trim(), 
                    PublicLinkType = SelectedLinkTypeOption.Type
                };

                // Download limit, collaborators and sharing mode are filled in only when public
                // link settings are enabled; otherwise they keep the DTO's own defaults. Every
                // listed e-mail becomes a collaborator, but the sharing mode is CollaboratorsOnly
                // only while the mail list is enabled, and AnyoneWithLink otherwise.
                if (isEnabled)
                {
                    var collaborators = _mailListViewModel.EmailList.Select(e => new ApiInterface.Dtos.Collaborator(e)).ToList();
                    options.DownloadLimit = SelectedDownloadLimitOption.Value;
                    options.Collaborators = collaborators;
                    options.SharingOptions = _mailListViewModel.IsEnabled ? ApiInterface.Dtos.LinkSharingOptions.CollaboratorsOnly : ApiInterface.Dtos.LinkSharingOptions.AnyoneWithLink;
                }

                PublicLinkSettings = options;
                // PublicLinkSettings is assigned before closing, so it already holds the new
                // options when the dialog reports true.
                TryClose(true);
            }
        }

        public void Cancel()
        {
            TryClose(false);
        }

        private void ResetInputStyle()
        {
            InputBorderColor = NeutralColorCode;
        }

        #endregion
        #endregion

        #region Classes

        /// <summary>
        /// Shows -1 as the localized unlimited label and any other value as its plain number.
        /// </summary>
        public class DownloadLimitOption
        {
            public DownloadLimitOption(int value)
            {
                Value = value;
            }

            public int Value { get; set; }

            public string DisplayValue
            {
                get
                {
                    if (Value == -1)
                        return Localization.Cultures.Resources.l_unlimited;
                    return Value.ToString();
                }
            }

        }
        /// <summary>
        /// Maps each of the three link types to a localized label; any other value shows as an
        /// empty string.
        /// </summary>
        public class LinkTypeOption
        {
            public LinkTypeOption(ApiInterface.Dtos.LinkTypes type)
            {
                Type = type;
            }

            public ApiInterface.Dtos.LinkTypes Type { get; set; }

            public string DisplayValue 
            { 
                get
                {
                    switch(Type)
                    {
                        case ApiInterface.Dtos.LinkTypes.Download:
                            return Localization.Cultures.Resources.l_download;
                        case ApiInterface.Dtos.LinkTypes.Preview:
                            return Localization.Cultures.Resources.lbl_preview;
                        case ApiInterface.Dtos.LinkTypes.PreviewDownload:
                            return Localization.Cultures.Resources.l_previewAndDownload;
                        default:
                            return string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// -1 shows as the localized never, 1 as the singular day, and any other value as plural
        /// days. For example, 14 becomes "14 " followed by the l_days text.
        /// </summary>
        public class ExpirationOption
        {
            public ExpirationOption(int value)
            {
                Value = value;
            }

            public int Value { get; set; }

            public string DisplayValue
            {
                get
                {
                    switch (Value)
                    {
                        case -1:
                            return Localization.Cultures.Resources.l_never;
                        case 1:
                            return $"{Value} {Localization.Cultures.Resources.l_day}";
                        default:
                            return $"{Value} {Localization.Cultures.Resources.l_days}";
                    }
                }
            }
        }



        #endregion
    }
}
