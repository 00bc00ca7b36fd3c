namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for ClassGrid.xaml
    /// </summary>
    public partial class ClassGrid : GridFunctions
    {


        public ClassGrid()
        {
            InitializeComponent();
        }

    }
}
