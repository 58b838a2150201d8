/*
 * Collects a list of email addresses for sharing: pressing Enter in the input validates the text
 * by constructing a MailAddress and adds it to Emails, up to 100 entries, while the error text and
 * border color follow the outcome. IsEnabled shows or hides the input and clears it when turned
 * off, and ResetInputValues returns everything to the disabled, empty state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using BRIVABEX.ClientPC.Models;
using Localization.Cultures;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class MailListViewModel : Screen
    {
        private const string NeutralColorCode = "#868686";
        private const string ErrorColorCode = "#FF0000";
        private const int MaxNumberOfEmails = 100;

        private bool _emailShareVisible;
        private string _checkBoxText;
        private string _emailInput;
        private bool _isEnabled;
        private bool _emailInputVisible;
        private string _inputBorderColor;
        private string _emailErrorMessage;

        public bool EmailShareVisible
        {
            get => _emailShareVisible;
            set
            {
                _emailShareVisible = value;
                NotifyOfPropertyChange(() => EmailShareVisible);
            }
        }

        public void Visibility(bool value)
        {
            EmailShareVisible = value;
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                NotifyOfPropertyChange(() => IsEnabled);
                // Disabling also clears the input and error; clearing the error resets the border
                // to neutral through the EmailErrorMessage setter.
                EmailInputVisible = _isEnabled;

                if (!_isEnabled)
                {
                    EmailInput = string.Empty;
                    EmailErrorMessage = string.Empty;
                }
            }
        }

        public string CheckBoxText
        {
            get => _checkBoxText;
            set
            {
                _checkBoxText = value;
                NotifyOfPropertyChange(() => CheckBoxText);
            }
        }

        public string EmailInput
        {
            get => _emailInput;
            set
            {
                _emailInput = value;
                NotifyOfPropertyChange(() => EmailInput);
            }
        }

        public bool EmailInputVisible
        {
            get => _emailInputVisible;
            set
            {
                _emailInputVisible = value;
                NotifyOfPropertyChange(() => EmailInputVisible);
            }
        }

        public string InputBorderColor
        {
            get => _inputBorderColor;
            set
            {
                _inputBorderColor = value;
                NotifyOfPropertyChange(() => InputBorderColor);
            }
        }

        public string EmailErrorMessage
        {
            get => _emailErrorMessage;
            set
            {
                _emailErrorMessage = value;
                NotifyOfPropertyChange(() => EmailErrorMessage);

                // The border color is derived from the message: null or empty gives neutral,
                // anything else gives the error color, so callers only set the message.
                if (string.IsNullOrEmpty(_emailErrorMessage))
                {
                    ResetInputStyle();
                }
                else
                {
                    InputBorderColor = ErrorColorCode;
                }
            }
        }

        public UniqueBindableCollection<string> Emails { get; set; }

        /// <summary>
        /// Returns a new List each time, a snapshot that later edits to Emails do not change.
        /// </summary>
        public List<string> EmailList => Emails.ToList();


        public MailListViewModel()
        {
            Emails = new UniqueBindableCollection<string>();
            EmailInputVisible = false;
            // Setting an empty message here also gives InputBorderColor its neutral starting
            // value.
            EmailErrorMessage = string.Empty;
        }

        public void RemoveMail(object dataContext)
        { 
            // The cast throws InvalidCastException if the data context is not a string.
            var e = (string)dataContext;
            Emails.Remove(e);
        }

        public void Input(KeyEventArgs keyArgs)
        {
            if (keyArgs.Key != Key.Return || string.IsNullOrWhiteSpace(EmailInput)) return;

            try
            {
                // Used only as a check: the MailAddress constructor throws FormatException for
                // text it cannot parse, such as "user", and the raw EmailInput, not the parsed
                // address, is what gets added.
                var email = new MailAddress(EmailInput);

                // At 100 entries the address is refused with the max_emails message and the typed
                // text stays in the input.
                if (Emails != null && Emails.Count < MaxNumberOfEmails)
                {
                    Emails.Add(EmailInput);
                    EmailInput = string.Empty;
                    EmailErrorMessage = string.Empty;
                }
                else
                {
                    EmailErrorMessage = $@"{Resources.max_emails}";
                }
            }
            catch (FormatException)
            {
                EmailErrorMessage = $@"{Resources.l_InvalidEmail}";
            }
        }

        public void ResetInputValues()
        {
            // Setting IsEnabled to false also hides the input and clears its text and error before
            // the list is emptied.
            IsEnabled = false;
            Emails.Clear();
        }

        private void ResetInputStyle()
        {
                InputBorderColor = NeutralColorCode;
        }
    }
}
