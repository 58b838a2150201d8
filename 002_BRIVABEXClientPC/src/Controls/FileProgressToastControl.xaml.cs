/*
 * Code-behind for a toast control whose close button hides the toast by collapsing it.
 */
using System.Windows;

namespace BRIVABEX.ClientPC.Controls
{
    /// <summary>
    /// Interaction logic for FileProgressToastControl.xaml
    /// </summary>
    public partial class FileProgressToastControl
    {
        public FileProgressToastControl()
        {
            InitializeComponent();
        }

        private void Close_OnClick(object sender, RoutedEventArgs e)
        {
            // Collapsed, unlike Hidden, also gives up the layout space the toast occupied.
            Visibility = Visibility.Collapsed;
        }
    }
}
