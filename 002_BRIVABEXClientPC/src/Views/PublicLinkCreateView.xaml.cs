using BRIVABEX.ClientPC.UIL;
using System.Windows;
using System.Windows.Input;

namespace BRIVABEX.ClientPC.Views
{
    /// <summary>
    /// Interaction logic for PublicLinkCreateView.xaml
    /// </summary>
    public partial class PublicLinkCreateView : Window
    {
        public PublicLinkCreateView()
        {
            InitializeComponent();
        }

        private void PublicLinkCreateView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // A focused button handles Enter, so Enter confirms at once.
            Ok.Focus();
            AltTabHelper.HideInAltTab(this);
        }

        private void TopBar_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, hence the check.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
