using System.Windows.Controls;

namespace BRIVABEX.ClientPC.Views
{
    public partial class DetailedStorageView : UserControl
    {
        public DetailedStorageView()
        {
            // Loads the XAML; it must run before any named element is used.
            InitializeComponent();
        }
    }
}
