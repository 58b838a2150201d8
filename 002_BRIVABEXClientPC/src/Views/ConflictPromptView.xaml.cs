namespace BRIVABEX.ClientPC.Views
{
    public partial class ConflictPromptView
    {
        public ConflictPromptView()
        {
            // Loads the XAML; it must run before any named element is used.
            InitializeComponent();
        }
    }
}
