/*
 * Collects a download address plus an optional file name and title from text boxes, and closes
 * with a true dialog result only when the address is not blank.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuestCastingTool.Windows
{
    public partial class NewDownloadDialog : Window
    {
        public string DownloadUrl => UrlTextBox.Text.Trim();
        /// <summary>
        /// Blank or whitespace-only input yields null rather than an empty string, so callers can
        /// test for absence; DownloadTitle follows the same rule.
        /// </summary>
        public string FileName => !string.IsNullOrWhiteSpace(FileNameTextBox.Text) ? FileNameTextBox.Text.Trim() : null;

        public string DownloadTitle => !string.IsNullOrWhiteSpace(TitleTextBox.Text) ? TitleTextBox.Text.Trim() : null;

        public string ThumbnailUrl => null;

        public NewDownloadDialog()
        {
            InitializeComponent();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(UrlTextBox.Text))
            {
                ModernMessageBox.ShowWarning("请输入下载地址", "提示", this);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
