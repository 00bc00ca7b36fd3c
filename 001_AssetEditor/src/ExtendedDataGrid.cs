using System.Collections.Specialized;
using System.Windows.Controls;

namespace AssetEditor
{
    public class ExtendedDataGrid : DataGrid
    {
        public int StartIndex { get; set; }
        public bool Positive { get; set; } = true;
        public ExtendedDataGrid()
        {
            LoadingRow += (sender, args) => RefreshRowNumber(args.Row);
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            RefreshRowNumbers();
        }
        void RefreshRowNumbers()
        {
            int index = this.Items.Count;
            for (int i = 0; i < index; i++)
                RefreshRowNumber((DataGridRow)this.ItemContainerGenerator.ContainerFromIndex(i));
        }

        private void RefreshRowNumber(DataGridRow row)
        {
            if (row != null)
                row.Header = Positive ? (row.GetIndex() + StartIndex).ToString() : (-row.GetIndex() - StartIndex).ToString();
        }
    }
}
