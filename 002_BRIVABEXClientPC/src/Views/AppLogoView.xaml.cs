using System.Windows.Controls;

namespace BRIVABEX.ClientPC.Views
{
    public partial class AppLogoView : UserControl
    {
        public AppLogoView()
        {
            // Loads the XAML; it must run before any named element is used.
            InitializeComponent();
        }
    }
}
