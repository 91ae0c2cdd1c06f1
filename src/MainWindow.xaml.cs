/*
 * Main window code-behind: it shows the connected headset, the signed-in account and its
 * membership tier, and switches a content frame between pages that are built on demand and then
 * reused. The Loaded handler runs a fixed order of steps: it restores the saved user state and
 * theme, shows the device page, runs one device check, starts a 5-second device poll and a
 * 30-second membership poll, and starts a delayed update check without awaiting it. The polls and
 * handlers share the current device and user-state fields, and re-entry flags keep two checks of
 * one kind from overlapping. Closing the window normally hides it to a tray icon, and only
 * ExitApplication lets the close finish and shuts the application down.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuestCastingTool.Pages;
using QuestCastingTool.Windows;

namespace QuestCastingTool
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and passed to every device page, so all pages share one
        /// helper. NavButton_Checked also treats a null value here as a sign that construction has
        /// not finished.
        /// </summary>
        private readonly AdbHelper _adbHelper;
        /// <summary>
        /// Last result of CheckDeviceConnection, or null when no device was found or the check
        /// failed. It is exposed through CurrentDevice, and its presence and Serial are compared to
        /// decide whether DeviceStatusChanged fires.
        /// </summary>
        private DeviceInfo _currentDevice;
        /// <summary>
        /// In-memory copy of the stored user state. It is reloaded from UserStateManager after
        /// logins and dialogs, set to null on logout or token expiry, and read by UpdateUserUI and
        /// the VIP access check.
        /// </summary>
        private UserState _currentUserState;
        /// <summary>
        /// Tray icon, created hidden in the constructor and shown only while the window is hidden.
        /// It is disposed and set to null by ExitApplication or OnClosed, so every use checks it
        /// for null.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// Set only by ExitApplication. It tells MainWindow_Closing to let the close go ahead
        /// instead of cancelling it and hiding to the tray.
        /// </summary>
        private bool _isRealClosing = false;

        /// <summary>
        /// Native call used to free the icon handle that Bitmap.GetHicon allocates in
        /// LoadTrayIconFromPng, once the icon has been cloned.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Polls the device every 5 seconds on the UI thread. It is created in
        /// StartDeviceMonitoring and stopped and cleared in OnClosed.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _deviceMonitorTimer;
        /// <summary>
        /// Re-entry guard for CheckDeviceConnection. A timer tick or refresh click that arrives
        /// while an earlier check is still awaiting the helper returns at once.
        /// </summary>
        private bool _isCheckingDevice;
        /// <summary>
        /// Polls the account's membership every 30 seconds. It is stopped and cleared in OnClosed.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _vipStatusMonitorTimer;
        /// <summary>
        /// Re-entry guard for CheckVipStatusInBackground. It is reset in a finally block so that a
        /// failed request never leaves polling blocked.
        /// </summary>
        private bool _isCheckingVipStatus;
        /// <summary>
        /// Page cache: each field stays null until its page is first shown, and is then reused so
        /// that page state survives switching tabs. The settings page is also created by the
        /// startup update check if no tab has built it yet.
        /// </summary>
        private DeviceInfoPage _deviceInfoPage;
        private SystemStatusPage _systemStatusPage;
        private AppsManagePage _appsManagePage;
        private InstallAppPage _installAppPage;
        private DownloadManagePage _downloadManagePage;
        private TallaNexStorePage _tallaNexStorePage;
        private FileManagePage _fileManagePage;
        private AdbCommandPage _adbCommandPage;
        private SettingsPage _settingsPage;

        /// <summary>
        /// Raised from CheckDeviceConnection's finally block whenever the device appears,
        /// disappears or changes Serial, so listeners see both successful and failed checks.
        /// </summary>
        public event EventHandler DeviceStatusChanged;

        /// <summary>
        /// The handlers are wired before the window is shown, and the tray icon is built here but
        /// stays hidden. _adbHelper is assigned only after InitializeComponent, so any navigation
        /// Checked events raised while the XAML loads still see it as null and are skipped.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _adbHelper = new AdbHelper();
            
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            Activated += MainWindow_Activated;
            
            // 启用子像素渲染，提高文字清晰度
            UseLayoutRounding = true;
            // Display formatting snaps glyphs to the pixel grid. Together with layout rounding it
            // keeps text from blurring at fractional positions.
            System.Windows.Media.TextOptions.SetTextFormattingMode(this, System.Windows.Media.TextFormattingMode.Display);
            
            // 设置窗口图标
            SetWindowIcon();
            
            // 初始化系统托盘图标
            InitializeNotifyIcon();
        }

        /// <summary>
        /// Loads the .ico beside the executable into the window icon. If the file is missing or
        /// decoding throws, the default icon stays in place.
        /// </summary>
        private void SetWindowIcon()
        {
            try
            {
                var iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "ico", "favicon.ico");
                if (System.IO.File.Exists(iconPath))
                {
                    var iconUri = new Uri(iconPath, UriKind.Absolute);
                    var iconBitmap = new System.Windows.Media.Imaging.BitmapImage();
                    iconBitmap.BeginInit();
                    iconBitmap.UriSource = iconUri;
                    // OnLoad decodes the whole file during EndInit, so the image no longer depends
                    // on the file afterwards. Freeze then makes the bitmap immutable before it is
                    // assigned.
                    iconBitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    iconBitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat;
                    iconBitmap.EndInit();
                    iconBitmap.Freeze();
                    this.Icon = iconBitmap;
                }
            }
            catch (Exception)
            {
                // 静默失败，使用默认图标
            }
        }

        /// <summary>
        /// Runs each time the window gains focus, so a login or logout done in another dialog or
        /// process shows up in the panel.
        /// </summary>
        private void MainWindow_Activated(object sender, EventArgs e)
        {
            // 仅在窗口激活时检查状态变化，添加节流
            try
            {
                var newState = UserStateManager.LoadUserState();
                // Parsed as (old != null) != (new != null): the UI refreshes only when a stored
                // state appears or disappears, or when the username changes. A change that affects
                // only the membership tier is left to the 30-second poll.
                if (_currentUserState != null != (newState != null) || 
                    _currentUserState?.Username != newState?.Username)
                {
                    _currentUserState = newState;
                    UpdateUserUI();
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
        }

        /// <summary>
        /// async void, because it is an event handler. Any exception thrown before the first await,
        /// or by the awaited device check, lands in the catch below and is shown as one error
        /// dialog.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // 加载用户状态
                LoadUserState();
                
                // 加载主题
                LoadTheme();

                // 初始化页面
                if (ContentFrame != null && _adbHelper != null)
                {
                    // The device page is shown before the first device check completes. The call
                    // to CheckForUpdatesOnStartup further down is not awaited, so its 3-second
                    // delay does not hold up the rest of this handler.
                    _deviceInfoPage = new Pages.DeviceInfoPage(_adbHelper, this);
                    ContentFrame.Navigate(_deviceInfoPage);
                }
                
                // 初始化导航栏图标颜色
                UpdateNavIconColors();
                
                // 检查设备连接
                await CheckDeviceConnection();
                
                // 启动设备监测定时器
                StartDeviceMonitoring();
                
                // 启动VIP状态监测定时器
                StartVipStatusMonitoring();
                
                // 检查软件更新（3秒后检查）
                CheckForUpdatesOnStartup();
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"初始化失败:\n{ex.Message}", "错误", this);
            }
        }
        
        /// <summary>
        /// 程序启动时检查软件更新
        /// </summary>
        private async Task CheckForUpdatesOnStartup()
        {
            // Errors are swallowed here, so a failed update check never reaches the Loaded
            // handler's error dialog.
            try
            {
                // 延迟3秒后再检查更新，避免影响启动速度
                await Task.Delay(3000);
                
                // 确保设置页面已初始化
                if (_settingsPage == null)
                {
                    // Builds the settings page early if no tab has built it yet. The same instance
                    // is then cached, and the Settings tab reuses it later.
                    _settingsPage = new SettingsPage(UserStateManager.Instance);
                }
                
                // 检查更新
                await _settingsPage.CheckForUpdates(silent: false, showNoUpdateMessage: false);
            }
            catch (Exception)
            {
                // 静默失败，不影响用户使用
            }
        }

        private void StartDeviceMonitoring()
        {
            // DispatcherTimer ticks on the UI thread. The status controls touched by
            // CheckDeviceConnection therefore need no marshalling.
            _deviceMonitorTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5) // 每5秒检测一次设备
            };
            // Background mode keeps the loading bar hidden and leaves the status text alone on
            // timeouts and general errors. Overlapping ticks are dropped by _isCheckingDevice.
            _deviceMonitorTimer.Tick += async (s, e) => await CheckDeviceConnection(isBackgroundCheck: true);
            _deviceMonitorTimer.Start();
        }

        /// <summary>
        /// Stopping the timer and dropping the reference means later ticks cannot run against a
        /// closed window.
        /// </summary>
        private void StopDeviceMonitoring()
        {
            if (_deviceMonitorTimer != null)
            {
                _deviceMonitorTimer.Stop();
                _deviceMonitorTimer = null;
            }
        }

        private void StartVipStatusMonitoring()
        {
            // A 30-second interval. Each tick calls the account API only while a user with a token
            // is signed in.
            _vipStatusMonitorTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30) // 每30秒检测一次VIP状态
            };
            _vipStatusMonitorTimer.Tick += async (s, e) => await CheckVipStatusInBackground();
            _vipStatusMonitorTimer.Start();
        }

        private void StopVipStatusMonitoring()
        {
            if (_vipStatusMonitorTimer != null)
            {
                _vipStatusMonitorTimer.Stop();
                _vipStatusMonitorTimer = null;
            }
        }

        /// <summary>
        /// 后台检测用户VIP状态
        /// </summary>
        private async Task CheckVipStatusInBackground()
        {
            // Skips the tick if the previous request is still pending, or if there is no signed-in
            // user with a token to send.
            if (_isCheckingVipStatus)
                return;

            if (_currentUserState == null || !_currentUserState.IsLoggedIn || string.IsNullOrEmpty(_currentUserState.Token))
                return;

            try
            {
                // The flag is set inside the try, so the finally block always clears it, even when
                // the request throws.
                _isCheckingVipStatus = true;

                // 调用API获取最新的用户信息
                var userInfo = await TallaNex.TallaNexApiClient.GetUserInfo(_currentUserState.Token);

                // A null response or missing UserData counts as no information, and the stored
                // state is left untouched.
                if (userInfo != null && userInfo.UserData != null)
                {
                    // A tier counts as VIP when its name is present and differs from the
                    // regular-user name. Example: old name null and new name "年会员" gives oldIsVip
                    // false and newIsVip true, which leads to the upgrade message.
                    var oldVip = _currentUserState.LoginData?.Level?.Vip;
                    var newVip = userInfo.UserData.Lv?.Vip;

                    // 检查VIP状态是否有变化
                    bool oldIsVip = oldVip != null && 
                                   !string.IsNullOrEmpty(oldVip.Name) && 
                                   oldVip.Name != "普通用户";
                    bool newIsVip = newVip != null && 
                                   !string.IsNullOrEmpty(newVip.Name) && 
                                   newVip.Name != "普通用户";

                    // 如果VIP状态发生变化
                    if (oldIsVip != newIsVip || (oldVip?.Name != newVip?.Name))
                    {
                        // 更新用户状态
                        if (_currentUserState.LoginData != null && _currentUserState.LoginData.Level != null)
                        {
                            // Copies the fields into a fresh VipDetail rather than keeping the
                            // response object. The copy happens only when the stored LoginData and
                            // Level exist; otherwise the saved state keeps its old tier while the
                            // UI refresh and messages still run.
                            _currentUserState.LoginData.Level.Vip = newVip != null ? new VipDetail 
                            { 
                                Lv = newVip.Lv,
                                Name = newVip.Name,
                                Color = newVip.Color,
                                Time = newVip.Time
                            } : null;
                        }

                        // 保存更新后的用户状态
                        UserStateManager.SaveUserState(_currentUserState);

                        // 在UI线程更新界面
                        await Dispatcher.InvokeAsync(() =>
                        {
                            // Runs after the state has been saved, so UpdateUserUI draws the badge
                            // and gradient for the new tier before the message box appears. Only
                            // one of the three messages is shown, chosen in order: upgrade,
                            // expiry, then name change.
                            UpdateUserUI();

                            // 显示VIP状态变更通知
                            if (!oldIsVip && newIsVip)
                            {
                                // 从非VIP变为VIP
                                ModernMessageBox.ShowSuccess(
                                    $"恭喜！您已成为 {newVip?.Name}\n现在可以使用【内存状态】和【应用管理】功能了！",
                                    "VIP状态更新",
                                    this);
                            }
                            else if (oldIsVip && !newIsVip)
                            {
                                // 从VIP变为非VIP
                                ModernMessageBox.ShowWarning(
                                    "您的VIP会员已到期\n【内存状态】和【应用管理】功能已被限制",
                                    "VIP状态更新",
                                    this);
                            }
                            else if (oldVip?.Name != newVip?.Name)
                            {
                                // VIP等级变更
                                ModernMessageBox.ShowSuccess(
                                    $"您的会员等级已更新为：{newVip?.Name}",
                                    "VIP状态更新",
                                    this);
                            }
                        });
                    }
                }
            }
            catch (TallaNex.TokenExpiredException)
            {
                // Token已过期，清除用户状态
                _currentUserState = null;
                // An expired token ends the session: the memory copy and the stored state are both
                // cleared, so the next tick returns early and the panel falls back to the login
                // prompt.
                UserStateManager.ClearUserState();
                
                await Dispatcher.InvokeAsync(() =>
                {
                    UpdateUserUI();
                    ModernMessageBox.ShowWarning(
                        "登录已过期，请重新登录",
                        "提示",
                        this);
                });
            }
            catch (Exception ex)
            {
                // 静默失败，不影响用户使用
                System.Diagnostics.Debug.WriteLine($"VIP状态检测失败: {ex.Message}");
            }
            finally
            {
                // Cleared on every path: success, token expiry and general failure.
                _isCheckingVipStatus = false;
            }
        }

        /// <summary>
        /// Any stored value other than "Dark", including a missing one, gives the light theme.
        /// </summary>
        private void LoadTheme()
        {
            bool isDark = UserStateManager.Instance.GetSetting("Theme") == "Dark";
            // Sets the theme application-wide through ModernWpf. UpdateThemeButtonUI then syncs
            // the button's icon and label.
            ModernWpf.ThemeManager.Current.ApplicationTheme = isDark ? ModernWpf.ApplicationTheme.Dark : ModernWpf.ApplicationTheme.Light;
            
            UpdateThemeButtonUI(isDark);
        }

        /// <summary>
        /// Fades the icon and label to 0 over 150 ms, swaps their content in the Completed
        /// callback, then fades them back in over 150 ms. The content changes while both are
        /// invisible.
        /// </summary>
        private void UpdateThemeButtonUI(bool isDark)
        {
            // 切换图标
            string iconPath = isDark ? "/assets/drawable/night.png" : "/assets/drawable/day.png";
            
            // 添加图标切换动画
            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(150)
            };
            // Runs once the fade-out clock finishes. The iconPath and isDark values it uses were
            // captured when this call started.
            fadeOut.Completed += (s, args) =>
            {
                ThemeIcon.Source = iconPath;
                ThemeText.Text = isDark ? "深色模式" : "浅色模式";
                
                // 淡入新图标
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(150)
                };
                // One animation object drives both elements, so the icon and label fade in
                // together.
                ThemeIcon.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                ThemeText.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            };
            
            ThemeIcon.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            ThemeText.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Reads the saved state and draws the panel once at startup. Later refreshes go through
        /// the Activated handler, the dialogs and the VIP poll.
        /// </summary>
        private void LoadUserState()
        {
            _currentUserState = UserStateManager.LoadUserState();
            UpdateUserUI();
        }

        /// <summary>
        /// Draws the user panel entirely from _currentUserState. A null state or one that is not
        /// logged in shows the login prompt; otherwise the name, tier badge, background and avatar
        /// are filled in.
        /// </summary>
        private void UpdateUserUI()
        {
            // The display name falls back to the username and then to a fixed label, so a
            // logged-in state with neither value still shows text.
            if (_currentUserState != null && _currentUserState.IsLoggedIn)
            {
                // 显示用户信息
                LoginPrompt.Visibility = Visibility.Collapsed;
                UserInfo.Visibility = Visibility.Visible;

                // 设置用户名
                UserDisplayName.Text = _currentUserState.DisplayName ?? _currentUserState.Username ?? "用户";

                // 设置VIP等级和颜色
                if (_currentUserState.LoginData?.Level?.Vip != null)
                {
                    // Both the badge brush and the panel gradient are chosen from keywords in the
                    // tier name, using the same order in each helper.
                    var vip = _currentUserState.LoginData.Level.Vip;
                    UserVipLevel.Text = vip.Name ?? "VIP会员";

                    // 设置VIP徽章颜色
                    var vipBrush = GetVipSolidBrush(vip.Name);
                    VipBadge.Background = vipBrush;
                    VipBadge.Visibility = Visibility.Visible;
                    VipIcon.Visibility = Visibility.Visible;

                    // 设置用户面板背景色（VIP主题色渐变）
                    var gradientBrush = GetVipGradientBrush(vip.Name);
                    UserPanelBorder.Background = gradientBrush;
                }
                else
                {
                    // 统一显示为"普通用户"
                    UserVipLevel.Text = "普通用户";
                    // Without a VIP record the badge still shows, with a fixed grey brush and the
                    // VIP icon hidden. The panel background reverts to the theme resource, so it
                    // follows light and dark themes.
                    VipBadge.Background = new SolidColorBrush(Color.FromRgb(128, 128, 128));
                    VipBadge.Visibility = Visibility.Visible; // 显示普通用户徽章
                    VipIcon.Visibility = Visibility.Collapsed;
                    UserPanelBorder.Background = (Brush)FindResource("SystemControlBackgroundListLowBrush");
                }

                // 设置头像
                if (!string.IsNullOrEmpty(_currentUserState.Avatar))
                {
                    // A malformed avatar string makes the Uri constructor throw. The catch then
                    // shows the bundled login image instead.
                    try
                    {
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        // An absolute URI is required; a relative string throws and lands in the
                        // fallback.
                        bitmap.UriSource = new Uri(_currentUserState.Avatar);
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        UserAvatarBrush.ImageSource = bitmap;
                    }
                    catch
                    {
                        UserAvatarBrush.ImageSource = new System.Windows.Media.Imaging.BitmapImage(
                            new Uri("/assets/drawable/ic_login.png", UriKind.Relative));
                    }
                }
                else
                {
                    UserAvatarBrush.ImageSource = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("/assets/drawable/ic_login.png", UriKind.Relative));
                }
            }
            else
            {
                // 显示登录提示
                LoginPrompt.Visibility = Visibility.Visible;
                UserInfo.Visibility = Visibility.Collapsed;
                // The theme resource is looked up again on every refresh, so the background also
                // resets after a logout.
                UserPanelBorder.Background = (Brush)FindResource("SystemControlBackgroundListLowBrush");
            }
        }

        /// <summary>
        /// Keyword checks run in order: monthly words, then yearly, then lifetime, and the first
        /// match wins. A null or empty name gives grey, and any other name gets the last colour.
        /// </summary>
        private System.Windows.Media.SolidColorBrush GetVipSolidBrush(string vipName)
        {
            if (string.IsNullOrEmpty(vipName))
                return new System.Windows.Media.SolidColorBrush(Color.FromRgb(128, 128, 128));

            // 根据VIP名称返回对应的颜色
            if (vipName.Contains("月费") || vipName.Contains("月会员"))
                return new System.Windows.Media.SolidColorBrush(Color.FromRgb(76, 175, 80));
            if (vipName.Contains("年费") || vipName.Contains("年会员"))
                return new System.Windows.Media.SolidColorBrush(Color.FromRgb(255, 193, 7));
            if (vipName.Contains("终身") || vipName.Contains("永久"))
                return new System.Windows.Media.SolidColorBrush(Color.FromRgb(156, 39, 176));

            return new System.Windows.Media.SolidColorBrush(Color.FromRgb(33, 150, 243));
        }

        /// <summary>
        /// Diagonal gradient from the top-left to the bottom-right corner. Its first stop uses the
        /// same colour that GetVipSolidBrush returns for that tier, so the badge and panel match.
        /// </summary>
        private System.Windows.Media.LinearGradientBrush GetVipGradientBrush(string vipName)
        {
            var gradient = new System.Windows.Media.LinearGradientBrush();
            gradient.StartPoint = new Point(0, 0);
            gradient.EndPoint = new Point(1, 1);

            // The same keyword order as GetVipSolidBrush keeps each tier's badge and panel in
            // step.
            if (string.IsNullOrEmpty(vipName))
            {
                // 默认普通用户浅灰色渐变
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(158, 158, 158), 0));
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(189, 189, 189), 1));
            }
            else if (vipName.Contains("月费") || vipName.Contains("月会员"))
            {
                // 月会员绿色渐变
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(76, 175, 80), 0));
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(139, 195, 74), 1));
            }
            else if (vipName.Contains("年费") || vipName.Contains("年会员"))
            {
                // 年会员金色渐变
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(255, 193, 7), 0));
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(255, 235, 59), 1));
            }
            else if (vipName.Contains("终身") || vipName.Contains("永久"))
            {
                // 终身会员紫色渐变
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(156, 39, 176), 0));
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(186, 104, 200), 1));
            }
            else
            {
                // 高级会员天蓝色渐变
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(33, 150, 243), 0));
                gradient.GradientStops.Add(new GradientStop(Color.FromRgb(100, 181, 246), 1));
            }

            return gradient;
        }

        /// <summary>
        /// One click target for both states: a logged-in user gets the detail dialog, and anyone
        /// else gets the login window.
        /// </summary>
        private void UserPanel_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_currentUserState != null && _currentUserState.IsLoggedIn)
            {
                // 已登录，显示个人信息窗口
                try
                {
                    var detailDialog = new UserDetailDialog(_currentUserState);
                    detailDialog.Owner = this;
                    // ShowDialog blocks until the dialog closes. Its true result means logout, so
                    // only the memory copy is cleared here.
                    var result = detailDialog.ShowDialog();

                    // 如果用户选择注销，窗口返回true
                    if (result == true)
                    {
                        // 注销成功
                        _currentUserState = null;
                        // Any other result may still hide profile edits made in the dialog, so the
                        // else branch reloads from storage rather than keeping the old object.
                        UpdateUserUI();
                    }
                    else
                    {
                        // 刷新用户信息（可能更新了头像或昵称）
                        _currentUserState = UserStateManager.LoadUserState();
                        UpdateUserUI();
                    }
                }
                catch (Exception ex)
                {
                    ModernMessageBox.ShowError($"显示用户信息失败:\n{ex.Message}",
                        "错误",
                        this);
                }
            }
            else
            {
                // 未登录，显示登录窗口
                var loginWindow = new TallaNexLoginWindow();
                loginWindow.Owner = this;
                // The state is reloaded only if the dialog returned true and also reported
                // LoginSuccessful.
                var result = loginWindow.ShowDialog();

                // 如果登录成功，直接使用已保存的用户状态
                if (result == true && loginWindow.LoginSuccessful)
                {
                    _currentUserState = UserStateManager.LoadUserState();
                    UpdateUserUI();
                }
            }
        }

        /// <summary>
        /// Queries the helper once and maps the outcome onto StatusText, StatusIndicator and the
        /// refresh button. Every branch compares the current text first and writes only when the
        /// state has changed, so a 5-second poll with no change leaves the UI alone.
        /// </summary>
        private async Task CheckDeviceConnection(bool isBackgroundCheck = false)
        {
            // 防止并发检测
            if (_isCheckingDevice)
                return;

            // Set before the first await. A timer tick that arrives while GetDeviceInfo is pending
            // sees the flag and returns.
            _isCheckingDevice = true;

            // 记录之前的设备状态
            var previousDevice = _currentDevice;

            // The indeterminate loading bar appears only for a foreground check when no device was
            // known and the bar is not already visible, i.e. the first check or a manual refresh
            // after a disconnect.
            try
            {
                // 只在非静默检测且需要显示状态变化时更新界面
                if (!isBackgroundCheck && (previousDevice == null &&
                    GlobalLoadingBar.Visibility == Visibility.Collapsed))
                {
                    // 显示全局加载条
                    GlobalLoadingBar.IsIndeterminate = true;
                    GlobalLoadingBar.Visibility = Visibility.Visible;

                    StatusText.Text = "检测中...";
                    StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(128, 128, 128));

                    // 隐藏刷新按钮
                    if (RefreshDeviceButton != null)
                        RefreshDeviceButton.Visibility = Visibility.Collapsed;
                }


                // Replaces the cached device. Every catch below also sets it to null, so any
                // failure counts as "no device" for the change event.
                _currentDevice = await _adbHelper.GetDeviceInfo();

                if (_currentDevice != null)
                {
                    // 显示型号和连接类型
                    var connectionType = _currentDevice.IsWireless ? "无线" : "USB";
                    // Example: a wireless device whose Model is null shows "Quest (无线)". The same
                    // string is compared with the current text, so an unchanged device causes no
                    // redraw.
                    var deviceText = $"{_currentDevice.Model ?? "Quest"} ({connectionType})";

                    // 只有状态发生变化时才更新UI
                    if (StatusText.Text != deviceText)
                    {
                        StatusText.Text = deviceText;
                        StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(16, 124, 16));

                        // 隐藏刷新按钮
                        if (RefreshDeviceButton != null)
                            RefreshDeviceButton.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    // 只有状态发生变化时才更新UI
                    if (StatusText.Text != "未连接")
                    {
                        // A null result with no exception is the plain "not connected" state. The
                        // refresh button is shown only here and in the error branches.
                        StatusText.Text = "未连接";
                        StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(232, 17, 35));

                        // 显示刷新按钮
                        if (RefreshDeviceButton != null)
                            RefreshDeviceButton.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (DeviceDisconnectedException)
            {
                // 设备断开连接
                if (StatusText.Text != "设备已断开")
                {
                    // Unlike the timeout and general-error branches, a disconnect updates the UI
                    // during background polls as well.
                    StatusText.Text = "设备已断开";
                    StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(255, 140, 0));

                    // 显示刷新按钮
                    if (RefreshDeviceButton != null)
                        RefreshDeviceButton.Visibility = Visibility.Visible;
                }
                // Cleared outside the if block, so the device reference is dropped even when the
                // text already showed the disconnect.
                _currentDevice = null;
            }
            catch (TimeoutException)
            {
                // 连接超时，只在非静默检测时更新UI
                if (!isBackgroundCheck && StatusText.Text != "连接超时")
                {
                    // In background mode a timeout leaves the previous text on screen, but the
                    // device is still cleared below, so the change event can fire without a
                    // visible change.
                    StatusText.Text = "连接超时";
                    StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(255, 140, 0));

                    // 显示刷新按钮
                    if (RefreshDeviceButton != null)
                        RefreshDeviceButton.Visibility = Visibility.Visible;
                }
                _currentDevice = null;
            }
            catch (Exception ex)
            {
                // 其他错误，只在非静默检测时更新UI
                if (!isBackgroundCheck && StatusText.Text != "检测错误")
                {
                    // The message is written to debug output only when the UI is updated, so
                    // repeated background failures add nothing to the log.
                    System.Diagnostics.Debug.WriteLine($"设备检测错误: {ex.Message}");
                    StatusText.Text = "检测错误";
                    StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(232, 17, 35));

                    // 显示刷新按钮
                    if (RefreshDeviceButton != null)
                        RefreshDeviceButton.Visibility = Visibility.Visible;
                }
                _currentDevice = null;
            }
            finally
            {
                // 隐藏全局加载条
                if (GlobalLoadingBar.Visibility == Visibility.Visible)
                {
                    // Checked in finally, so the bar never stays visible after a failed check.
                    GlobalLoadingBar.IsIndeterminate = false;
                    GlobalLoadingBar.Visibility = Visibility.Collapsed;
                }

                // 如果设备状态发生变化，触发事件
                if ((previousDevice == null) != (_currentDevice == null) ||
                    (previousDevice?.Serial != _currentDevice?.Serial))
                {
                    // Example: previous Serial "A" and current null counts as a change, as does
                    // "A" to "B". Two checks that both return no device do not raise the event.
                    DeviceStatusChanged?.Invoke(this, EventArgs.Empty);
                }

                // Cleared last, so listeners run while the guard is still set, and a check they
                // start themselves returns at once.
                _isCheckingDevice = false;
            }
        }


        /// <summary>
        /// The button is disabled for the whole check, so repeated clicks cannot queue checks. It
        /// stays enabled-off until the awaited check returns.
        /// </summary>
        private async void RefreshDevice_Click(object sender, RoutedEventArgs e)
        {
            // 禁用按钮避免重复点击
            if (RefreshDeviceButton != null)
                RefreshDeviceButton.IsEnabled = false;

            // 播放旋转动画
            if (RefreshIconRotate != null)
            {
                // A single 600 ms turn with ease-in-out. It starts right away and does not wait
                // for the check.
                var rotateAnimation = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = TimeSpan.FromMilliseconds(600),
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                    }
                };
                RefreshIconRotate.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, rotateAnimation);
            }

            // A foreground check, so timeouts and errors show in the status text even though the
            // timer's checks hide them.
            await CheckDeviceConnection();

            // 重新启用按钮
            if (RefreshDeviceButton != null)
                RefreshDeviceButton.IsEnabled = true;
        }

        /// <summary>
        /// Handles Checked for every navigation radio button, using the button's Name as the page
        /// key.
        /// </summary>
        private void NavButton_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events can fire while the XAML is still loading. The null checks on
            // ContentFrame and _adbHelper skip those early calls.
            if (!(sender is RadioButton rb))
                return;

            // 确保页面已初始化
            if (ContentFrame == null || _adbHelper == null)
            {
                return; // 窗口还未完全加载，跳过
            }

            // VIP权限检查 - 对于需要VIP的页面，在切换前先检查
            if (rb.Name == "NavSystemStatus" || rb.Name == "NavApps")
            {
                // The membership check runs before any page is created. A denied check returns
                // without navigating, so the gated pages are never built for users who lack
                // access.
                if (!CheckVipAccess(rb.Name))
                {
                    // 无权限，恢复之前的导航选择
                    RestorePreviousNavSelection();
                    // RestorePreviousNavSelection always checks the device button rather than the
                    // actual previous button. That re-enters this handler through the device
                    // button's Checked event and navigates to the device page.
                    return;
                }
            }

            // 更新导航栏图标颜色
            UpdateNavIconColors();

            // Each case builds its page the first time with ??, stores it in its cache field, and
            // reuses it after that. An unknown button name gives null and no navigation.
            try
            {
                // 缓存页面实例，避免重复创建
                Page page = rb.Name switch
                {
                    "NavDevice" => _deviceInfoPage ?? (_deviceInfoPage = new DeviceInfoPage(_adbHelper, this)),
                    "NavSystemStatus" => _systemStatusPage ?? (_systemStatusPage = new SystemStatusPage(_adbHelper)),
                    "NavApps" => _appsManagePage ?? (_appsManagePage = new AppsManagePage(_adbHelper)),
                    "NavInstall" => _installAppPage ?? (_installAppPage = new InstallAppPage(_adbHelper)),
                    "NavDownload" => _downloadManagePage ?? (_downloadManagePage = new DownloadManagePage(_adbHelper)),
                    "NavTallaNexStore" => _tallaNexStorePage ?? (_tallaNexStorePage = new TallaNexStorePage(_adbHelper)),
                    "NavFiles" => _fileManagePage ?? (_fileManagePage = new FileManagePage(_adbHelper)),
                    "NavAdb" => _adbCommandPage ?? (_adbCommandPage = new AdbCommandPage(_adbHelper)),
                    "NavSettings" => _settingsPage ?? (_settingsPage = new SettingsPage(UserStateManager.Instance)),
                    _ => null
                };

                // A page whose constructor throws is never cached, so a later click tries to build
                // it again.
                if (page != null)
                {
                    ContentFrame.Navigate(page);
                }
            }
            catch (Exception ex)
            {
                // The stack trace is included in the dialog along with the message.
                ModernMessageBox.ShowError(
                    $"页面加载失败:\n{ex.Message}\n\n详细信息:\n{ex.StackTrace}",
                    "错误",
                    this);
            }
        }

        /// <summary>
        /// 检查VIP访问权限
        /// </summary>
        /// <param name="pageName">页面名称</param>
        /// <returns>是否允许访问</returns>
        private bool CheckVipAccess(string pageName)
        {
            // 检查是否已登录
            if (_currentUserState == null || !_currentUserState.IsLoggedIn)
            {
                // Only the two gated buttons reach this method. Any name other than the
                // system-status button is labelled as the apps page.
                string pageTitle = pageName == "NavSystemStatus" ? "内存状态" : "应用管理";
                // Not logged in: the user is offered the login window, but the method returns
                // false either way, so the navigation is undone even after a successful login.
                var result = ModernMessageBox.ShowQuestion(
                    $"访问【{pageTitle}】功能需要登录魔趣账号。\n\n是否现在登录？",
                    "需要登录",
                    this);

                if (result)
                {
                    ShowLoginWindow();
                }
                return false;
            }

            // 检查VIP状态
            var vip = _currentUserState.LoginData?.Level?.Vip;
            // The same VIP rule used by the background poll: the tier name must be present and
            // differ from the regular-user name.
            bool isVip = vip != null && !string.IsNullOrEmpty(vip.Name) && vip.Name != "普通用户";

            if (!isVip)
            {
                string pageTitle = pageName == "NavSystemStatus" ? "内存状态" : "应用管理";
                var openVipResult = ModernMessageBox.ShowQuestion(
                    $"访问【{pageTitle}】功能需要VIP会员权限。\n\n当前账号：{_currentUserState.DisplayName ?? _currentUserState.Username}\n会员状态：普通用户\n\n是否前往开通VIP会员？",
                    "需要VIP权限",
                    this);

                if (openVipResult)
                {
                    // 打开会员中心页面
                    try
                    {
                        // The membership page address is built from the user's CurrentDomain and
                        // opened through the shell, so the system's default handler opens it.
                        // Failures to launch are ignored.
                        string vipUrl = $"https://www.{_currentUserState.CurrentDomain}/vips";
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = vipUrl,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception)
                    {
                        // 静默失败
                    }
                }
                // Declined or not, a user without VIP never reaches the page.
                return false;
            }

            // Logged in with a VIP tier: navigation goes ahead.
            return true;
        }

        /// <summary>
        /// 恢复之前的导航选择状态
        /// </summary>
        private void RestorePreviousNavSelection()
        {
            // 默认选中设备按钮
            NavDevice.IsChecked = true;
        }

        /// <summary>
        /// Public so that other windows and pages can ask for a login. Unlike the user-panel path,
        /// it needs only a true dialog result before it reloads the stored state.
        /// </summary>
        public void ShowLoginWindow()
        {
            try
            {
                var loginWindow = new TallaNexLoginWindow();
                loginWindow.Owner = this;
                var result = loginWindow.ShowDialog();

                // 如果登录成功，直接使用已保存的用户状态
                if (result == true)
                {
                    // Reloading from UserStateManager picks up the state that the login window
                    // stored.
                    _currentUserState = UserStateManager.LoadUserState();
                    UpdateUserUI();
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"打开登录窗口失败:\n{ex.Message}",
                    "错误",
                    this);
            }
        }


        #region 导航栏图标颜色管理

        /// <summary>
        /// 更新所有导航栏图标的颜色状态
        /// </summary>
        private void UpdateNavIconColors()
        {
            // Pairs each navigation button with its icon control. A button missing from this list
            // would keep its colour whatever its selection state.
            var navButtons = new[]
            {
                (NavDevice, NavDeviceIcon),
                (NavSystemStatus, NavSystemStatusIcon),
                (NavApps, NavAppsIcon),
                (NavInstall, NavInstallIcon),
                (NavTallaNexStore, NavTallaNexStoreIcon),
                (NavDownload, NavDownloadIcon),
                (NavFiles, NavFilesIcon),
                (NavAdb, NavAdbIcon),
                (NavSettings, NavSettingsIcon)
            };

            // Checked buttons get a forced-white icon, and every other icon shows its own colours.
            foreach (var (button, icon) in navButtons)
            {
                // Skips pairs whose controls are not created yet.
                if (button != null && icon != null)
                {
                    // 选中时强制白色，未选中时正常彩色
                    icon.ForceWhite = button.IsChecked == true;
                }
            }
        }

        #endregion

        /// <summary>
        /// Dims the window, switches the theme while it is dim, then restores it, so the switch
        /// happens behind the dimmed window.
        /// </summary>
        private void ThemeToggle_Click(object sender, RoutedEventArgs e)
        {
            // Any theme other than Light counts as dark, so this click always switches to the
            // opposite of the current value.
            var isDark = ModernWpf.ThemeManager.Current.ApplicationTheme != ModernWpf.ApplicationTheme.Light;
            
            // 添加图标旋转动画
            var rotateAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromMilliseconds(500),
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                }
            };
            
            // 添加窗口淡出动画
            var scaleAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1,
                To = 0.7,
                Duration = TimeSpan.FromMilliseconds(150)
            };
            
            // Runs after the 150 ms dim to 0.7 opacity. The isDark value was captured before the
            // animation started.
            scaleAnimation.Completed += (s, args) =>
            {
                var newTheme = isDark ? ModernWpf.ApplicationTheme.Light : ModernWpf.ApplicationTheme.Dark;
                ModernWpf.ThemeManager.Current.ApplicationTheme = newTheme;
                // Stores the new theme as "Light" or "Dark", the value LoadTheme reads at the next
                // start.
                UserStateManager.Instance.SaveSetting("Theme", isDark ? "Light" : "Dark");
                UpdateThemeButtonUI(!isDark);
                
                // 恢复
                var restoreAnimation = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 0.7,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                    }
                };
                // Brings the window's opacity back from 0.7 to 1 over 200 ms with an ease-out.
                this.BeginAnimation(UIElement.OpacityProperty, restoreAnimation);
            };
            
            // The icon rotation (500 ms) and the dimming start together. The theme switch is tied
            // only to the shorter dim.
            ThemeIconRotate.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);
            this.BeginAnimation(UIElement.OpacityProperty, scaleAnimation);
        }

        /// <summary>
        /// 获取当前设备信息
        /// </summary>
        public DeviceInfo CurrentDevice => _currentDevice;

        /// <summary>
        /// 窗口大小变化时响应式调整侧边栏宽度
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // 响应式调整侧边栏宽度
            var width = e.NewSize.Width;
            // Example: a 1250-pixel-wide window falls in the second band and gets a 220-pixel
            // sidebar. Below 1100 it gets 200, and from 1400 up it gets 240.
            if (width < 1100)
            {
                SidebarColumn.Width = new GridLength(200);
            }
            else if (width < 1400)
            {
                SidebarColumn.Width = new GridLength(220);
            }
            else
            {
                SidebarColumn.Width = new GridLength(240);
            }
        }

        /// <summary>
        /// Queues the download with the shared download manager first. If queueing throws, no
        /// navigation happens and only the error dialog appears.
        /// </summary>
        public void StartDownload(string url, string title, string thumbnailUrl)
        {
            try
            {
                // 使用新的原生下载管理器
                Utils.NativeDownloadManager.Instance.AddTask(url, null, title, thumbnailUrl);
                
                // Builds and caches the download page on first use, the same way the navigation
                // handler does.
                if (ContentFrame != null)
                {
                    if (_downloadManagePage == null)
                    {
                        _downloadManagePage = new Pages.DownloadManagePage(_adbHelper);
                    }
                    // Checking NavDownload afterwards keeps the sidebar in step. If it was not
                    // already checked, this raises its Checked handler, which navigates to the
                    // same cached page again.
                    ContentFrame.Navigate(_downloadManagePage);
                    // 更新导航栏选中状态
                    NavDownload.IsChecked = true;
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"添加下载失败:\n{ex.Message}", "错误", this);
            }
        }
        
        /// <summary>
        /// 初始化系统托盘图标
        /// </summary>
        private void InitializeNotifyIcon()
        {
            // Any failure while building the tray icon is swallowed. _notifyIcon may then be left
            // partly set up or null, which is why its users check for null.
            try
            {
                // Chooses 64-pixel icons when the scale is 2.0 or more, else 32. Example: a DPI of
                // 192 gives 2.0 and a 64-pixel icon; 144 gives 1.5 and 32.
                _notifyIcon = new System.Windows.Forms.NotifyIcon();
                
                // 尝试从文件加载托盘图标（支持高DPI）
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var dpiScale = GetSystemDpiScale();
                
                // 根据DPI缩放选择合适的图标大小
                int iconSize = dpiScale >= 2.0 ? 64 : 32;
                
                // Tries the .ico first at the chosen size. A missing or unreadable file falls back
                // to the PNG path.
                var favIconPath = System.IO.Path.Combine(baseDir, "assets", "ico", "favicon.ico");
                if (System.IO.File.Exists(favIconPath))
                {
                    try
                    {
                        // 尝试加载ICO文件
                        using (var stream = new System.IO.FileStream(favIconPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            // The stream is closed when the using block ends, after the icon has
                            // been built from it.
                            var icon = new System.Drawing.Icon(stream, new System.Drawing.Size(iconSize, iconSize));
                            _notifyIcon.Icon = icon;
                        }
                    }
                    catch (Exception)
                    {
                        // ICO加载失败，尝试从PNG加载
                        LoadTrayIconFromPng(baseDir, iconSize);
                    }
                }
                else
                {
                    // 没有ICO文件，从PNG加载
                    LoadTrayIconFromPng(baseDir, iconSize);
                }
                
                // Starts hidden. MinimizeToTray shows it and ShowMainWindow hides it again, so it
                // is visible only while the window is hidden.
                _notifyIcon.Text = "魔趣X助手 电脑版";
                _notifyIcon.Visible = false; // 初始不显示，只在最小化时显示
                
                // 双击托盘图标恢复窗口
                _notifyIcon.DoubleClick += (s, e) => ShowMainWindow();
                
                // 创建右键菜单
                var contextMenu = new System.Windows.Forms.ContextMenuStrip();
                
                // Double-clicking the icon and this menu item both call ShowMainWindow.
                var showMenuItem = new System.Windows.Forms.ToolStripMenuItem("显示主窗口");
                showMenuItem.Click += (s, e) => ShowMainWindow();
                contextMenu.Items.Add(showMenuItem);
                
                contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
                
                // Only this item and the disabled-tray path in Closing call ExitApplication, which
                // sets the flag that lets the window close.
                var exitMenuItem = new System.Windows.Forms.ToolStripMenuItem("退出程序");
                exitMenuItem.Click += (s, e) => ExitApplication();
                contextMenu.Items.Add(exitMenuItem);
                
                // A context menu that is set up but has no other reference stays attached through
                // the icon.
                _notifyIcon.ContextMenuStrip = contextMenu;
            }
            catch (Exception)
            {
                // 静默失败
            }
        }
        
        /// <summary>
        /// 获取系统DPI缩放比例
        /// </summary>
        private double GetSystemDpiScale()
        {
            // Reads a non-public static DpiX property by reflection. If the property is not found
            // or reading it throws, the scale is 1.0.
            try
            {
                // 通过WPF的SystemParameters获取DPI缩放
                var dpiXProperty = typeof(System.Windows.SystemParameters).GetProperty("DpiX", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (dpiXProperty != null)
                {
                    // A null value counts as 96. Example: 120 gives 1.25; 192 gives 2.0.
                    var dpiX = (int)(dpiXProperty.GetValue(null, null) ?? 96);
                    return dpiX / 96.0;
                }
            }
            catch { }
            // The fallback is 1.0, so the tray icon is then 32 pixels.
            return 1.0;
        }
        
        /// <summary>
        /// 从PNG文件加载托盘图标
        /// </summary>
        private void LoadTrayIconFromPng(string baseDir, int iconSize)
        {
            try
            {
                // 优先使用高分辨率PNG
                string pngPath;
                // For 64-pixel icons the 192-pixel PNG is tried before the 512-pixel one. Smaller
                // sizes use only the 32-pixel file.
                if (iconSize >= 64)
                {
                    pngPath = System.IO.Path.Combine(baseDir, "assets", "ico", "android-chrome-192x192.png");
                    if (!System.IO.File.Exists(pngPath))
                    {
                        pngPath = System.IO.Path.Combine(baseDir, "assets", "ico", "android-chrome-512x512.png");
                    }
                }
                else
                {
                    pngPath = System.IO.Path.Combine(baseDir, "assets", "ico", "favicon-32x32.png");
                }
                
                // If no candidate PNG exists, nothing is assigned and the icon keeps whatever it
                // had.
                if (System.IO.File.Exists(pngPath))
                {
                    // The source image is scaled to a square of iconSize with high-quality bicubic
                    // interpolation, so the large PNGs shrink to 64 pixels without harsh aliasing.
                    using (var originalBitmap = System.Drawing.Image.FromFile(pngPath))
                    {
                        // 创建指定大小的图标
                        var resizedBitmap = new System.Drawing.Bitmap(iconSize, iconSize);
                        using (var graphics = System.Drawing.Graphics.FromImage(resizedBitmap))
                        {
                            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            graphics.DrawImage(originalBitmap, 0, 0, iconSize, iconSize);
                        }
                        
                        // GetHicon allocates a native handle that the caller must free.
                        var hIcon = resizedBitmap.GetHicon();
                        // FromHandle does not own the handle, so the icon is cloned (the clone
                        // owns its own copy) and the handle from GetHicon is destroyed.
                        using (var handleIcon = System.Drawing.Icon.FromHandle(hIcon))
                        {
                            _notifyIcon.Icon = (System.Drawing.Icon)handleIcon.Clone();
                        }
                        // Freed only after the clone exists, since the clone is made from the
                        // handle-backed icon.
                        DestroyIcon(hIcon);
                        resizedBitmap.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                // 加载失败，保持系统默认图标
            }
        }
        
        /// <summary>
        /// 显示主窗口
        /// </summary>
        private void ShowMainWindow()
        {
            // Show undoes the Hide from MinimizeToTray, and setting Normal restores a minimized
            // window before it is activated.
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
            }
        }
        
        /// <summary>
        /// 最小化到托盘
        /// </summary>
        private void MinimizeToTray()
        {
            // Hiding also removes the window from the taskbar, which leaves the tray icon as the
            // way back. The balloon stays visible for 2000 ms.
            this.Hide();
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = true;
                _notifyIcon.ShowBalloonTip(2000, "魔趣X助手", "程序已最小化到系统托盘", System.Windows.Forms.ToolTipIcon.Info);
            }
        }
        
        /// <summary>
        /// 真正退出应用程序
        /// </summary>
        private void ExitApplication()
        {
            // The flag is set before Shutdown, because Shutdown closes this window and raises
            // Closing again, which must now let the close go ahead.
            _isRealClosing = true;
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
            // Ends the application. OnClosed then stops both timers, and its null check skips the
            // icon that was already disposed here.
            System.Windows.Application.Current.Shutdown();
        }
        
        /// <summary>
        /// 窗口关闭事件处理
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A close started by ExitApplication passes straight through.
            if (_isRealClosing)
            {
                // 真正退出
                return;
            }
            
            // 检查设置是否禁用托盘
            var closeToTray = UserStateManager.Instance.GetSetting("CloseToTray");
            // An empty or "True" setting means close-to-tray. Any other stored value exits the
            // application.
            if (string.IsNullOrEmpty(closeToTray) || closeToTray == "True")
            {
                // 默认启用托盘，阻止关闭，改为最小化到托盘
                e.Cancel = true;
                // Cancelling keeps the window object alive, so its pages, timers and cached device
                // stay as they are while it is hidden.
                MinimizeToTray();
            }
            else
            {
                // 禁用托盘，直接退出
                ExitApplication();
            }
        }
        
        /// <summary>
        /// Runs once the window has actually closed. It stops both polling timers and releases the
        /// tray icon if ExitApplication has not already done so.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopDeviceMonitoring();
            StopVipStatusMonitoring();
            
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
            
            base.OnClosed(e);
        }
    }
}
