using System.Windows;

namespace BRIVABEX.ClientPC.Controls
{
    /// <summary>
    /// View of a ToastEventUiInfo; a click on the toast opens its files.
    /// </summary>
    public partial class StandardToastControl
    {
        public StandardToastControl()
        {
            InitializeComponent();
        }

        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Collapsed;
        }
    }
}
