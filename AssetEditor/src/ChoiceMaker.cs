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


        public static System.Windows.Controls.UserControl SwitchView(Object testCase)
        {
            System.Windows.Controls.UserControl some = null;

            // The first matching type test wins. The collection cases get a GenericGrid of that
            // element type, and everything else, including null, goes to a
            // GenericGrid<UpdateClass>.
            if (testCase is ObservableCollection<StringBinding> casted2) { some = new HeaderGrid(); some.DataContext = new GenericGrid<StringBinding>(casted2); }
            else if (testCase is ObservableCollection<LinkedClass> casted3) { some = new LinkedGrid(); some.DataContext = new GenericGrid<LinkedClass>(casted3); }
            else if (testCase is ObservableCollection<int[]> casted4) { some = new ReferenceGrid(); some.DataContext = new GenericGrid<int[]>(casted4); }
            else if (testCase is ObservableCollection<ContentObject> casted) { some = new MemberGrid(); some.DataContext = new GenericGrid<ContentObject>(casted); }
            else if (testCase is FunctionItem casted5) { some = new NewFunctionGrid(); some.DataContext = new GenericGrid<UpdateClass>(casted5); }
            else if (testCase is MemberProperty casted6) { some = new PropertyGrid(); some.DataContext = new GenericGrid<UpdateClass>(casted6); }
            else if (testCase is TableStruct casted7) { some = new PropertyGrid(); some.DataContext = new GenericGrid<UpdateClass>(casted7); }
            else if (testCase is ClassProperty casted8) { some = new ClassGrid(); some.DataContext = new GenericGrid<UpdateClass>(casted8); }
            else { some =  new StructGrid(); some.DataContext = new GenericGrid<UpdateClass>(testCase); }
            try
            {
 
                // Generic classes are invariant, so only the GenericGrid<UpdateClass> branches
                // reach column building; the collection branches leave the shared columns as they
                // were.
                if (some.DataContext is GenericGrid<UpdateClass> uni)
                {
                    // Column count is the longest ValueArray across items. A null ListData, an
                    // empty list or an item that isn't a DataContainer throws here and ends in
                    // NoDataGrid.
                    int myMax = uni.ListData.Max(x => ((DataContainer)x).ValueArray.Count);

                    // Discards the previous view's columns; the getter then supplies a fresh
                    // collection.
                    DataGridColumns = null;

                    var index = 0;
                    for (var i = 0; i < myMax; i++)
                    {
                        index = i;

                        Style SomeStyle = new Style();
                        SomeStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.Black));
                        // Each cell takes its background from that value's bgCol and shows its
                        // Value as a tooltip.
                        SomeStyle.Setters.Add(new Setter(Control.BackgroundProperty, new System.Windows.Data.Binding("ValueArray[" + i.ToString() + "].bgCol") ));
                        SomeStyle.Setters.Add(new Setter(TextBlock.ToolTipProperty, new System.Windows.Data.Binding("ValueArray[" + i.ToString() + "].Value")));


                        // Headers are one-based while bindings stay zero-based: with myMax 3,
                        // columns Value1 to Value3 bind ValueArray[0] to
                        // ValueArray[2].StringValue.
                        DataGridColumns.Add(new DataGridTextColumn() { Header = "Value" + (++index).ToString(), Binding = new System.Windows.Data.Binding("ValueArray[" + i.ToString() + "].StringValue"), CellStyle = SomeStyle });
                    }
                    // Only the first item's runtime type is checked, and the three extra columns
                    // follow the value columns.
                    if (uni.ListData.Count > 0 && uni.ListData[0].GetType().Name != "UnnamedData") // Add the nIndex and Flag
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

            return some;
        }

    }

    /// <summary>
    /// View model handed to every grid control; it holds the rows and reads the columns from
    /// ChoiceMaker's static collection each time the property is read.
    /// </summary>
    public class GenericGrid<T> : UpdateClass, indexTracker
    {
        public ObservableCollection<System.Windows.Controls.DataGridColumn> DataGridColumns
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
                    if (DataObj is MemberProperty) { DataObjSub = DataObj as MemberProperty; } else if (DataObj is ClassProperty) { DataObjSub = DataObj as ClassProperty;  }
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
