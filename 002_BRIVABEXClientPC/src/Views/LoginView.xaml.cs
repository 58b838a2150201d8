using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRIVABEX.ClientPC.ViewModels;

namespace BRIVABEX.ClientPC.Views
{
    /// <summary>
    /// Password sign-in: the typed id and password go to LoginViewModel.Login as a login started
    /// from the view.
    /// </summary>
    public partial class LoginView : UserControl
    {
        public LoginView()
        {
            InitializeComponent();
        }

        private void Input_OnChanged(object sender, RoutedEventArgs e)
        {
            // The DataContext must be a LoginViewModel, or this cast throws.
            var viewModel = (LoginViewModel) DataContext;
            // Login stays disabled until both the id and the password are non-empty.
            viewModel.CanLogin = UserIdInput.Text != string.Empty && PasswordInput.Password != string.Empty;
        }

        private void PasswordInput_OnKeyUp(object sender, KeyEventArgs e)
        {
            // Checking the button keeps Enter from logging in while the button is disabled.
            if (e.Key is Key.Enter && LoginButton.IsEnabled) Login();
        }

        private void LoginButton_OnClick(object sender, RoutedEventArgs e)
        {
            Login();
        }

        private async void Login()
        {
            var viewModel = (LoginViewModel) DataContext;
            await viewModel.Login(UserIdInput.Text, PasswordInput.Password, true);
        }
    }
}
