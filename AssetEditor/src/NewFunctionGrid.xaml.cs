/*
 * Code-behind for a grid view whose constructor only loads the XAML, which attaches a double-click
 * handler to every cell.
 */
namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for NewFunctionGrid.xaml
    /// </summary>
    public partial class NewFunctionGrid : GridFunctions
    {
        public NewFunctionGrid()
        {
            InitializeComponent();
        }
    }
}
