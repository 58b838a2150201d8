using System.Windows.Controls;

namespace BRIVABEX.ClientPC.Views
{
    /// <summary>
    /// Interaction logic for ServerStorageView.xaml
    /// </summary>
    public partial class ServerStorageView : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the content comes from ActiveItem.
        /// </summary>
        public ServerStorageView()
        {
            InitializeComponent();
        }
    }
}
