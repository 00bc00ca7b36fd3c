namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for NoDataGrid.xaml
    /// </summary>
    public partial class NoDataGrid : GridFunctions
    {
        public NoDataGrid()
        {
            InitializeComponent();
        }
    }
}
