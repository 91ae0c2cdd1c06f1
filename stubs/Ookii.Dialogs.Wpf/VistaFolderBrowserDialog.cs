// Stand-in for Ookii.Dialogs.Wpf's VistaFolderBrowserDialog (the package is not served here):
// only the members the program calls, doing the work through WinForms' FolderBrowserDialog.
namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = "";
        public bool UseDescriptionForTitle { get; set; }
        public string SelectedPath { get; set; } = "";

        public bool? ShowDialog()
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Description,
                UseDescriptionForTitle = UseDescriptionForTitle,
                SelectedPath = SelectedPath ?? ""
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return false;
            SelectedPath = dialog.SelectedPath;
            return true;
        }
    }
}
