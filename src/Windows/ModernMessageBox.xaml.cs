/*
 * A modal message window whose icon, tinted background and buttons are chosen from two enums. The
 * private constructor fills in the text, then SetIconAndColor picks a glyph and background colour.
 * CreateButtons then uses AddButton to build one button per choice, and each button's click
 * handler stores its own result and closes the window. Show creates the box and picks an owner:
 * the given window, or else the loaded main window. It then blocks in ShowDialog and returns
 * Result, which stays None if the window closes without a button. The other static helpers fix the
 * button set and type for common cases.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Brushes = System.Windows.Media.Brushes;

namespace QuestCastingTool.Windows
{
    /// <summary>
    /// 现代化消息框
    /// </summary>
    public partial class ModernMessageBox : System.Windows.Window
    {
        /// <summary>
        /// 消息框结果
        /// </summary>
        public ModernMessageBoxResult Result { get; private set; } = ModernMessageBoxResult.None;

        /// <summary>
        /// 私有构造函数
        /// </summary>
        private ModernMessageBox(string title, string message, ModernMessageBoxType type, ModernMessageBoxButton buttons)
        {
            // InitializeComponent must run first because the named elements used below, including
            // ButtonPanel, only exist after it.
            InitializeComponent();

            TitleText.Text = title;
            MessageText.Text = message;

            SetIconAndColor(type);
            CreateButtons(buttons);
        }

        /// <summary>
        /// 设置图标和颜色
        /// </summary>
        private void SetIconAndColor(ModernMessageBoxType type)
        {
            // A type value outside these five cases leaves the icon text and background as the
            // XAML defines them.
            switch (type)
            {
                case ModernMessageBoxType.Information:
                    IconText.Text = "ℹ";
                    IconBorder.Background = new SolidColorBrush(Color.FromRgb(227, 242, 253)); // 浅蓝色
                    break;
                case ModernMessageBoxType.Success:
                    IconText.Text = "✓";
                    IconBorder.Background = new SolidColorBrush(Color.FromRgb(232, 245, 233)); // 浅绿色
                    break;
                case ModernMessageBoxType.Warning:
                    IconText.Text = "⚠";
                    IconBorder.Background = new SolidColorBrush(Color.FromRgb(255, 244, 229)); // 浅橙色
                    break;
                case ModernMessageBoxType.Error:
                    IconText.Text = "✖";
                    IconBorder.Background = new SolidColorBrush(Color.FromRgb(255, 235, 238)); // 浅红色
                    break;
                case ModernMessageBoxType.Question:
                    IconText.Text = "?";
                    IconBorder.Background = new SolidColorBrush(Color.FromRgb(232, 234, 246)); // 浅紫色
                    break;
            }
        }

        /// <summary>
        /// 创建按钮
        /// </summary>
        private void CreateButtons(ModernMessageBoxButton buttons)
        {
            // Clearing first removes any children declared in XAML, so the panel holds only the
            // generated buttons.
            ButtonPanel.Children.Clear();

            // Buttons are added in order with the affirmative, default one last. For example,
            // YesNoCancel gives Cancel, No, Yes from first to last. A value not listed here adds
            // no buttons.
            switch (buttons)
            {
                case ModernMessageBoxButton.OK:
                    AddButton("确定", ModernMessageBoxResult.OK, "#2196F3", true);
                    break;

                case ModernMessageBoxButton.OKCancel:
                    AddButton("取消", ModernMessageBoxResult.Cancel, "#9E9E9E");
                    AddButton("确定", ModernMessageBoxResult.OK, "#2196F3", true);
                    break;

                case ModernMessageBoxButton.YesNo:
                    AddButton("否", ModernMessageBoxResult.No, "#9E9E9E");
                    AddButton("是", ModernMessageBoxResult.Yes, "#4CAF50", true);
                    break;

                case ModernMessageBoxButton.YesNoCancel:
                    AddButton("取消", ModernMessageBoxResult.Cancel, "#9E9E9E");
                    AddButton("否", ModernMessageBoxResult.No, "#FF9800");
                    AddButton("是", ModernMessageBoxResult.Yes, "#4CAF50", true);
                    break;
            }
        }

        /// <summary>
        /// 添加按钮
        /// </summary>
        private void AddButton(string text, ModernMessageBoxResult result, string colorHex, bool isDefault = false)
        {
            // FindResource throws if ModernButtonStyle cannot be found in the window's or
            // application's resources. ColorConverter parses the hex string, so "#2196F3" becomes
            // RGB (33, 150, 243). IsDefault lets Enter activate this button.
            var button = new Button
            {
                Content = text,
                Style = (Style)FindResource("ModernButtonStyle"),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex)),
                Foreground = Brushes.White,
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = isDefault
            };

            // The lambda captures this call's result, so each button reports its own value. Close
            // then ends the ShowDialog call in Show.
            button.Click += (s, e) =>
            {
                Result = result;
                Close();
            };

            ButtonPanel.Children.Add(button);
        }

        /// <summary>
        /// 显示消息框（静态方法）
        /// </summary>
        public static ModernMessageBoxResult Show(
            string message,
            string title = "消息",
            ModernMessageBoxButton button = ModernMessageBoxButton.OK,
            ModernMessageBoxType type = ModernMessageBoxType.Information,
            Window owner = null)
        {
            var msgBox = new ModernMessageBox(title, message, type, button);

            // An explicit owner wins. Otherwise the main window is used only if it exists and is
            // loaded, because WPF throws when Owner is set to a window that has never been shown.
            if (owner != null)
            {
                msgBox.Owner = owner;
            }
            else if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsLoaded)
            {
                msgBox.Owner = Application.Current.MainWindow;
            }

            msgBox.ShowDialog();
            // Result is None if the window was closed by any means other than one of the generated
            // buttons.
            return msgBox.Result;
        }

        /// <summary>
        /// 显示信息提示
        /// </summary>
        public static void ShowInformation(string message, string title = "提示", Window owner = null)
        {
            Show(message, title, ModernMessageBoxButton.OK, ModernMessageBoxType.Information, owner);
        }

        /// <summary>
        /// 显示成功提示
        /// </summary>
        public static void ShowSuccess(string message, string title = "成功", Window owner = null)
        {
            Show(message, title, ModernMessageBoxButton.OK, ModernMessageBoxType.Success, owner);
        }

        /// <summary>
        /// 显示警告提示
        /// </summary>
        public static void ShowWarning(string message, string title = "警告", Window owner = null)
        {
            Show(message, title, ModernMessageBoxButton.OK, ModernMessageBoxType.Warning, owner);
        }

        /// <summary>
        /// 显示错误提示
        /// </summary>
        public static void ShowError(string message, string title = "错误", Window owner = null)
        {
            Show(message, title, ModernMessageBoxButton.OK, ModernMessageBoxType.Error, owner);
        }

        /// <summary>
        /// 显示询问对话框
        /// </summary>
        public static bool ShowQuestion(string message, string title = "确认", Window owner = null)
        {
            // Only Yes maps to true. No, or a close without any button (None), both give false.
            var result = Show(message, title, ModernMessageBoxButton.YesNo, ModernMessageBoxType.Question, owner);
            return result == ModernMessageBoxResult.Yes;
        }

        /// <summary>
        /// 显示确认对话框
        /// </summary>
        public static ModernMessageBoxResult ShowYesNoCancel(string message, string title = "确认", Window owner = null)
        {
            // The raw result is returned so callers can tell Cancel from No. A close without a
            // button gives None, not Cancel.
            return Show(message, title, ModernMessageBoxButton.YesNoCancel, ModernMessageBoxType.Question, owner);
        }
    }
}
