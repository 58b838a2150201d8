using BRIVABEX.ClientPC.Controls;
using BRIVABEX.ClientPC.Models;
using BRIVABEX.ClientPC.ViewModels;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows;
using BRIVABEX.ClientPC.UIL;

namespace BRIVABEX.ClientPC.Views
{
    /// <summary>
    /// Interaction logic for SessionLogView.xaml
    /// </summary>
    public partial class SessionLogView : UserControl
    {
        public SessionLogView()
        {
            InitializeComponent();
        }

        // hack to avoid bug where the row would scroll horizontal
        private void EventSetter_OnHandler(object sender, RequestBringIntoViewEventArgs e)
        {
            // Marking the request handled stops the grid from scrolling the row into view.
            e.Handled = true;
        }

        // Set last column to width 0 and back to star, so it will always fill the space
        private void FileEvents_OnTargetUpdated(object sender, DataTransferEventArgs e)
        {
            // Index 3 is the File column; it must stay the last star-sized column in the XAML.
            FileEvents.Columns[3].Width = 0;
            FileEvents.UpdateLayout();
            FileEvents.Columns[3].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        }

        private void SessionLogView_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Update PageLength of ViewModel to : visible rows - 1 (1 is the header row)
            if (e.HeightChanged)
            {
                // With RowHeight 30 and a 300 px grid this gives 300/30 - 1 = 9 rows; a grid
                // shorter than one row yields 0 or a negative length.
                int pageLength = (int)(FileEvents.RenderSize.Height / FileEvents.RowHeight) - 1;
                SessionLogViewModel sessionLogViewModel = (SessionLogViewModel)DataContext;

                if (sessionLogViewModel.PageLength != pageLength)
                {
                    sessionLogViewModel.PageLength = pageLength;
                    // A refresh is requested only when the length actually changes, so repeated
                    // resizes of equal height do not reload.
                    sessionLogViewModel.RequestListRefresh();
                }
            }
        }
    }
}
