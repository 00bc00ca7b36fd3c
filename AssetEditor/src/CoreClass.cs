/*
 * Acts as the editor window's view model: it loads one .uasset or .umap into a ReadFile, builds
 * the section tree from it through TreeBuilder, and swaps the displayed grid whenever
 * SelectedSection changes. Menu actions are RelayCommand properties that call private methods.
 * Most edits act on LoadedFile, which is always the first entry of the static LoadedAssets list,
 * and on the CoreItem behind the selected section. Row positions come from intoIndex, read from
 * the shown grid's data context, so pasting, moving and inserting rows depend on a grid being
 * shown. Saving writes that same ReadFile back to FileName.
 */
using AssetParser;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace AssetEditor
{
    //The main class and bread and butter of what this will do
    //Handles all of the files/sections/classes until they reach the relevant grid view
    //Returns data to the AssetParser if/when it needs to be saved to disk
    public class CoreClass : UpdateClass
    {
        //Setting the version and command line argument
        public string Version { get; set; } = "2.4";
        private string Name = "Asset Editor";
        /// <summary>
        /// Element 0 is the executable path, so a file passed on the command line is at index 1.
        /// </summary>
        public string[] Args { get; } = Environment.GetCommandLineArgs();
        private ObservableCollection<TreeDataItem> sectionlist;
        private UserControl showngrid;
        private TreeDataItem selectedsection;
        /// <summary>
        /// Full path chosen on load or Save As; it is both the title suffix and the path FileSave
        /// writes to.
        /// </summary>
        private string FileName;

        //List of all loaded files (usually only one) and the active one
        static List<ReadFile> LoadedAssets { get; set; } = new List<ReadFile>();
        /// <summary>
        /// Always 0, so LoadedFile is the first entry of LoadedAssets, which is static and shared
        /// by every CoreClass instance; LoadFile replaces that list with a one-item list.
        /// </summary>
        private readonly int LoadedIndex = 0;

        //Construct class, set version and load the file given on the command line
        public CoreClass()
        {
            // The saved engine version is copied into the static ReadFile.Version before any load,
            // so a file given on the command line is parsed with it.
            ReadFile.Version = Properties.Settings.Default.Version;
            if (Args.Length > 1)
            {
                // The extension test is case-sensitive, so a name ending in .UASSET is ignored,
                // and other command-line files are skipped without a message.
                if(Path.GetExtension(Args[1])==".uasset"|| Path.GetExtension(Args[1]) == ".umap")
                    {
                    LoadFile(Args[1]);
                }
            }
        }

        //List of bound properties

        //The main "board" of viewable content on the left
        public ObservableCollection<TreeDataItem> SectionList
        {
            get => sectionlist;
            // Raising the change makes the tree view pick up the newly built list after LoadFile.
            set { sectionlist = value; OnPropertyChanged("SectionList"); }
        }
        //Visibility properties
        public Visibility HasLoaded => SelectedSection != null ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Visible only for sections backed by a CoreItem, the kind the row move, export and import
        /// commands require.
        /// </summary>
        public Visibility HasStats => SelectedSection != null && SelectedSection.Base is CoreItem ? Visibility.Visible : Visibility.Collapsed;
        public Visibility isgoodsave = Visibility.Collapsed; //When visible, saving asks for confirmation first
        /// <summary>
        /// True once any file has loaded; MenuSave, MenuSaveAs and PasteIt use it to enable
        /// themselves.
        /// </summary>
        private bool hasLoaded => LoadedAssets.Count > 0;
        public Visibility isGoodSave { get => isgoodsave; set { isgoodsave = value; OnPropertyChanged("isGoodSave"); } }
        public Visibility isVersionSet => Properties.Settings.Default.Version == 0 ? Visibility.Visible : Visibility.Collapsed; //Shows the version menu while no version has been set

        //The visible grid
        public UserControl ShownGrid
        {
            get => showngrid; set { showngrid = value; OnPropertyChanged("ShownGrid"); }
        }
        //The selected section
        public TreeDataItem SelectedSection
        {
            get => selectedsection;
            set
            {
                selectedsection = value;
                // ChoiceMaker picks the grid control for the section's Base. The grid is replaced
                // before the notifications below, so bindings to HasStats and HasLoaded read the
                // new selection. Clearing the selection removes the grid, which also makes
                // intoIndex -1.
                ShownGrid = value != null ? ChoiceMaker.SwitchView(value.Base) : null;
                OnPropertyChanged("SelectedSection");
                OnPropertyChanged("HasStats");
                OnPropertyChanged("HasLoaded");
            }
        }

        /// <summary>
        /// With no file this gives "Asset Editor 2.4"; with a file it appends " - " and the full
        /// path.
        /// </summary>
        public string AETitle => Name + " " + Version + (FileName == null ? "" : " - ") + FileName;
        //The file being used
        private ReadFile LoadedFile => LoadedAssets[LoadedIndex];

        //Menu commands

        //Commands to unpack and package assets
        public ICommand MenuOpen => new RelayCommand(p => OpenFile());
        public ICommand PakFolder => new RelayCommand(p => SelectFolder());

        //Package the folder into a pak file
        private void SelectFolder()
        {
            // The API Code Pack dialog is used because it can pick folders; a cancelled dialog
            // does nothing.
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.IsFolderPicker = true;
            dialog.Title = "Select the game folder to package";
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                Packager.PackageFolder(dialog.FileName, "", "");
                MessageBox.Show("Pak file created in selected directory.");
            }
        }
        //Controls how rows are moved up in the tree
        public ICommand MoveRowUp => new RelayCommand(p => DecreaseIndex());
        private void DecreaseIndex()
        {
            // intoIndex is -1 when the grid tracks no row, and 0 for the first row, so both leave
            // the order as is. Otherwise Move swaps the row with the one above: row 3 becomes row
            // 2 and the old row 2 becomes row 3.
            if (SelectedSection?.Base is CoreItem item && intoIndex > 0)
            {
                item.TheStats.Move(intoIndex, intoIndex - 1);
            }
        }
        //Controls how rows are moved down in the tree
        public ICommand MoveRowDown => new RelayCommand(p => IncreaseIndex());
        private void IncreaseIndex()
        {
            // The bound Count-1 keeps the last row in place; with 5 rows, only rows 0 to 3 can
            // move down.
            if (SelectedSection?.Base is CoreItem item && intoIndex < item.TheStats.Count-1)
            {
                item.TheStats.Move(intoIndex, intoIndex + 1);
            }
        }
        //Controls unpacking of files
        public ICommand UnpackAssets => new RelayCommand(p => Unpack());
        private void Unpack()
        {
            // Several pak, utoc or bak files can be chosen at once; a cancelled dialog leaves
            // FileNames empty, so nothing happens.
            OpenFileDialog openPak = new OpenFileDialog();
            openPak.Title = "Select Pak files";
            openPak.Multiselect = true;
            openPak.Filter = "Unreal Game Files|*.pak;*.utoc;*.bak";
            openPak.ShowDialog();
            if (openPak.FileNames.Length > 0)
            {
                CommonOpenFileDialog dialog = new CommonOpenFileDialog();
                dialog.IsFolderPicker = true;
                dialog.Title = "Select the game folder to package";
                if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
                {
                    // Nothing is unpacked unless both dialogs are confirmed; all chosen archives
                    // go to Packager in one call.
                    Packager.CompressedUnpack(openPak.FileNames, dialog.FileName);
                }
            }
        }
        //Open assets, either single or from an existing pak
        private void OpenFile()
        {
            OpenFileDialog openFile = new OpenFileDialog();
            openFile.Filter = "Unreal Game Files|*.uasset;*.pak;*.umap;*.ucas";
            openFile.ShowDialog();
            // A cancelled dialog leaves FileName empty, which matches neither branch, so nothing
            // opens. Extension matching is case-sensitive.
            if (openFile.FileName.EndsWith(".uasset") || openFile.FileName.EndsWith(".umap"))
            {
                LoadFile(openFile.FileName);
            }
            else if (openFile.FileName.EndsWith(".pak") || openFile.FileName.EndsWith(".ucas"))
            {
                OpenPak(openFile.FileName);
            }
        }
        //open pak
        private void OpenPak(string OpenName)
        {
            // Archives are not loaded into this editor; they open in a separate PackageViewer
            // window.
            PackageViewer package = new PackageViewer(OpenName);
            package.Show();
        }

        //Tracking of version of Unreal engine
        public int SelectedVersion
        {
            get => Properties.Settings.Default.Version;
            set
            {
                Console.WriteLine(value);
                // The value is persisted to user settings and pushed into the static
                // ReadFile.Version, so it applies to files loaded from now on and on later starts;
                // the file already open is not re-read here.
                Properties.Settings.Default.Version = value;
                Properties.Settings.Default.Save();
                ReadFile.Version = value;
            }
        }

        //Load and Save the file
        private void LoadFile(string LoadName)
        {
            // The ReadFile is constructed before the assignment, so a failed read leaves the
            // previous list, FileName and tree untouched.
            try
            {
                //Try to load the file
                LoadedAssets = new List<ReadFile>
                {
                    new ReadFile(LoadName)
                };
            }
            catch (Exception e)
            {
                Utils.Alert(e);
                return;
            }
            FileName = LoadName;
            //Try to create the tree view
            try
            {
                // The new tree replaces the section list, and clearing the selection removes the
                // shown grid. If building fails, the new file stays loaded but SectionList keeps
                // its previous value.
                SectionList = new TreeBuilder(LoadedFile).DirItems;
                SelectedSection = null;
            }
            catch
            {
                Utils.Alert("Managed to fail");
            }
            // Raised even when the tree fails, since FileName already names the new file.
            OnPropertyChanged("AETitle");
            OnPropertyChanged("hasLoaded");
        }
        //save as method
        public ICommand MenuSaveAs => new RelayCommand(p => FileSaveAs(), p => hasLoaded);
        private void FileSaveAs()
        {
            SaveFileDialog saveFile = new SaveFileDialog();
            saveFile.ShowDialog();
            // An empty FileName means the dialog was cancelled. FileName is changed before saving,
            // so it stays on the new path even if the save below fails.
            if (saveFile.FileName != "")
            {
                FileName = saveFile.FileName;
                OnPropertyChanged("AETitle");
                FileSave();
            }

        }
        //save method
        public ICommand MenuSave => new RelayCommand(p => FileSave(), p => hasLoaded);
        private void FileSave()
        {
            //Try to save the file
            try
            {
                if (LoadedAssets.Count > 0)
                {
                    //Warning about not saving properly
                    if (isGoodSave == Visibility.Collapsed ||
                        MessageBox.Show("This file may not save correctly. Are you sure?", "Warning!", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        // Writes the in-memory state of LoadedFile, including pasted and imported
                        // rows, to FileName; any exception is reported below with its message.
                        LoadedFile.SaveFile(FileName);
                        // The InfoClass is created with the message and not kept.
                        new InfoClass("File Saved!");
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Alert("Save Failed\n" + ex.Message);
            }
        }

        //Controlled way to close all windows
        public ICommand CloseCommand => new RelayCommand((p) => WindowClosing());
        private void WindowClosing()
        {
            // ToArray takes a snapshot because closing a window changes
            // Application.Current.Windows during the loop; only windows of type InfoWindow are
            // closed.
            foreach (Window window in Application.Current.Windows.OfType<InfoWindow>().ToArray())
            {
                window.Close();
            }
        }

        //Integer properties

        //Index currently showing in the grid view
        public int intoIndex => (ShownGrid?.DataContext as indexTracker)?.intoIndex ?? -1;

        //Paste in copy from excel or google sheets

        public ICommand PasteIt => new RelayCommand(p=>CopyPaste( (string) p), p=>hasLoaded);
        private void CopyPaste(string overwrite)
        {
            // Clipboard text is split into lines on Environment.NewLine, and the tab count of the
            // first line picks the mode. One column on the "Header List" section replaces header
            // names; more than four columns on a CoreItem section adds property rows; anything
            // else does nothing. Empty lines are skipped but still count toward positions.
            string[] pastein = Clipboard.GetText().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            string[] topRow = pastein[0].Split('\t');
            // All positions below are offsets from the grid's current index, read once before any
            // row is added.
            int startIndex = intoIndex;

            try
            {
                if (topRow.Length == 1 && SelectedSection?.Tag as string == "Header List")
                {
                    for (int ind = 0; ind < pastein.Length; ind++)
                    {
                        if (!string.IsNullOrEmpty(pastein[ind]))
                        {
                            // Lines that fall past the end of HeadArray are appended instead: with
                            // 10 headers, index 8 and three lines, entries 8 and 9 are overwritten
                            // and the third line becomes entry 10.
                            if (startIndex + ind >= LoadedFile.HeadArray.Count)
                            {
                                LoadedFile.HeadArray.Add(new StringBinding(pastein[ind]));
                            }
                            else
                            {
                                LoadedFile.HeadArray[startIndex + ind] = new StringBinding(pastein[ind]);
                            }
                        }
                    }
                }
                else
                {
                    //Checks if it's a core item and tab delimited and the selected section is a core item
                    if (topRow.Length > 4 && SelectedSection?.Base is CoreItem)
                    {
                        for (int ind = 0; ind < pastein.Length; ind++)
                        {
                            if (!string.IsNullOrEmpty(pastein[ind]))
                            {
                                try
                                {
                                    // Column 0 is not read, column 1 is the property name, column
                                    // 2 its type, and the last three are NameIndex, Flag and Tag;
                                    // everything between goes into ValueArray. For an 8-column
                                    // line, columns 3 and 4 fill ValueArray[0] and [1], and
                                    // columns 5, 6 and 7 are the three integers.
                                    string[] line = pastein[ind].Split('\t');
                                    AddName = line[1];
                                    AddType = line[2];
                                    // Rows go just after the current grid row, in line order: with
                                    // index 2 the first line goes to 3 and the next to 4. RowAdd
                                    // appends any position past the end.
                                    AddIndex = startIndex + 1 + ind;
                                    // RowAdd reads AddName, AddType and AddIndex set above and
                                    // returns the new row. It returns null for an unknown or
                                    // non-plain type, which makes the next access throw and
                                    // reports this line as failed.
                                    SaveObject full = RowAdd();
                                    for (int i = 3; i < line.Length - 3; i++)
                                    {
                                        // Null slots in the new row's ValueArray are skipped, so
                                        // that column's text is dropped.
                                        if (full.ValueArray[i - 3] != null)
                                        {
                                            full.ValueArray[i - 3].ImportString(line[i]);
                                        }
                                    }

                                    // int.Parse throws on a non-number, which reports the line as
                                    // failed but keeps the row already inserted.
                                    full.NameIndex = int.Parse(line[line.Length - 3]);
                                    full.Flag = int.Parse(line[line.Length - 2]);
                                    full.Tag = int.Parse(line[line.Length - 1]);
                                    full.UpdateRef(LoadedFile);
                                }
                                catch { Utils.Alert("Failed to paste"); }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Utils.Alert(ex);
            }
        }

        //Tools to serialize and deserialize a subClass object

        public ICommand ExportSub => new RelayCommand(p => SubExport(), p => SelectedSection != null && selectedsection.Base is CoreItem);
        private void SubExport()
        {
            if (SelectedSection != null)
            {
                SaveFileDialog save = new SaveFileDialog
                {
                    FileName = "SubExport.txt"
                };
                // ShowDialog returns true only when a file name was confirmed.
                if ((bool)save.ShowDialog())
                {
                    // Writes the selected section's CoreItem through Tools; SubImport reads this
                    // format back with Tools.DeserialiseObject.
                    Tools.SerialiseObject(SelectedSection.Base, save.FileName);
                    Utils.Alert("Data saved to file " + save.FileName);
                }
            }

        }

        public ICommand ImportSub => new RelayCommand(p => SubImport(), p => SelectedSection != null && selectedsection.Base is CoreItem);
        private void SubImport()
        {
            OpenFileDialog open = new OpenFileDialog();
            if ((bool)open.ShowDialog())
            {
                // A null result means the file could not be read as a CoreItem, and only an alert
                // is shown.
                CoreItem anItem = Tools.DeserialiseObject(open.FileName);
                CoreItem array = selectedsection.Base as CoreItem;

                if (anItem != null)
                {
                    // The sub is numbered after the section's existing rows. That Index ties the
                    // tree item, the TheSubs entry and its SaveObject row together, the same match
                    // TreeBuilder uses to label subs.
                    anItem.Index = array.TheStats.Count;
                    // The flag on LoadedFile stays set through the reference update and the row
                    // construction below, and is cleared after the sub is added.
                    LoadedFile.isImporting = true;
                    anItem.UpdateRefs(LoadedFile);
                    selectedsection.Items.Add(new TreeDataItem { Base = anItem });
                    array.TheSubs.Add(anItem);
                    Console.WriteLine(anItem.GetType().Name);
                    SaveObject saveObject = new SaveObject(array, LoadedFile, anItem.Index, LoadedFile.GetHeaderIndex(anItem.NameString, false),0,
                        LoadedFile.GetHeaderIndex(anItem.GetType().Name, false), 0, 0L,array.TheStats.Count);
                    // Equal name and SubType strings add no extra value to the row.
                    if (anItem.NameString != anItem.SubTypeString)
                    {
                        // A struct array keeps its struct's name, which names no property class, in SubType; its row's value is the inner type
                        saveObject.ValueArray.Add(new HeaderDataObject(LoadedFile, anItem is ArrayProperty && typeof(CoreItem).Assembly.GetType("AssetParser." + anItem.SubTypeString) == null
                            ? LoadedFile.GetHeaderIndex("StructProperty") : anItem.SubType));
                    }
                    Utils.Alert("Sub imported!");
                    LoadedFile.isImporting = false;
                }
                else
                {
                    Utils.Alert("Failed to import sub!");
                }
            }
        }

        public ICommand AdjustTree => new RelayCommand(p => TreeAdjustment((string)p), p => LoadedAssets.Count > 0);
        private void TreeAdjustment(string option)
        {
            // The parameter must contain "_". A first part of "Exp" expands and any other first
            // part collapses. A second part of "All" applies this recursively to every top-level
            // section, otherwise only to the selected subtree; for example "Exp_All" opens the
            // whole tree.
            string[] parts = option.Split('_');
           
            bool doExpand = parts[0] == "Exp" ;
            if (parts[1] == "All" )
            {
                foreach (TreeDataItem data in SectionList)
                {
                    data.Expand(doExpand);
                }

            }
            else
            {
                SelectedSection?.Expand(doExpand);
            }

            OnPropertyChanged("SectionList");
        }


        public string AddName { get; set; }
        public string AddType { get; set; }
        public ICommand AddRow => new RelayCommand(p => RowAdd());
        /// <summary>
        /// Adds one entry to the selected section by kind of list: a blank header string, a default
        /// link, or, for a CoreItem, a new property row of class AddType. Any other section is left
        /// alone. Only the CoreItem case returns the new row; all other paths return null.
        /// </summary>
        private SaveObject RowAdd()
        {

            if (SelectedSection != null)
            {
                switch(SelectedSection.Base)
                {
                    case ObservableCollection<StringBinding> bind:
                        {
                            bind.Add(new StringBinding(""));
                        }

                        break;
                    case ObservableCollection<LinkedClass> bind:
                        {
                            // Each new link is added with the same fixed values, not from AddName
                            // or AddType.
                            LoadedFile.AddLink("/Script/CoreUObject", "Package", 0, "", 0);
                        }
                        break;
                    case CoreItem item:
                        {
                            // AddType must be the exact class name in the AssetParser namespace
                            // and assembly; an empty name or no match falls through to the
                            // messages below.
                            Type TypeName = Type.GetType("AssetParser." + AddType + ",AssetParser");
                            if (!string.IsNullOrWhiteSpace(AddType) && TypeName != null)
                            {
                                // Only SaveObject subclasses can be created this way; the message
                                // below sends container types to SubImport.
                                if (TypeName.IsSubclassOf(typeof(SaveObject)))
                                {
                                    //Create type, update indices and all, add to first data position, and refresh the treeview
                                    SaveObject save = (SaveObject)Tools.ClassCreate(AddType, new object[] { LoadedFile, true });
                                    // Index is the row count before insertion, whatever position
                                    // AddIndex gives the row.
                                    save.Index = item.TheStats.Count;
                                    save.NameInt = LoadedFile.GetHeaderIndex(AddName, true);
                                    save.TypeInt = LoadedFile.GetHeaderIndex(AddType, true);
                                    save.UpdateRef(LoadedFile);
                                    // The default -1, or any out-of-range position, appends: with
                                    // 6 rows an AddIndex of 9 becomes 6. The clamped value is
                                    // stored back, and AddIndex keeps its value between calls.
                                    if (AddIndex < 0 || AddIndex >= item.TheStats.Count)
                                    {
                                        AddIndex = item.TheStats.Count;
                                    }
                                    item.TheStats.Insert(AddIndex, save);
                                    return save;
                                }
                                else
                                {
                                    MessageBox.Show("That is not a plain data property type!\nArray/Struct/Map/Sets must be imported!");
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(AddType) && Type.GetType("AssetParser." + AddType + "Struct,AssetParser") != null)
                            {
                                Utils.Alert("Not available yet! " + AddType);
                            }
                            else
                            {
                                Utils.Alert("That type does not exist! " + AddType);
                            }
                            break;
                        }

                    default:
                        break;

                }

            }
            return null;

        }
        /// <summary>
        /// -1 means append at the end of the section's rows.
        /// </summary>
        public int AddIndex { get; set; } = -1;
    }
}
