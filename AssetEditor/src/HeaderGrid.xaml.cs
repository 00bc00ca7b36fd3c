namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for HeaderGrid.xaml
    /// </summary>
    public partial class HeaderGrid : GridFunctions
    {
        public HeaderGrid()
        {
            InitializeComponent();
        }
    }
}
