/*
 * Login window that fills in saved credentials on open, keeps a masked and a plain-text password
 * box in step, and on submit calls the API client, builds a UserState from the response and
 * persists it. PerformLogin is the single path for both the button and the Enter key. It validates
 * input, disables the form during the request, and closes with a true dialog result only when the
 * response carries a non-empty token. Remembered passwords are stored encrypted with Windows DPAPI
 * for the current user and decrypted when the window loads.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuestCastingTool.TallaNex;

namespace QuestCastingTool.Windows
{
    public partial class TallaNexLoginWindow : Window
    {
        /// <summary>
        /// _isPasswordVisible selects which box holds the password being edited;
        /// _isUpdatingPassword is set while one box is written from the other, so the change
        /// handlers do not copy the value straight back.
        /// </summary>
        private bool _isPasswordVisible = false;
        private bool _isUpdatingPassword = false;

        public bool LoginSuccessful { get; private set; } = false;
        public TallaNex.LoginResponse? LoginData { get; private set; }

        public TallaNexLoginWindow()
        {
            InitializeComponent();
            LoadSavedCredentials();
        }

        private void LoadSavedCredentials()
        {
            // Any failure while reading or decrypting settings is swallowed, leaving the form with
            // whatever had been filled in before the exception.
            try
            {
                var savedUsername = UserStateManager.Instance.GetSetting("SavedUsername");
                var savedPassword = UserStateManager.Instance.GetSetting("SavedPassword");
                var savedDomain = UserStateManager.Instance.GetSetting("SavedDomain");

                // A saved username also ticks the remember box, even when no password is stored.
                if (!string.IsNullOrEmpty(savedUsername))
                {
                    UsernameTextBox.Text = savedUsername;
                    RememberPasswordCheckBox.IsChecked = true;
                }

                if (!string.IsNullOrEmpty(savedPassword))
                {
                    PasswordBox.Password = UnprotectPassword(savedPassword);
                }

                // Any other stored domain, including none, selects the default radio button.
                if (savedDomain == "vrmoo.vip")
                {
                    DomainVipRadio.IsChecked = true;
                }
                else
                {
                    DomainNetRadio.IsChecked = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private static string ProtectPassword(string password)
        {
            // Uses DPAPI with CurrentUser scope and no extra entropy, so the Base64 result can be
            // decrypted only under the same Windows user account.
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Reverses ProtectPassword; a value that is not Base64, or that fails decryption, is
        /// returned unchanged and shown as the password text.
        /// </summary>
        private static string UnprotectPassword(string stored)
        {
            try
            {
                var data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            await PerformLogin();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                PerformLogin();
            }
        }

        private void TogglePasswordButton_Click(object sender, RoutedEventArgs e)
        {
            _isPasswordVisible = !_isPasswordVisible;

            if (_isPasswordVisible)
            {
                _isUpdatingPassword = true;
                // The copy happens under the guard so TextChanged on the plain box does not write
                // back into the masked box.
                PasswordTextBox.Text = PasswordBox.Password;
                _isUpdatingPassword = false;

                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordTextBox.Visibility = Visibility.Visible;
                PasswordVisibilityIcon.Text = "🙈";

                PasswordTextBox.Focus();
                // Puts the caret at the end of the revealed text instead of at its start.
                PasswordTextBox.SelectionStart = PasswordTextBox.Text.Length;
            }
            else
            {
                _isUpdatingPassword = true;
                PasswordBox.Password = PasswordTextBox.Text;
                _isUpdatingPassword = false;

                PasswordTextBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                PasswordVisibilityIcon.Text = "👁";

                PasswordBox.Focus();
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Mirrors typing only while the plain box is shown; when it is hidden, the toggle
            // copies the value across on the way back.
            if (!_isUpdatingPassword && _isPasswordVisible)
            {
                _isUpdatingPassword = true;
                PasswordTextBox.Text = PasswordBox.Password;
                _isUpdatingPassword = false;
            }
        }

        private void PasswordTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_isUpdatingPassword && _isPasswordVisible)
            {
                _isUpdatingPassword = true;
                PasswordBox.Password = PasswordTextBox.Text;
                _isUpdatingPassword = false;
            }
        }

        private async Task PerformLogin()
        {
            var username = UsernameTextBox.Text.Trim();
            // Reads whichever box is currently visible, since that is the one the user has been
            // editing.
            var password = _isPasswordVisible ? PasswordTextBox.Text : PasswordBox.Password;
            var rememberPassword = RememberPasswordCheckBox.IsChecked ?? false;
            var domain = DomainVipRadio.IsChecked == true ? "vrmoo.vip" : "vrmoo.net";

            if (string.IsNullOrEmpty(username))
            {
                ShowError("请输入用户名或邮箱");
                return;
            }

            if (string.IsNullOrEmpty(password))
            {
                ShowError("请输入密码");
                return;
            }

            try
            {
                ShowLoading(true);
                HideError();

                // The chosen domain is handed to the client ahead of the login call, and the same
                // value is stored in CurrentDomain and, when remembered, in SavedDomain.
                TallaNexApiClient.SwitchDomain(domain);
                var loginResponse = await TallaNexApiClient.Login(username, password);

                // A null response or an empty token counts as failure and keeps the window open
                // for another attempt.
                if (loginResponse != null && !string.IsNullOrEmpty(loginResponse.Token))
                {
                    // Username doubles as Email in LoginData, and the level color is set to an
                    // empty string. Nested level objects are built only when their source parts
                    // are non-null. ExtendData counts prefer the nested values and fall back to
                    // the top-level response fields.
                    var userState = new UserState
                    {
                        IsLoggedIn = true,
                        Token = loginResponse.Token,
                        Username = username,
                        DisplayName = loginResponse.Name,
                        Avatar = loginResponse.Avatar,
                        LoginData = new LoginData
                        {
                            Token = loginResponse.Token,
                            DisplayName = loginResponse.Name,
                            Email = username,
                            NiceName = loginResponse.Name,
                            Avatar = loginResponse.Avatar,
                            Id = loginResponse.Id,
                            Level = loginResponse.Lv != null ? new UserLevel
                            {
                                Lv = loginResponse.Lv.Level != null ? new UserLevelDetail { Name = loginResponse.Lv.Level.Name, Color = "" } : null,
                                Vip = loginResponse.Lv.Vip != null ? new VipDetail
                                {
                                    Lv = loginResponse.Lv.Vip.Lv,
                                    Name = loginResponse.Lv.Vip.Name,
                                    Color = loginResponse.Lv.Vip.Color,
                                    Time = loginResponse.Lv.Vip.Time
                                } : null
                            } : null,
                            Credit = loginResponse.Credit,
                            ExtendData = new ExtendData
                            {
                                Popularity = loginResponse.ExtendData?.Popularity,
                                Following = loginResponse.ExtendData?.Following ?? loginResponse.Following,
                                Followers = loginResponse.ExtendData?.Followers ?? loginResponse.Followers,
                                PostCount = loginResponse.ExtendData?.PostCount ?? loginResponse.PostCount,
                                CommentCount = loginResponse.ExtendData?.CommentCount ?? loginResponse.CommentCount,
                                RegistrationDate = loginResponse.ExtendData?.RegistrationDate
                            }
                        },
                        LoginTime = DateTime.Now,
                        CurrentDomain = domain
                    };

                    // The session is saved before the remembered-credential settings, and both
                    // happen before the success message and the close.
                    UserStateManager.SaveUserState(userState);

                    if (rememberPassword)
                    {
                        UserStateManager.Instance.SaveSetting("SavedUsername", username);
                        UserStateManager.Instance.SaveSetting("SavedPassword", ProtectPassword(password));
                        UserStateManager.Instance.SaveSetting("SavedDomain", domain);
                    }
                    else
                    {
                        // Unchecking remember clears only the password; username and domain stay
                        // stored, so the next open still fills in the username and ticks the box.
                        UserStateManager.Instance.SaveSetting("SavedPassword", "");
                    }

                    LoginSuccessful = true;
                    LoginData = loginResponse;
                    // Loading is hidden before the modal success message so the overlay is gone
                    // while that message is shown.
                    ShowLoading(false);
                    ModernMessageBox.ShowSuccess($"登录成功！\n欢迎回来，{loginResponse.Name}", "成功", this);
                    DialogResult = true;
                    Close();
                }
                else
                {
                    ShowError("登录失败：服务器返回无效数据");
                    ShowLoading(false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the client show their message to the user, and the form is
                // re-enabled for another try.
                ShowError($"登录失败：{ex.Message}");
                ShowLoading(false);
            }
        }

        /// <summary>
        /// Disables the login button and the inputs, but not Cancel, while the overlay is shown, so
        /// the form cannot be resubmitted mid-request.
        /// </summary>
        private void ShowLoading(bool show)
        {
            LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            LoginButton.IsEnabled = !show;
            UsernameTextBox.IsEnabled = !show;
            PasswordBox.IsEnabled = !show;
            PasswordTextBox.IsEnabled = !show;
            TogglePasswordButton.IsEnabled = !show;
            DomainNetRadio.IsEnabled = !show;
            DomainVipRadio.IsEnabled = !show;
            RememberPasswordCheckBox.IsEnabled = !show;
        }

        private void ShowError(string message)
        {
            // Strips anything shaped like an HTML tag with a non-greedy match, so "<b>Bad</b>
            // password" becomes "Bad password".
            ModernMessageBox.ShowError(Regex.Replace(message, "<.*?>", string.Empty), "登录错误", this);
        }

        private void HideError()
        {
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
