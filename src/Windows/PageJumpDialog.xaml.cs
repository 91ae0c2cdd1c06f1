/*
 * Modal page picker that takes a current page and a page count, checks typed input on every
 * change, and returns the chosen page in TargetPage with a true dialog result. Typed characters
 * first pass a digit-only preview filter, then ValidateInput shows a message and turns the jump
 * button on or off. The first, middle and last buttons skip validation and jump directly, relying
 * on UpdateQuickButtons to have disabled them when the jump would stay on the current page.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuestCastingTool.Windows
{
    public partial class PageJumpDialog : Window
    {
        public int TargetPage { get; private set; }
        public int CurrentPage { get; }
        public int TotalPages { get; }

        public PageJumpDialog(int currentPage, int totalPages)
        {
            InitializeComponent();
            CurrentPage = currentPage;
            TotalPages = totalPages;

            CurrentPageRun.Text = currentPage.ToString();
            TotalPagesRun.Text = totalPages.ToString();
            PageNumberTextBox.Text = currentPage.ToString();
            PageNumberTextBox.SelectAll();
            PageNumberTextBox.Focus();
            // Runs only at construction; CurrentPage and TotalPages are read-only, so the button
            // states never change afterwards.
            UpdateQuickButtons();
        }

        private void UpdateQuickButtons()
        {
            FirstPageButton.IsEnabled = CurrentPage != 1;
            FirstPageButton.Content = $"首页 (第 1 页)";

            // Integer division gives 5 for 10 pages, 3 for 7 and 0 for 1, and the button is
            // enabled only when the result lies strictly between 1 and TotalPages and differs from
            // the current page, so with 2 or 3 pages it stays disabled.
            int midPage = TotalPages / 2;
            MidPageButton.Content = $"中间页 (第 {midPage} 页)";
            MidPageButton.IsEnabled = midPage > 1 && midPage < TotalPages && midPage != CurrentPage;

            LastPageButton.Content = $"末页 (第 {TotalPages} 页)";
            LastPageButton.IsEnabled = CurrentPage != TotalPages;
        }

        private void PageNumberTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled discards non-digit input such as a minus sign or a decimal
            // point before it reaches the box.
            e.Handled = !IsNumeric(e.Text);
        }

        private bool IsNumeric(string text)
        {
            return Regex.IsMatch(text, @"^[0-9]+$");
        }

        private void PageNumberTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateInput();
        }

        private void ValidateInput()
        {
            var text = PageNumberTextBox.Text;

            if (string.IsNullOrWhiteSpace(text))
            {
                ErrorText.Text = "⚠️ 请输入页数";
                ErrorBorder.Visibility = Visibility.Visible;
                JumpButton.IsEnabled = false;
                return;
            }

            // Parsing can still fail for a digit string too large for int, such as eleven nines.
            if (!int.TryParse(text, out int page))
            {
                ErrorText.Text = "⚠️ 请输入有效的数字";
                ErrorBorder.Visibility = Visibility.Visible;
                JumpButton.IsEnabled = false;
                return;
            }

            if (page < 1)
            {
                ErrorText.Text = "⚠️ 页数不能小于 1";
                ErrorBorder.Visibility = Visibility.Visible;
                JumpButton.IsEnabled = false;
                return;
            }

            if (page > TotalPages)
            {
                ErrorText.Text = $"⚠️ 页数不能大于 {TotalPages}";
                ErrorBorder.Visibility = Visibility.Visible;
                JumpButton.IsEnabled = false;
                return;
            }

            // A target equal to the current page gets an informational message but still disables
            // jumping.
            if (page == CurrentPage)
            {
                ErrorText.Text = "✅ 已在当前页";
                ErrorBorder.Visibility = Visibility.Visible;
                JumpButton.IsEnabled = false;
                return;
            }

            ErrorBorder.Visibility = Visibility.Collapsed;
            JumpButton.IsEnabled = true;
        }

        private void JumpToPage(int page)
        {
            TargetPage = page;
            DialogResult = true;
            Close();
        }

        private void JumpButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeats ValidateInput's checks so that TargetPage is set only for an in-range page
            // that differs from the current one.
            if (int.TryParse(PageNumberTextBox.Text, out int page) &&
                page >= 1 && page <= TotalPages && page != CurrentPage)
            {
                JumpToPage(page);
            }
        }

        private void FirstPageButton_Click(object sender, RoutedEventArgs e)
        {
            JumpToPage(1);
        }

        private void MidPageButton_Click(object sender, RoutedEventArgs e)
        {
            int midPage = TotalPages / 2;
            JumpToPage(midPage);
        }

        private void LastPageButton_Click(object sender, RoutedEventArgs e)
        {
            JumpToPage(TotalPages);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
