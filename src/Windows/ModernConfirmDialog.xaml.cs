/*
 * A modal confirmation window that returns a yes/no answer. The constructor writes the title,
 * message, button captions and icon glyph into the named XAML elements. Each button handler stores
 * a boolean in Result and closes the window. The static Show builds the dialog, attaches an owner
 * if one is given, blocks in ShowDialog and then reads Result back.
 */
using ModernWpf.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Brushes = System.Windows.Media.Brushes;

namespace QuestCastingTool.Windows
{
    /// <summary>
    /// 现代化确认对话框
    /// </summary>
    public partial class ModernConfirmDialog : System.Windows.Window
    {
        /// <summary>
        /// 确认结果
        /// </summary>
        public bool Result { get; private set; } = false;

        /// <summary>
        /// 显示确认对话框
        /// </summary>
        /// <param name="title">标题</param>
        /// <param name="message">消息内容</param>
        /// <param name="confirmText">确认按钮文本</param>
        /// <param name="cancelText">取消按钮文本</param>
        /// <param name="icon">图标（可选：⚠ ✓ ✗ ℹ）</param>
        public ModernConfirmDialog(
            string title,
            string message,
            string confirmText = "确定",
            string cancelText = "取消",
            string icon = "⚠")
        {
            // InitializeComponent creates the named elements, so it must run before any of them
            // are assigned below.
            InitializeComponent();

            TitleText.Text = title;
            MessageText.Text = message;
            ConfirmButton.Content = confirmText;
            CancelButton.Content = cancelText;
            IconText.Text = icon;
        }

        /// <summary>
        /// 确认按钮点击
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Result is set before Close so the value is in place when ShowDialog returns in Show.
            Result = true;
            Close();
        }

        /// <summary>
        /// 取消按钮点击
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Result = false;
            Close();
        }

        /// <summary>
        /// 显示对话框并返回结果
        /// </summary>
        public static bool Show(
            string title,
            string message,
            Window owner = null,
            string confirmText = "确定",
            string cancelText = "取消",
            string icon = "⚠")
        {
            var dialog = new ModernConfirmDialog(title, message, confirmText, cancelText, icon);

            // Without an owner the dialog is not tied to any window, and unlike
            // ModernMessageBox.Show there is no fallback to the main window.
            if (owner != null)
                dialog.Owner = owner;

            dialog.ShowDialog();
            // Result starts as false, so any close that does not go through the confirm button
            // counts as a refusal.
            return dialog.Result;
        }
    }
}
