using System.Windows.Controls;

namespace BRIVABEX.ClientPC.Views
{
    public partial class LocalStorageView : UserControl
    {
        public LocalStorageView()
        {
            // Loads the XAML; it must run before any named element is used.
            InitializeComponent();
        }
    }
}
