/*
 * Code-behind that only loads the storage view's XAML.
 */
using System.Windows.Controls;

namespace BRIVABEX.ClientPC.Views
{
    public partial class StorageView : UserControl
    {
        public StorageView()
        {
            InitializeComponent();
        }
    }
}
