/*
 * A window showing one package file, with a PakViewer built from that file path as its data
 * context.
 */
using System.Windows;

namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for PackageViewer.xaml
    /// </summary>
    public partial class PackageViewer : Window
    {
        public PackageViewer(string file)
        {
            InitializeComponent();
            DataContext = new PakViewer(file);
        }
    }
}
