using System.Windows.Controls;

namespace BRIVABEX.ClientPC.Views
{
    public partial class LeftPanelView : UserControl
    {
        public LeftPanelView()
        {
            // Loads the XAML; it must run before any named element is used.
            InitializeComponent();
        }
    }
}
