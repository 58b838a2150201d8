using System.Windows;

namespace BRIVABEX.ClientPC.Controls
{
    /// <summary>
    /// View of an UpdateToastUiInfo: update now or postpone.
    /// </summary>
    public partial class UpdateToastControl
    {
        public UpdateToastControl()
        {
            InitializeComponent();
        }

        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Collapsed;
        }
    }
}
