namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for PropertyGrid.xaml
    /// </summary>
    public partial class PropertyGrid : GridFunctions
    {
        public PropertyGrid()
        {
            InitializeComponent();
        }
    }
}
