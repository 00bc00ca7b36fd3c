namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for LinkedGrid.xaml
    /// </summary>
    public partial class LinkedGrid : GridFunctions
    {
        public LinkedGrid()
        {
            InitializeComponent();
        }
    }
}
