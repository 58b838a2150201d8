using System.Windows.Controls;

namespace BRIVABEX.ClientPC.Views
{
    public partial class LoadingMessageView : UserControl
    {
        public LoadingMessageView()
        {
            // Loads the XAML; it must run before any named element is used.
            InitializeComponent();
        }
    }
}
