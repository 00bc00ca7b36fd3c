/*
 * Gives each row header a row number and appends columns from a bindable collection after the
 * grid's own columns. Headers are set as rows are generated and again for every generated row
 * whenever the items change. The appended set is removed before each refresh, and new columns are
 * added only while the grid is loaded.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace AssetEditor
{
    public class ExtendedDataGrid : DataGrid
    {
        public int StartIndex { get; set; }
        public bool Positive { get; set; } = true;

        // Columns that can be bound, appended after the grid's own columns
        public static readonly DependencyProperty BindableColumnsProperty = DependencyProperty.Register("BindableColumns",
            typeof(ObservableCollection<DataGridColumn>), typeof(ExtendedDataGrid), new PropertyMetadata(null, (d, e) => ((ExtendedDataGrid)d).AppendColumns()));
        public ObservableCollection<DataGridColumn> BindableColumns
        {
            get => (ObservableCollection<DataGridColumn>)GetValue(BindableColumnsProperty);
            set => SetValue(BindableColumnsProperty, value);
        }
        /// <summary>
        /// Tracks the columns this grid added itself, so a refresh removes exactly those and keeps
        /// columns declared on the grid.
        /// </summary>
        private readonly List<DataGridColumn> appendedColumns = new List<DataGridColumn>();

        public ExtendedDataGrid()
        {
            LoadingRow += (sender, args) => RefreshRowNumber(args.Row);
            // The bound columns are read again once shown, as they are filled after the DataContext is set
            Loaded += (sender, args) => { GetBindingExpression(BindableColumnsProperty)?.UpdateTarget(); AppendColumns(); };
        }

        // A column can only be in one grid, so they are only added while the grid is shown
        private void AppendColumns()
        {
            // Clearing the previous set first stops the property callback and Loaded, which both
            // call this, from adding a column twice.
            foreach (DataGridColumn column in appendedColumns)
                Columns.Remove(column);
            appendedColumns.Clear();
            if (IsLoaded && BindableColumns != null)
            {
                foreach (DataGridColumn column in BindableColumns)
                {
                    Columns.Add(column);
                    appendedColumns.Add(column);
                }
            }
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            RefreshRowNumbers();
        }
        void RefreshRowNumbers()
        {
            int count = Items.Count;
            for (int i = 0; i < count; i++)
                RefreshRowNumber((DataGridRow)ItemContainerGenerator.ContainerFromIndex(i));
        }

        private void RefreshRowNumber(DataGridRow row)
        {
            if (row != null)
                row.Header = Positive ? (row.GetIndex() + StartIndex).ToString() : (-row.GetIndex() - StartIndex).ToString();
        }
    }
}
