/*
 * Shows the signed-in user's profile from a UserState: name, avatar, site, VIP badge and gradient,
 * ID, level, credits and statistics. LoadUserData fills the named controls from that state. It
 * runs once from the constructor and again after each successful refresh. The refresh handler
 * fetches fresh user info with the stored token, writes it into the same UserState, saves it
 * through UserStateManager and redraws. The caller learns the outcome from DialogResult: true
 * after a logout or an expired token, both of which clear the saved state, and false for a plain
 * close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using QuestCastingTool.TallaNex;

namespace QuestCastingTool.Windows
{
    public partial class UserDetailDialog : Window
    {
        /// <summary>
        /// The state this dialog renders and, on refresh, overwrites and saves.
        /// </summary>
        private readonly UserState _userState;

        public UserDetailDialog(UserState userState)
        {
            // InitializeComponent must run before LoadUserData, because it creates the named
            // controls that LoadUserData writes to.
            InitializeComponent();
            _userState = userState;
            LoadUserData();
        }

        private void LoadUserData()
        {
            // An exception outside the avatar block stops filling midway and is shown in a message
            // box, so later controls keep their earlier content.
            try
            {
                // 显示用户名
                UserDisplayName.Text = _userState.DisplayName ?? _userState.Username ?? "用户";

                // 加载头像
                if (!string.IsNullOrEmpty(_userState.Avatar))
                {
                    // A failure thrown while building the bitmap, such as a string that is not an
                    // absolute URI, falls back to the bundled default image.
                    try
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.UriSource = new Uri(_userState.Avatar);
                        // OnLoad reads the whole image into memory at load time rather than
                        // deferring reads.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        UserAvatar.ImageSource = bitmap;
                    }
                    catch
                    {
                        // 头像加载失败，使用默认头像
                        UserAvatar.ImageSource = new BitmapImage(new Uri("/assets/drawable/ic_login.png", UriKind.Relative));
                    }
                }
                else
                {
                    UserAvatar.ImageSource = new BitmapImage(new Uri("/assets/drawable/ic_login.png", UriKind.Relative));
                }

                // 设置当前站点
                CurrentSite.Text = "www." + (_userState.CurrentDomain ?? "ixdenex.com");

                // VIP等级和颜色
                if (_userState.LoginData?.Level?.Vip != null)
                {
                    // The badge colour comes from the VIP name through GetVipSolidBrush, and the
                    // gradient comes from the level code Lv through GetVipColors, so the two are
                    // chosen independently; for example, a name containing 年费 with Lv "vip0" gives
                    // a gold badge over a green gradient.
                    var vip = _userState.LoginData.Level.Vip;
                    // A null name shows the generic VIP label, but the badge still turns gray,
                    // because GetVipSolidBrush receives the raw null name.
                    var vipLevel = vip.Name ?? "VIP会员";
                    
                    UserVipLevel.Text = vipLevel;
                    
                    // 设置VIP徽章背景色
                    var vipSolidColor = GetVipSolidBrush(vip.Name);
                    VipBadgeDialog.Background = vipSolidColor;
                    VipIconDialog.Visibility = Visibility.Visible;
                    
                    // 设置VIP背景渐变色（只设置渐变，不设置动画）
                    var (colorStart, colorEnd) = GetVipColors(vip.Lv);
                    
                    // 直接设置渐变颜色
                    VipGradientStart.Color = colorStart;
                    VipGradientEnd.Color = colorEnd;

                    // VIP有效期
                    if (!string.IsNullOrEmpty(vip.Time))
                    {
                        // The expiry text is shown exactly as received, with no date parsing.
                        VipExpiry.Text = vip.Time;
                        VipExpiryRow.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        VipExpiryRow.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // Users without VIP data get a gray badge, and the icon and expiry row are
                    // hidden.
                    UserVipLevel.Text = "普通用户";
                    VipBadgeDialog.Background = new SolidColorBrush(Color.FromRgb(128, 128, 128));
                    VipIconDialog.Visibility = Visibility.Collapsed;
                    VipExpiryRow.Visibility = Visibility.Collapsed;
                }

                // 用户等级和积分
                if (_userState.LoginData != null)
                {
                    // 用户ID
                    UserId.Text = _userState.LoginData.Id ?? "-";
                    
                    // 等级
                    if (_userState.LoginData.Level?.Lv != null)
                    {
                        UserLevel.Text = _userState.LoginData.Level.Lv.Name ?? "-";
                    }
                    else
                    {
                        UserLevel.Text = "-";
                    }

                    // 积分
                    if (!string.IsNullOrEmpty(_userState.LoginData.Credit))
                    {
                        // Credits stay a string; an empty or null value hides the whole row
                        // instead of showing zero.
                        Credits.Text = _userState.LoginData.Credit;
                        CreditRow.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        CreditRow.Visibility = Visibility.Collapsed;
                    }

                    // 统计数据
                    if (_userState.LoginData.ExtendData != null)
                    {
                        var extendData = _userState.LoginData.ExtendData;
                        Popularity.Text = extendData.Popularity ?? "0";
                        // Followers is a nullable number, unlike the string counters, so it is
                        // defaulted to 0 and then converted to text.
                        Followers.Text = (extendData.Followers ?? 0).ToString();
                        CommentCount.Text = extendData.CommentCount ?? "0";
                        // The server's registration date takes priority; failing that, the local
                        // login time formatted as year-month-day is used, and "-" if that is also
                        // missing.
                        RegistrationDate.Text = extendData.RegistrationDate ?? _userState.LoginTime?.ToString("yyyy-MM-dd") ?? "-";
                    }
                    else
                    {
                        Popularity.Text = "0";
                        Followers.Text = "0";
                        CommentCount.Text = "0";
                        RegistrationDate.Text = _userState.LoginTime?.ToString("yyyy-MM-dd") ?? "-";
                    }

                    // StatsCard is only ever made visible here. When LoginData is null this whole
                    // block is skipped, so ID, level, credits and stats keep what they showed
                    // before.
                    StatsCard.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"加载用户数据失败:\n{ex.Message}", "错误", this);
            }
        }

        private (Color colorStart, Color colorEnd) GetVipColors(string vipLevel)
        {
            // Matching ignores case through ToLower, so "VIP2" gives gold. Any code not listed,
            // such as "vip3", and a null code both fall through to gray.
            return vipLevel?.ToLower() switch
            {
                "vip0" => (Color.FromRgb(139, 195, 74), Color.FromRgb(156, 204, 101)), // 绿色在上
                "vip1" or "vip2" => (Color.FromRgb(255, 183, 77), Color.FromRgb(255, 213, 79)), // 金色在上
                "vip5" => (Color.FromRgb(156, 39, 176), Color.FromRgb(186, 104, 200)), // 紫色在上
                _ => (Color.FromRgb(128, 128, 128), Color.FromRgb(158, 158, 158)) // 灰色在上
            };
        }

        private SolidColorBrush GetVipSolidBrush(string? vipName)
        {
            if (vipName == null || string.IsNullOrEmpty(vipName))
                return new SolidColorBrush(Color.FromRgb(128, 128, 128));
            // The checks run in order, so a name with both month and year keywords gets green. Any
            // other non-empty name falls through to blue.
            if (vipName.Contains("月费") || vipName.Contains("月会员"))
                return new SolidColorBrush(Color.FromRgb(76, 175, 80)); // 绿色
            if (vipName.Contains("年费") || vipName.Contains("年会员"))
                return new SolidColorBrush(Color.FromRgb(255, 193, 7)); // 金色
            if (vipName.Contains("终身") || vipName.Contains("永久"))
                return new SolidColorBrush(Color.FromRgb(156, 39, 176)); // 紫色
            return new SolidColorBrush(Color.FromRgb(33, 150, 243)); // 蓝色
        }

        /// <summary>
        /// The button is disabled for the duration of the request, so another click cannot start a
        /// second fetch while this one is pending.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button refreshButton)
                {
                    refreshButton.IsEnabled = false;
                    refreshButton.Content = "刷新中...";
                }
                
                // With no token, nothing is fetched and no message appears; the button is simply
                // restored below.
                if (!string.IsNullOrEmpty(_userState.Token))
                {
                    // A TokenExpiredException thrown by this call is handled by the first catch
                    // below.
                    var response = await TallaNexApiClient.GetUserInfo(_userState.Token);
                    // Both LoginData and the response's ExtendData must be present, or nothing is
                    // changed and an incomplete-data error is shown. Following and PostCount are
                    // copied and saved as well, though this dialog does not display them.
                    if (response.UserData != null)
                    {
                        // 检查UserData是否为空
                        if (_userState.LoginData != null && response.UserData.ExtendData != null)
                        {
                            // 更新用户数据
                            _userState.LoginData.ExtendData = new ExtendData
                            {
                                Popularity = response.UserData.ExtendData.Popularity,
                                Following = response.UserData.ExtendData.Following,
                                Followers = response.UserData.ExtendData.Followers,
                                PostCount = response.UserData.ExtendData.PostCount,
                                CommentCount = response.UserData.ExtendData.CommentCount,
                                RegistrationDate = response.UserData.ExtendData.RegistrationDate
                            };
                            
                            // 更新其他数据
                            _userState.DisplayName = response.UserData.Name;
                            // Name and avatar are overwritten with whatever the server returned,
                            // including null; LoadUserData then falls back to the username and the
                            // default image.
                            _userState.Avatar = response.UserData.Avatar;
                            
                            if (_userState.LoginData != null)
                            {
                                _userState.LoginData.DisplayName = response.UserData.Name;
                                _userState.LoginData.Avatar = response.UserData.Avatar;
                                _userState.LoginData.Credit = response.UserData.Credit;
                                
                                // Level is replaced only when the response carries Lv; otherwise
                                // the earlier level and VIP data remain. The level colour is set
                                // empty, while the VIP colour is copied from the response.
                                if (response.UserData.Lv != null)
                                {
                                    _userState.LoginData.Level = new UserLevel
                                    {
                                        Lv = response.UserData.Lv.Level != null ? new UserLevelDetail
                                        {
                                            Name = response.UserData.Lv.Level.Name,
                                            Color = ""
                                        } : null,
                                        Vip = response.UserData.Lv.Vip != null ? new VipDetail
                                        {
                                            Lv = response.UserData.Lv.Vip.Lv,
                                            Name = response.UserData.Lv.Vip.Name,
                                            Color = response.UserData.Lv.Vip.Color,
                                            Time = response.UserData.Lv.Vip.Time
                                        } : null
                                    };
                                }
                            }
                            
                            // The updated state is saved first, LoadUserData then redraws every
                            // control from it, and only then is success confirmed.
                            UserStateManager.SaveUserState(_userState);
                            LoadUserData();
                            ModernMessageBox.ShowInformation("用户信息已刷新！", "提示", this);
                        }
                        else
                        {
                            ModernMessageBox.ShowError("刷新失败：服务器未返回完整数据", "错误", this);
                        }
                    }
                    else
                    {
                        ModernMessageBox.ShowError("刷新失败：无法获取用户数据", "错误", this);
                    }
                }
                
                // Reached after success and after each error path that shows a message without
                // throwing, so the button is re-enabled in every case that does not throw.
                if (sender is Button refreshBtnEnd)
                {
                    refreshBtnEnd.IsEnabled = true;
                    refreshBtnEnd.Content = "刷新信息";
                }
            }
            catch (TokenExpiredException)
            {
                // An expired token clears the saved state and returns true, the same result as
                // logout, so the caller treats it as signed out. The button is not restored
                // because the window closes.
                ModernMessageBox.ShowError("登录已过期，请重新登录。", "错误", this);
                UserStateManager.ClearUserState();
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Only this catch restores the button after a failure; the expiry path above
                // leaves it disabled because the dialog closes.
                ModernMessageBox.ShowError($"刷新失败:\n{ex.Message}", "错误", this);
                
                if (sender is Button refreshButton)
                {
                    refreshButton.IsEnabled = true;
                    refreshButton.Content = "刷新信息";
                }
            }
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // The state is cleared only after the user confirms; declining leaves the dialog open
            // and unchanged.
            if (ModernMessageBox.ShowQuestion("确定要退出登录吗？", "确认", this))
            {
                UserStateManager.ClearUserState();
                ModernMessageBox.ShowSuccess("已退出登录", "提示", this);
                DialogResult = true; // 返回true表示退出登录
                Close();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller the user is still signed in.
            DialogResult = false;
            Close();
        }
    }
}
