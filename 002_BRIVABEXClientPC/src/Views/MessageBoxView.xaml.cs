namespace BRIVABEX.ClientPC.Views
{
    public partial class MessageBoxView
    {
        public MessageBoxView()
        {
            // Loads the XAML; it must run before any named element is used.
            InitializeComponent();
        }
    }
}
