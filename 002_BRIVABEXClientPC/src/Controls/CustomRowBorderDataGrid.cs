/*
 * Draws a bottom border under every data grid row except the last by setting each row's border
 * thickness as the row is loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BRIVABEX.ClientPC.Controls
{
    public class CustomRowBorderDataGrid : DataGrid
    {
        public CustomRowBorderDataGrid()
        {
            this.LoadingRow += new EventHandler<DataGridRowEventArgs>(CustomRowBorderDataGrid_LoadingRow);
        }

        private void CustomRowBorderDataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            Thickness emptyThickness = new Thickness(0);
            Thickness defaultThickness = new Thickness(0, 0, 0, 1);

            var rowIndex = e.Row.GetIndex();

            // With 5 items, rows 0 to 3 get a 1-unit bottom border and row 4 gets none, because
            // the index is compared to the item count at load time.
            Thickness shouldBeThickness = rowIndex == this.Items.Count - 1 ? emptyThickness : defaultThickness;

            e.Row.BorderThickness = shouldBeThickness;
        }

    }
}
