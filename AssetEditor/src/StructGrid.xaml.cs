namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for StructGrid.xaml
    /// </summary>
    public partial class StructGrid : GridFunctions
    {
        public StructGrid()
        {
            InitializeComponent();
        }
    }
}
