using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRIVABEX.ClientPC.ViewModels;

namespace BRIVABEX.ClientPC.Views
{
    /// <summary>
    /// Recipient list: Return adds the typed address, the X beside an address removes it.
    /// </summary>
    public partial class MailListView : UserControl
    {
        public MailListView()
        {
            InitializeComponent();
        }

        private void EmailInput_OnKeyDown(object sender, KeyEventArgs e)
        {
            ((MailListViewModel) DataContext).Input(e);
        }

        private void RemoveMail_OnClick(object sender, RoutedEventArgs e)
        {
            ((MailListViewModel) DataContext).RemoveMail(((FrameworkElement) sender).DataContext);
        }
    }
}
