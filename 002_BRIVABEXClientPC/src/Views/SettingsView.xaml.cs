/*
 * Code-behind for the settings view; it only builds the component tree defined in its XAML.
 */
using BRIVABEX.ClientPC.Events;
using System.Windows.Controls;
using Caliburn.Micro;

namespace BRIVABEX.ClientPC.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
