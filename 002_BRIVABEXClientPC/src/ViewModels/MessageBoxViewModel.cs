/*
 * Backs a simple dialog that shows a title and a message with either a single OK button or a
 * Yes/No pair, chosen by the isQuestion flag given at construction. The three visibility
 * properties all derive from that one flag, so only one set of buttons is ever shown. Each command
 * closes the screen through TryClose: Yes and No pass true or false as the dialog result, and Ok
 * passes none.
 */
using System.Windows;
using Caliburn.Micro;

namespace BRIVABEX.ClientPC.ViewModels
{
    public class MessageBoxViewModel : Screen
    {
        private readonly string _title;
        private readonly string _message;
        /// <summary>
        /// Set only in the constructor and never raises change notification, so the buttons shown
        /// stay fixed for the life of the dialog.
        /// </summary>
        private readonly bool _isQuestion;

        public MessageBoxViewModel(string title, string message, bool isQuestion)
        {
            _title = title;
            _message = message;
            _isQuestion = isQuestion;
        }

        #region Properties
        public string Title
        {
            get { return _title; }
        }

        public string Message
        {
            get { return _message; }
        }

        public Visibility OkVisibility
        {
            get
            {
                return (_isQuestion ? Visibility.Collapsed : Visibility.Visible);
            }
        }

        public Visibility YesVisibility
        {
            get
            {
                return (_isQuestion ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        public Visibility NoVisibility
        {
            get
            {
                return (_isQuestion ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        #endregion

        #region Commands
        public void Ok()
        {
            TryClose();
        }

        public void Yes()
        {
            TryClose(true);
        }

        public void No()
        {
            TryClose(false);
        }
        #endregion
    }
}
