namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for ReferenceGrid.xaml
    /// </summary>
    public partial class ReferenceGrid : GridFunctions
    {
        public ReferenceGrid()
        {
            InitializeComponent();
        }
    }
}
