/*
 * Opens a folder-browser dialog and returns the chosen path, or null when the dialog is closed
 * without OK.
 */
using System.IO;
using System.Windows.Forms;

namespace DSATray
{
    public class DirectorySelector
    {
        public string GetDirectory(string currentSelectedDirectory)
        {
            var openFolderDialog = new FolderBrowserDialog();

            // A blank or no-longer-existing path is not preselected, so the dialog opens at its
            // default location.
            if (!string.IsNullOrWhiteSpace(currentSelectedDirectory) && Directory.Exists(currentSelectedDirectory))
            {
                openFolderDialog.SelectedPath = currentSelectedDirectory;
            }

            var dialogResult = openFolderDialog.ShowDialog();

            if (dialogResult != DialogResult.OK)
            {
                return null;
            }

            return openFolderDialog.SelectedPath;
        }
    }
}
