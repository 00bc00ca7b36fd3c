/*
 * Backs the pak browsing window: the constructor parses the archive once, as an IoStore for .ucas
 * files and otherwise as a Pak read through a BinaryReader, and exposes its Contents as FileList.
 * Extraction opens the archive again from the stored path, because the constructor's reader is
 * disposed after parsing, and passes it with the picked folder to ExtractSelected. AllSelected
 * ticks or clears every entry.
 */
using System.Linq;
using System.IO;
using System.Windows.Input;
using AssetParser;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace AssetEditor
{
    public class PakViewer : UpdateClass
    {
        /// <summary>
        /// Shows only the file name, not its folder.
        /// </summary>
        public string Title => Name + " - " + OpenFile;
        readonly string Name = "Pak Viewer";
        public UAsset[] FileList { get; set; } = new UAsset[0];
        readonly PakParent OpenedFile;
        readonly string OpenPath;
        readonly string OpenFile;
        public PakViewer(string LoadFile)
        {
            OpenPath = LoadFile;
            OpenFile = Path.GetFileName(LoadFile);
            // The extension is lowercased, so .UCAS also selects IoStore.
            if (Path.GetExtension(LoadFile).ToLower() == ".ucas")
                OpenedFile = new IoStore(LoadFile);
            else
                using (BinaryReader file = new BinaryReader(File.OpenRead(LoadFile)))
                {
                    OpenedFile = new Pak(file);
                }
            FileList = OpenedFile.Contents;

        }
        public ICommand FileExtract => new RelayCommand(p => ExtractFile());

        private void ExtractFile()
        {
            CommonOpenFileDialog folder = new CommonOpenFileDialog();
            folder.IsFolderPicker = true;
            folder.Title = "Save asset files to location";
            if (folder.ShowDialog() == CommonFileDialogResult.Ok)
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(OpenPath)))
                {
                    OpenedFile.ExtractSelected(reader, folder.FileName);
                }
            }
        }

        bool _AllSelected = false;
        public bool AllSelected
        {
            get => _AllSelected;
            set { _AllSelected = value; FileList.ToList().ForEach(x => x.isChecked = value); OnPropertyChanged("AllSelected"); }
        }

    }
}
