using System.Windows;

namespace QuestCastingTool.Windows
{
    /// <summary>
    /// 现代化输入对话框
    /// </summary>
    public partial class ModernInputDialog : Window
    {
        /// <summary>
        /// 输入的文本
        /// </summary>
        public string InputText => InputTextBox.Text;

        public ModernInputDialog(string title, string prompt, string defaultText = "")
        {
            InitializeComponent();

            Title = title;
            PromptText.Text = prompt;
            InputTextBox.Text = defaultText ?? "";
            Loaded += (s, e) =>
            {
                InputTextBox.Focus();
                InputTextBox.SelectAll();
            };
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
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
