using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace AssetEditor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        // TreeView.SelectedItem can't be bound, so the selection is handed over here
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ((CoreClass)DataContext).SelectedSection = e.NewValue as TreeDataItem;
        }

        // Each version item holds its version number in its Tag
        private void Version_Click(object sender, RoutedEventArgs e)
        {
            ((CoreClass)DataContext).SelectedVersion = int.Parse((string)((MenuItem)sender).Tag);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ((CoreClass)DataContext).CloseCommand.Execute(null);
        }
    }
}
