/*
 * Stand-in for Microsoft.WindowsAPICodePack.Dialogs, whose package isn't served, compiled into the
 * editor only: the members that the editor calls, the folder picker handed to WPF's
 * OpenFolderDialog.
 */
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public string Title { get; set; }
        public string FileName { get; set; }

        // Every caller picks a folder (IsFolderPicker), which WPF's OpenFolderDialog does
        public CommonFileDialogResult ShowDialog()
        {
            Microsoft.Win32.OpenFolderDialog dialog = new Microsoft.Win32.OpenFolderDialog();
            dialog.Title = Title;
            if (dialog.ShowDialog() == true)
            {
                FileName = dialog.FolderName;
                return CommonFileDialogResult.Ok;
            }
            return CommonFileDialogResult.Cancel;
        }
    }
}
