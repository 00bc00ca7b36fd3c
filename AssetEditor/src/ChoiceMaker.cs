/*
 * Chooses a WPF UserControl for a parsed data object and prepares the columns it shows. SwitchView
 * picks the control by the object's runtime type and wraps the data in a GenericGrid as its
 * DataContext. For item-based data it then rebuilds the shared static DataGridColumns collection,
 * which every GenericGrid exposes to its view. Any failure while building columns yields a
 * NoDataGrid instead.
 */
using AssetParser;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace AssetEditor
{
    /// <summary>
    /// GenericGrid satisfies OnPropertyChanged through what it inherits from UpdateClass.
    /// </summary>
    public interface indexTracker
    {
        int intoIndex { get; set; }
        void OnPropertyChanged(string property);

    }

    public static class ChoiceMaker
    {
        static ObservableCollection<DataGridColumn> _dataGridColumns;

        /// <summary>
        /// Created lazily on first read, so assigning null makes the next read start a new empty
        /// collection.
        /// </summary>
        public static ObservableCollection<DataGridColumn> DataGridColumns { get { if (_dataGridColumns == null) { _dataGridColumns = new ObservableCollection<DataGridColumn>(); } return _dataGridColumns; } set => _dataGridColumns = value; }


        public static UserControl SwitchView(Object data)
        {
            UserControl grid = null;

            // The first matching type test wins. The collection cases get a GenericGrid of that
            // element type, and everything else, including null, goes to a
            // GenericGrid<UpdateClass>.
            if (data is ObservableCollection<StringBinding> names) { grid = new HeaderGrid(); grid.DataContext = new GenericGrid<StringBinding>(names); }
            else if (data is ObservableCollection<LinkedClass> imports) { grid = new LinkedGrid(); grid.DataContext = new GenericGrid<LinkedClass>(imports); }
            else if (data is ObservableCollection<int[]> references) { grid = new ReferenceGrid(); grid.DataContext = new GenericGrid<int[]>(references); }
            else if (data is ObservableCollection<ContentObject> exports) { grid = new MemberGrid(); grid.DataContext = new GenericGrid<ContentObject>(exports); }
            else if (data is FunctionItem function) { grid = new NewFunctionGrid(); grid.DataContext = new GenericGrid<UpdateClass>(function); }
            else if (data is MemberProperty member) { grid = new PropertyGrid(); grid.DataContext = new GenericGrid<UpdateClass>(member); }
            else if (data is TableStruct table) { grid = new PropertyGrid(); grid.DataContext = new GenericGrid<UpdateClass>(table); }
            else if (data is ClassProperty classItem) { grid = new ClassGrid(); grid.DataContext = new GenericGrid<UpdateClass>(classItem); }
            else { grid = new StructGrid(); grid.DataContext = new GenericGrid<UpdateClass>(data); }
            try
            {
 
                // Generic classes are invariant, so only the GenericGrid<UpdateClass> branches
                // reach column building; the collection branches leave the shared columns as they
                // were.
                if (grid.DataContext is GenericGrid<UpdateClass> rows)
                {
                    // Column count is the longest ValueArray across items. A null ListData, an
                    // empty list or an item that isn't a DataContainer throws here and ends in
                    // NoDataGrid.
                    int columnCount = rows.ListData.Max(x => ((DataContainer)x).ValueArray.Count);

                    // Discards the previous view's columns; the getter then supplies a fresh
                    // collection.
                    DataGridColumns = null;

                    for (var i = 0; i < columnCount; i++)
                    {
                        Style cellStyle = new Style();
                        cellStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.Black));
                        // Each cell takes its background from that value's bgCol and shows its
                        // Value as a tooltip.
                        cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, new System.Windows.Data.Binding("ValueArray[" + i.ToString() + "].bgCol") ));
                        cellStyle.Setters.Add(new Setter(TextBlock.ToolTipProperty, new System.Windows.Data.Binding("ValueArray[" + i.ToString() + "].Value")));


                        // Headers are one-based while bindings stay zero-based: with columnCount 3,
                        // columns Value1 to Value3 bind ValueArray[0] to
                        // ValueArray[2].StringValue.
                        DataGridColumns.Add(new DataGridTextColumn() { Header = "Value" + (i + 1).ToString(), Binding = new System.Windows.Data.Binding("ValueArray[" + i.ToString() + "].StringValue"), CellStyle = cellStyle });
                    }
                    // Only the first item's runtime type is checked, and the three extra columns
                    // follow the value columns.
                    if (rows.ListData.Count > 0 && rows.ListData[0].GetType().Name != "UnnamedData") // Add the nIndex and Flag
                    {
                        DataGridColumns.Add(new DataGridTextColumn() { Header = "nIndex", Binding = new System.Windows.Data.Binding("NameIndex") });
                        DataGridColumns.Add(new DataGridTextColumn() { Header = "Flag", Binding = new System.Windows.Data.Binding("Flag") });
                        DataGridColumns.Add(new DataGridTextColumn() { Header = "Tag", Binding = new System.Windows.Data.Binding("Tag") });
                    }


                }
            }
            catch
            {
                // Any exception during column building, including the cases above, replaces the
                // chosen control.
                return new NoDataGrid();
            }

            return grid;
        }

    }

    /// <summary>
    /// View model handed to every grid control; it holds the rows and reads the columns from
    /// ChoiceMaker's static collection each time the property is read.
    /// </summary>
    public class GenericGrid<T> : UpdateClass, indexTracker
    {
        public ObservableCollection<DataGridColumn> DataGridColumns
        {
            get
            {
                return ChoiceMaker.DataGridColumns;
            }
        }
        public int intoIndex { get; set; }

        public ObservableCollection<T> ListData { get; set; }
        public GenericGrid(Object DataObj)
        {
            // With null input ListData stays null, which the Max call in SwitchView turns into a
            // NoDataGrid.
            if (DataObj != null)
            {
                // A matching collection is used directly; otherwise the object must be a CoreItem
                // whose TheStats supplies the rows.
                ListData = DataObj as ObservableCollection<T>;
                if (ListData == null)
                {
                    Console.WriteLine(DataObj.GetType());
                    // Throws InvalidCastException for a non-null object that is not a CoreItem.
                    // SwitchView creates GenericGrid before its try block, so that exception
                    // leaves SwitchView.
                    CoreItem DataObjSub = (CoreItem)DataObj;
                    if (DataObjSub != null)
                    {
                        // Stays null if TheStats is not an ObservableCollection<T>.
                        ListData = DataObjSub.TheStats as ObservableCollection<T>;
                    }

                }
                OnPropertyChanged("ListData");
            }
        }

    }
}
