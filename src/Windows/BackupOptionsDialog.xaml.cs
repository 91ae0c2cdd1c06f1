/*
 * Modal dialog that asks which parts of the named app to back up (data, APK, OBB) and for an
 * optional name suffix, and returns the choices through read-only properties once the user
 * confirms.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace QuestCastingTool.Windows
{
    public partial class BackupOptionsDialog : Window
    {
        public bool BackupData { get; private set; }
        public bool BackupApk { get; private set; }
        public bool BackupObb { get; private set; }
        public string Suffix { get; private set; } = "";

        public BackupOptionsDialog(string appName)
        {
            InitializeComponent();
            AppNameText.Text = appName;
        }

        private void StartBackupButton_Click(object? sender, RoutedEventArgs e)
        {
            // 验证至少选择一项
            if (BackupDataCheckBox.IsChecked != true && 
                BackupApkCheckBox.IsChecked != true && 
                BackupObbCheckBox.IsChecked != true)
            {
                // The dialog stays open and the properties keep their old values until at least
                // one box is checked.
                ModernMessageBox.ShowWarning("请至少选择一项备份内容", "提示", this);
                return;
            }

            // These properties are filled only on a successful confirm, so callers should read
            // them only after ShowDialog returns true.
            BackupData = BackupDataCheckBox.IsChecked == true;
            BackupApk = BackupApkCheckBox.IsChecked == true;
            BackupObb = BackupObbCheckBox.IsChecked == true;
            Suffix = SuffixTextBox.Text.Trim();
            
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            // The result properties stay at their defaults here: all false and an empty suffix.
            DialogResult = false;
            Close();
        }
    }
}
