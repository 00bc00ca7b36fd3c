/*
 * Builds the navigation tree for one loaded file. It adds five fixed sections for the header,
 * link, reference and string lists plus an empty details entry, then a Code Blocks section with
 * one node per content object. The local SubItems walks each object's subs recursively and matches
 * each sub to its row in the parent's TheStats by equal Index to build its label. TreeDataItem
 * holds a node's label, the model object its grid shows, and its expansion state. CoreClass takes
 * DirItems as its SectionList.
 */
using System.Collections.ObjectModel;
using System.Linq;
using AssetParser;

namespace AssetEditor
{
    //Turns a file's list into a tree structure
    public class TreeBuilder
    {
        private readonly TreeDataItem _rootDirectoryItem;
        public ObservableCollection<TreeDataItem> DirItems
        {
            get
            {
                // Returns a fresh collection holding the root's children, so the root node itself
                // never appears in the view.
                return _rootDirectoryItem.Traverse(_rootDirectoryItem);
            }
        }


        public TreeBuilder(ReadFile theData)
        {
            TreeDataItem SubItems(CoreItem Subs, UpdateClass Saves)
            {
                TreeDataItem temp = new TreeDataItem
                {
                    Base = Subs
                };

                // A label is set only when the matching row has a positive Tag; otherwise Tag
                // stays null and ToString describes the CoreItem. For example, PropertyName
                // "Stats", Tag 3 and 5 stats give "Stats_2 (5)".
                if (Saves is SaveObject save && save.Tag>0)
                {
                    temp.Tag = save.PropertyName;
                    temp.Tag += "_" + (save.Tag-1);
                    temp.Tag += " (" + Subs.TheStats.Count + ")";
                }

                for (int subs = 0; subs < Subs.TheSubs.Count; subs++)
                {
                    CoreItem theSub = Subs.TheSubs[subs];
                    // FirstOrDefault yields null when no row has the sub's Index, and the sub is
                    // then shown without a row label.
                    UpdateClass theSave = Subs.TheStats.FirstOrDefault(i => i is SaveObject && (i as SaveObject).Index == theSub.Index);
                    temp.Items.Add(SubItems(theSub, theSave));
                }

                return temp;

            }

            // Create top level directories
            _rootDirectoryItem = new TreeDataItem();

            ObservableCollection<TreeDataItem> dirItems = new ObservableCollection<TreeDataItem>
            {
                //The main properties
                new TreeDataItem
                {
                    // CoreClass.CopyPaste checks for this exact tag to paste header names, so
                    // renaming it changes paste behaviour.
                    Tag = "Header List",
                    Base = theData.HeadArray
                },
                new TreeDataItem
                {
                    Tag = "Linked Classes",
                    Base = theData.LinkArray
                },
                new TreeDataItem
                {
                    Tag = "Reference List",
                    Base = theData.ReferenceArray
                },
                new TreeDataItem
                {
                    Tag = "Asset Strings",
                    Base = theData.StringArray
                },
                new TreeDataItem
                {
                    Tag = "Other details",
                    Base = null
                }
            };

            //The object list
            TreeDataItem dirObjects = new TreeDataItem
            {
                Tag = "Code Blocks",
                Base = theData.ContentArray
            };
            //Loop through the content array first to get each item
            for (int curObj = 0; curObj < theData.ContentArray.Count; curObj++)
            {
                TreeDataItem temp = new TreeDataItem
                {
                    Tag = theData.ContentArray[curObj].ToString()
                };
                // Objects without subs get no Base and are marked as errors.
                if (theData.ContentArray[curObj].TheSubs.Count > 0)
                {
                    temp.Base = theData.ContentArray[curObj];

                    UpdateClass save;
                    CoreItem root = theData.ContentArray[curObj];
                    //Catch the root which is nullstructs, and take the first item
                    if (theData.ContentArray[curObj].TheSubs.Count == 1)
                    {
                        // With a single sub the wrapper is skipped: that sub becomes both the
                        // node's Base and the root whose subs are listed. It is marked Empty when
                        // it has no rows.
                        if (theData.ContentArray[curObj].TheSubs[0].TheStats.Count == 0)
                        {
                            temp.Tag += "  (Empty)";
                        }
                        temp.Base = theData.ContentArray[curObj].TheSubs[0];
                        root = theData.ContentArray[curObj].TheSubs[0];
                    }
                    //Loop through the sub items, should only be one main class, but may be more
                    for (int subs = 0; subs < root.TheSubs.Count; subs++)
                    {
                        //Get the item and it's first Linked Class (all of the children are the same)
                        CoreItem theSub = root.TheSubs[subs];
                        // This is the same Index match as in SubItems, against the root's rows.
                        save = root.TheStats.FirstOrDefault(i => i is SaveObject && (i as SaveObject).Index == theSub.Index);
                        temp.Items.Add(SubItems(theSub, save));
                    }
                }
                else
                {
                    temp.Tag += "   (Error)";
                }
                dirObjects.Items.Add(temp);
            }

            dirItems.Add(dirObjects);
            // Add the section items to the root directory
            _rootDirectoryItem.Items = dirItems;
        }
    }
    public class TreeDataItem : UpdateClass
    {
        private bool isExpanded;
        public bool IsExpanded
        {
            get => isExpanded;
            set { isExpanded = value; OnPropertyChanged("IsExpanded"); }
        }
        public bool IsSelected { get; set; }
        public ObservableCollection<TreeDataItem> Items { get; set; } = new ObservableCollection<TreeDataItem>();

        public string Tag { get; set; }
        public object Base { get; set; }
        public ObservableCollection<TreeDataItem> Traverse(TreeDataItem it)
        {
            ObservableCollection<TreeDataItem> items = new ObservableCollection<TreeDataItem>();
            foreach (TreeDataItem item in it.Items)
            {
                items.Add(item);
            }
            return items;
        }
        public override string ToString()
        {
            // A Tag wins; otherwise the CoreItem's Override, and then its NameString followed by
            // its row count, such as "   (4)".
            return Tag != null ? Tag : (Base != null && (Base as CoreItem).Override!=null ? (Base as CoreItem).Override : (Base as CoreItem).NameString + "   (" + (Base as CoreItem).TheStats.Count + ")");
        }
        public void Expand(bool expand)
        {
            // Sets this node and every descendant, which is how TreeAdjustment expands or
            // collapses whole branches.
            IsExpanded = expand;
            foreach (var item in Items)
            {
                item.Expand(expand);
            }
        }
    }
}
