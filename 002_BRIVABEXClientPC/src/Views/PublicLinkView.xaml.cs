/*
 * Code-behind for the public link window: on load it focuses the Ok button and hides the window
 * from Alt+Tab, and it lets the top bar drag the window.
 */
using BRIVABEX.ClientPC.UIL;
using BRIVABEX.ClientPC.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace BRIVABEX.ClientPC.Views
{
    /// <summary>
    /// Interaction logic for PublicLinkView.xaml
    /// </summary>
    public partial class PublicLinkView : Window
    {
        public PublicLinkView()
        {
            InitializeComponent();
        }

        private void PublicLinkView_OnLoaded(object sender, RoutedEventArgs e)
        {
            Ok.Focus();
            AltTabHelper.HideInAltTab(this);
        }

        private void TopBar_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only called for the left button.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
