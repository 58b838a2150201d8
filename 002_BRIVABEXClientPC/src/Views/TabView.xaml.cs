/*
 * Code-behind that only loads the tab view's XAML markup.
 */
using System.Windows.Controls;
using BRIVABEX.ClientPC.ViewModels;

namespace BRIVABEX.ClientPC.Views
{
    public partial class TabView : UserControl
    {
        public TabView()
        {
            InitializeComponent();
        }
    }
}
