/*
 * Code-behind for a grid of shares. It forwards row double-clicks and folder-icon clicks to
 * ShareListViewModel and handles in-place renaming in the name column. Edit moves the current cell
 * to column 1 and begins editing. PreparingCellForEdit saves the old name, and CellEditEnding
 * either keeps a trimmed valid name or restores the saved one before passing the item to
 * RenameShare. EndEdit and CancelCellEdit let outside callers finish or abandon the edit.
 */
using BRIVABEX.ClientPC.Models;
using BRIVABEX.ClientPC.ViewModels;
using System.IO;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using BRIVABEX.ClientPC.Controls;
using System.Windows.Controls;
using Button=System.Windows.Controls.Button;
using BRIVABEX.ClientPC.UIL;

namespace BRIVABEX.ClientPC.Views
{
    /// <summary>
    /// Interaction logic for ShareListView.xaml
    /// </summary>
    public partial class ShareListView : UserControl
    {
        /// <summary>
        /// Name captured when a cell edit starts and restored on cancel or invalid input; one
        /// field, so it covers one edit at a time.
        /// </summary>
        private string _backupShareName;

        public ShareListView()
        {
            InitializeComponent();
        }

        // Set last column to width 0 and then back to star, so it will always fill the space
        private void ShareListItems_OnTargetUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            ShareListItems.Columns[1].Width = 0;
            // Forces a layout pass at width 0 before the star width is restored.
            ShareListItems.UpdateLayout();
            ShareListItems.Columns[1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        }

        private void EventSetter_OnHandler(object sender, System.Windows.RequestBringIntoViewEventArgs e)
        {
            // Marking the request handled stops the grid from scrolling a focused row into view
            // horizontally.
            e.Handled = true;
        }

        private void Row_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((ShareListViewModel)DataContext).OpenShare(((DataGridRow)sender).Item);
        }

        private void FolderIcon_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ((ShareListViewModel)DataContext).EditShare(((FolderIcon)sender).DataContext);
        }

        // Same behavior as right-click on a share in server storage
        public void Edit(object item)
        {
            // Column 1 is the name column, the one edited in place.
            ShareListItems.CurrentCell = new DataGridCellInfo(item, ShareListItems.Columns[1]);
            ShareListItems.BeginEdit();
        }

        public void EndEdit(object source)
        {
            // Only a Button source is handled. Its Name "Confirm" commits the cell, and any other
            // button cancels it.
            if (source is not Button button)
                return;

            if (button.Name == "Confirm")
                ShareListItems.CommitEdit(DataGridEditingUnit.Cell, true);
            else
                ShareListItems.CancelEdit(DataGridEditingUnit.Cell);
        }

        private void ShareListItems_OnPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            ShareListItem item = (ShareListItem)e.EditingElement.DataContext;
            _backupShareName = item.Name;
        }

        private void ShareListItems_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            ShareListItem item = (ShareListItem)e.EditingElement.DataContext;
            item.Editing = false;

            // Commit with a valid name keeps the trimmed text, for example "  Docs " becomes
            // "Docs". A cancel, a blank name or a name with an invalid character restores the
            // saved name. RenameShare is called in every case.
            if (e.EditAction == DataGridEditAction.Commit && ShareNameIsValid(item.Name))
                item.Name = item.Name.Trim();
            else
                item.Name = _backupShareName;

            item.Editing = false;

            ShareListViewModel viewModel = (ShareListViewModel)DataContext;
            viewModel.RenameShare(item);
        }

        private bool ShareNameIsValid(string name)
        {
            // Uses the platform's invalid file-name characters; blank or whitespace-only names are
            // also rejected.
            char[] illegalCharacters = Path.GetInvalidFileNameChars();
            bool containsIllegal = name.Any(c => illegalCharacters.Contains(c));
            bool isBlank = string.IsNullOrWhiteSpace(name);

            return !containsIllegal && !isBlank;
        }

        // Ugly workaround for a bug where `CancelEdit` doesn't work and hide the textbox (Event is not raised apparently)
        public void CancelCellEdit(string itemId)
        {
            // Acts only when the grid's current item is the share with the given id; otherwise it
            // does nothing.
            if (ShareListItems.CurrentItem is not ShareListItem currentItem || currentItem.Id != itemId)
                return;
            ShareListItems.CancelEdit(DataGridEditingUnit.Cell);
        }
    }
}
