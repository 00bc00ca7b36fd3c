/*
 * Event handlers shared by the grid controls that derive from this class. One commits pending
 * edits when a DataGrid unloads, and the other selects all text in a double-clicked cell whose
 * content is a TextBox.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AssetEditor
{
    public class GridFunctions : UserControl
    {
        // This is bound so that focus events are entered when leaving textboxes
        protected void DataGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            DataGrid dg = (DataGrid)sender;
            // The cell is committed before the row, so a cell still being edited is written into
            // its row first.
            dg.CommitEdit(DataGridEditingUnit.Cell, true);
            dg.CommitEdit(DataGridEditingUnit.Row, true);
        }

        protected void CellDoubleClick(object sender, RoutedEventArgs e)
        {
            DataGridCell dataGridCell = sender as DataGridCell;
            if (dataGridCell == null) return;
            Console.WriteLine(dataGridCell.Content);
            TextBox textBox = dataGridCell.Content as TextBox;
            if (textBox == null) return;
            Console.WriteLine(textBox);
            textBox.SelectAll();
        }

    }
}
