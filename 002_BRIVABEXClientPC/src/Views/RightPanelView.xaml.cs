using System.Windows.Controls;

namespace BRIVABEX.ClientPC.Views
{
    /// <summary>
    /// Interaction logic for RightPanelView.xaml
    /// </summary>
    public partial class RightPanelView : UserControl
    {
        /// <summary>
        /// Only loads the XAML; the content comes from ActiveItem.
        /// </summary>
        public RightPanelView()
        {
            InitializeComponent();
        }
    }
}
