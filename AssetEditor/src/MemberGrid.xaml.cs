namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for MemberGrid.xaml
    /// </summary>
    public partial class MemberGrid : GridFunctions
    {
        public MemberGrid()
        {
            InitializeComponent();
        }
    }
}
