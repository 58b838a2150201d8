/*
 * Backs a dialog for creating a public link: it offers expiry choices limited by the company
 * defaults, takes an optional password and a personal message, and builds a CreatePublicLinkDto
 * when the user confirms. CompanyInfo must be assigned before the screen is activated, because
 * OnActivate rebuilds the expiry list and picks the default from it. When Ok succeeds, the caller
 * reads PublicLinkSettings after the dialog closes with a true result.
 */
using ApiInterface;
using ApiInterface.Dtos;
using Caliburn.Micro;
using Common.Skinning;
using Localization.Cultures;
using System;
using System.Linq;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class PublicLinkViewModel : Screen
    {
        /// <summary>
        /// A selectable expiry period in days, where -1 stands for a link that never expires.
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
                    // Shows -1 as "never", 1 with the singular day label, and every other value
                    // with the plural label.
                    switch (Value)
                    {
                        case -1:
                            return Resources.l_never;
                        case 1:
                            return $"{Value} {Resources.l_day}";
                        default:
                            return $"{Value} {Resources.l_days}";
                    }
                }
            }
        }

        private readonly SkinningLabels _skinningLabels;
        private string _password;
        private bool _passwordEnabled;
        private string _passwordErrorMessage;
        private string _personalMessage;
        private ExpirationOption _selectedExpirationOption;
        /// <summary>
        /// The same instances are reused on each activation, so the collection holds these objects
        /// and not copies.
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

        public PublicLinkViewModel(SkinningLabels skinningLabels)
        {
            _skinningLabels = skinningLabels;
            ExpirationOptions = new BindableCollection<ExpirationOption>();
        }

        public string ApplicationTitle => _skinningLabels.ProductName;

        public CreatePublicLinkDto PublicLinkSettings { get; set; }

        public CompanyDto CompanyInfo { get; set; }

        public string PersonalMessage
        {
            get => _personalMessage;
            set
            {
                _personalMessage = value;
                NotifyOfPropertyChange(() => PersonalMessage);
            }
        }

        public bool PasswordEnabled
        {
            get => _passwordEnabled;
            set
            {
                _passwordEnabled = value;
                NotifyOfPropertyChange(() => PasswordEnabled);
                // PasswordIsVisible is derived from PasswordEnabled, so the view must be told that
                // it changed too.
                NotifyOfPropertyChange(() => PasswordIsVisible);
                // Turning the password off clears any leftover "cannot be empty" message from an
                // earlier Ok attempt.
                if (!_passwordEnabled)
                    PasswordErrorMessage = string.Empty;
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                NotifyOfPropertyChange(() => Password);
            }
        }

        public ExpirationOption SelectedExpirationOption
        {
            get => _selectedExpirationOption;
            set
            {
                _selectedExpirationOption = value;
                NotifyOfPropertyChange(() => SelectedExpirationOption);
            }
        }

        public string PasswordErrorMessage
        {
            get => _passwordErrorMessage;
            set
            {
                _passwordErrorMessage = value;
                NotifyOfPropertyChange(() => PasswordErrorMessage);
            }
        }

        public bool PasswordIsVisible => PasswordEnabled;

        public BindableCollection<ExpirationOption> ExpirationOptions { get; set; }

        protected override void OnActivate()
        {
            PopulateExpirationOptions();
            // Picks the option that matches the company default, and otherwise the first option in
            // the list.
            SelectedExpirationOption = ExpirationOptions.FirstOrDefault(eo =>
                eo.Value == CompanyInfo.CompanyDefault.PublicLinkExpireDefault) ?? ExpirationOptions.FirstOrDefault();
            // Resets the inputs on every activation so a reused view model does not show the
            // previous link's values.
            PersonalMessage = string.Empty;
            PasswordEnabled = false;
            Password = string.Empty;
        }

        private void PopulateExpirationOptions()
        {
            // When the default is not enforced, every option, including "never", is offered.
            var allowNever = !CompanyInfo.CompanyDefault.EnforceDefault;
            var maxDays = CompanyInfo.CompanyDefault.PublicLinkExpireDefault;

            ExpirationOptions.Clear();
            if (allowNever || maxDays == -1)
            {
                ExpirationOptions.AddRange(_possibleExpirationOptions);
            }
            else
            {
                // With enforcement on and a default of 14, this keeps 1, 7, 14 and also -1 (since
                // -1 <= 14), so the next step removes "never".
                ExpirationOptions.AddRange(_possibleExpirationOptions.Where(eo => eo.Value <= maxDays));
                var alwaysExpireOption = ExpirationOptions.FirstOrDefault(eo => eo.Value == -1);
                if (alwaysExpireOption != null)
                    ExpirationOptions.Remove(alwaysExpireOption);
            }
        }

        public void Ok()
        {
            // A password made only of whitespace is rejected as well, which is why the stored
            // value is trimmed below.
            if (PasswordEnabled && (string.IsNullOrEmpty(Password) || string.IsNullOrWhiteSpace(Password)))
            { 
                PasswordErrorMessage = $"{Resources.Password} {Resources.l_CannotBeEmpty}";
                return;
            }

            PasswordErrorMessage = string.Empty;
            PublicLinkSettings = new CreatePublicLinkDto
            {
                DaysToExpire = SelectedExpirationOption.Value,
                Message = PersonalMessage,
                EnablePassword = PasswordEnabled,
                Password = Password.Trim()
            };
            // Closing with true tells the caller that PublicLinkSettings now holds the user's
            // choices.
            TryClose(true);
        }

        public void Cancel()
        {
            TryClose(false);
        }
    }
}
