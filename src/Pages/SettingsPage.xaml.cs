/*
 * Code-behind for a settings page that stores the download folder, close-to-tray and auto-install
 * choices as strings through UserStateManager, and runs the app's self-update. Page_Loaded reads
 * the settings and writes defaults for missing keys, while the checkbox handlers and the folder
 * browser save each change immediately. An update check fetches a JSON document and compares its
 * versionCode with the built-in code; if it is newer, a dialog built in code offers the update,
 * and accepting queues the installer on the shared NativeDownloadManager. The manager's
 * TaskUpdated event closes the loop: when that file completes, its signature is checked, the user
 * confirms, the installer starts elevated and the app shuts down.
 */
using QuestCastingTool.Utils;
using QuestCastingTool.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ookii.Dialogs.Wpf;

namespace QuestCastingTool.Pages
{
    public partial class SettingsPage : Page
    {
        /// <summary>
        /// Every setting is saved and read back as a string, so the checkbox values are stored as
        /// the text of bool.ToString().
        /// </summary>
        private readonly UserStateManager _userStateManager;
        /// <summary>
        /// Shared singleton: this page queues the update download on it and listens to its
        /// TaskUpdated event for the result.
        /// </summary>
        private readonly NativeDownloadManager _downloadManager;

        // 设置键名
        private const string DownloadPathKey = "DownloadPath";
        private const string AutoInstallKey = "AutoInstall";
        private const string CloseToTrayKey = "CloseToTray";

        // 当前版本信息
        private const int CurrentVersionCode = 1002;
        /// <summary>
        /// Only CurrentVersionCode decides whether a remote version is newer; the name is just
        /// displayed.
        /// </summary>
        private const string CurrentVersionName = "1.0.2";
        /// <summary>
        /// Used only when GetSetting("UpdateCheckUrl") returns null; a stored value overrides it.
        /// </summary>
        private const string UpdateCheckUrl = "http://203.0.113.10/update/version.json";
        /// <summary>
        /// Set by DownloadAndInstallUpdate and matched against completed tasks in
        /// OnDownloadTaskUpdated, so only the most recently requested update file triggers
        /// installation.
        /// </summary>
        private string _pendingUpdateFilePath; // 待安装的更新文件路径

        /// <summary>
        /// At most one timer is live, because ShowMessage stops the previous one before creating a
        /// new one; otherwise an older timer could hide a newer message early.
        /// </summary>
        private DispatcherTimer _messageTimer;
        private bool _isLoadingSettings; // LoadSettings 设置复选框时，变更处理不保存也不提示

        /// <summary>
        /// The handler is subscribed in the constructor, so it is in place before this instance can
        /// queue any update download.
        /// </summary>
        public SettingsPage(UserStateManager userStateManager)
        {
            InitializeComponent();
            _userStateManager = userStateManager;

            // 获取下载管理器实例
            _downloadManager = NativeDownloadManager.Instance;

            // 显示当前版本
            CurrentVersionText.Text = $"v{CurrentVersionName} ({CurrentVersionCode})";

            // 订阅下载完成事件
            _downloadManager.TaskUpdated += OnDownloadTaskUpdated;
        }

        #region 页面加载

        /// <summary>
        /// The flag wraps LoadSettings so that change events raised by assigning the loaded
        /// checkbox values are ignored instead of re-saving and showing a message.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _isLoadingSettings = true;
            LoadSettings();
            _isLoadingSettings = false;
        }

        /// <summary>
        /// Each missing or empty setting gets a default that is written back at once, so later
        /// reads find a stored value. Example: on a first run with no CloseToTray stored, "True" is
        /// saved and the box is checked.
        /// </summary>
        private void LoadSettings()
        {
            // 加载下载路径，如果没有设置则使用默认路径
            var downloadPath = _userStateManager.GetSetting(DownloadPathKey);
            if (string.IsNullOrEmpty(downloadPath))
            {
                downloadPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads",
                    "QuestCastingTool"
                );
                // 保存默认路径
                _userStateManager.SaveSetting(DownloadPathKey, downloadPath);
            }
            DownloadPathTextBox.Text = downloadPath;

            // 加载关闭到托盘设置
            var closeToTray = _userStateManager.GetSetting(CloseToTrayKey);
            if (string.IsNullOrEmpty(closeToTray))
            {
                closeToTray = "True";
                _userStateManager.SaveSetting(CloseToTrayKey, closeToTray);
            }
            // Any stored value other than exactly "True" leaves the box unchecked, including
            // lowercase "true".
            CloseToTrayCheckBox.IsChecked = closeToTray == "True";

            // 加载自动安装设置
            var autoInstall = _userStateManager.GetSetting(AutoInstallKey);
            if (string.IsNullOrEmpty(autoInstall))
            {
                autoInstall = "True";
                _userStateManager.SaveSetting(AutoInstallKey, autoInstall);
            }
            AutoInstallCheckBox.IsChecked = autoInstall == "True";
        }

        #endregion

        #region 下载路径设置

        /// <summary>
        /// The dialog opens at the path currently in the text box. The setting and the download
        /// manager are updated before the directory is created, so if creation fails the new path
        /// is still stored and active and only an error is shown.
        /// </summary>
        private void BrowseDownloadPath_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "选择下载文件保存目录",
                UseDescriptionForTitle = true,
                SelectedPath = DownloadPathTextBox.Text
            };

            if (dialog.ShowDialog() == true)
            {
                string selectedPath = dialog.SelectedPath;
                DownloadPathTextBox.Text = selectedPath;
                _userStateManager.SaveSetting(DownloadPathKey, selectedPath);
                _downloadManager.SetDownloadPath(selectedPath);

                // 确保目录存在
                try
                {
                    if (!Directory.Exists(selectedPath))
                    {
                        Directory.CreateDirectory(selectedPath);
                    }

                    ModernMessageBox.ShowSuccess($"下载路径已更新为：\n{selectedPath}", "设置成功", Window.GetWindow(this));
                }
                catch (Exception ex)
                {
                    ModernMessageBox.ShowError($"无法创建目录：\n{ex.Message}", "错误", Window.GetWindow(this));
                }
            }
        }

        #endregion

        #region 关闭行为设置

        private void CloseToTrayChanged(object sender, RoutedEventArgs e)
        {
            // IsLoaded and the loading flag stop programmatic changes from saving. The null check
            // covers events raised during InitializeComponent, which runs before the constructor
            // assigns the manager.
            if (!IsLoaded || _isLoadingSettings || _userStateManager == null)
                return;

            bool isChecked = CloseToTrayCheckBox.IsChecked == true;
            // Saves "True" or "False", the exact text LoadSettings compares against.
            _userStateManager.SaveSetting(CloseToTrayKey, isChecked.ToString());

            ShowMessage(isChecked ? "已开启：关闭窗口时最小化到托盘" : "已关闭：关闭窗口时直接退出程序");
        }

        #endregion

        #region 自动安装设置

        /// <summary>
        /// Same guard and storage format as CloseToTrayChanged.
        /// </summary>
        private void AutoInstallChanged(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _isLoadingSettings || _userStateManager == null)
                return;

            bool isChecked = AutoInstallCheckBox.IsChecked == true;
            _userStateManager.SaveSetting(AutoInstallKey, isChecked.ToString());

            ShowMessage(isChecked ? "已开启：下载完成后自动安装" : "已关闭：下载完成后需手动安装");
        }

        #endregion

        #region 应用更新

        /// <summary>
        /// The button is disabled for the whole check so overlapping checks can't start; finally
        /// re-enables it and restores its label whether the check succeeds or throws.
        /// </summary>
        private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            CheckUpdateButton.IsEnabled = false;
            CheckUpdateButtonText.Text = "检查中...";

            try
            {
                await CheckForUpdates();
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"检查更新失败：\n{ex.Message}", "错误", Window.GetWindow(this));
            }
            finally
            {
                CheckUpdateButton.IsEnabled = true;
                CheckUpdateButtonText.Text = "检查更新";
            }
        }

        private async Task CheckForUpdates()
        {
            await CheckForUpdates(showNoUpdateMessage: true, silent: false);
        }

        /// <summary>
        /// showNoUpdateMessage controls only the up-to-date notice. silent suppresses the
        /// missing-info and error notices, but not the up-to-date notice or the update dialog.
        /// Example: (false, true) shows nothing unless a newer version is found.
        /// </summary>
        public async Task CheckForUpdates(bool showNoUpdateMessage = true, bool silent = false)
        {
            try
            {
                // A new client is created for each call with a 10-second timeout; a timeout
                // surfaces as an exception that the general catch below handles.
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                // Only a null from GetSetting falls back to the constant; the ?? operator does not
                // replace an empty string.
                var response = await httpClient.GetStringAsync(_userStateManager.GetSetting("UpdateCheckUrl") ?? UpdateCheckUrl);
                // Invalid JSON throws here and is reported by the general catch unless silent is
                // set.
                var json = JObject.Parse(response);
                var update = json["update"];

                if (update == null)
                {
                    if (!silent)
                        ModernMessageBox.ShowInformation("无法获取更新信息", "提示", Window.GetWindow(this));
                    return;
                }

                // Missing fields default to 0 or an empty string, so a missing versionCode never
                // counts as newer. Example: remote 1003 > 1002 opens the dialog; remote 1002
                // counts as already up to date.
                var latestVersionCode = update["versionCode"]?.Value<int>() ?? 0;
                var latestVersionName = update["versionName"]?.Value<string>() ?? "";
                var changelog = update["changelog"]?.Value<string>() ?? "";
                var downloadUrl = update["url"]?.Value<string>() ?? "";

                if (latestVersionCode > CurrentVersionCode)
                {
                    // Invoke runs the dialog on the UI thread and returns only after the modal
                    // window closes, so the check completes only after the user has chosen.
                    Dispatcher.Invoke(() =>
                    {
                        ShowUpdateDialog(latestVersionName, changelog, downloadUrl);
                    });
                }
                else
                {
                    if (showNoUpdateMessage)
                    {
                        ModernMessageBox.ShowSuccess(
                            $"当前已是最新版本\n\n" +
                            $"版本：v{CurrentVersionName} ({CurrentVersionCode})", "检查更新", Window.GetWindow(this));
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                if (!silent)
                    ModernMessageBox.ShowError($"网络请求失败：\n{ex.Message}\n\n请检查网络连接", "检查更新失败", Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                if (!silent)
                    ModernMessageBox.ShowError($"检查更新出错：\n{ex.Message}", "错误", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Builds the whole window in code. FindResource throws if a named brush is not in scope,
        /// and that exception reaches CheckForUpdates' general catch through Dispatcher.Invoke.
        /// </summary>
        private void ShowUpdateDialog(string versionName, string changelog, string downloadUrl)
        {
            var dialog = new Window
            {
                Title = "发现新版本",
                Width = 550,
                Height = 450,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize,
                Background = (Brush)FindResource("SystemControlBackgroundAltHighBrush")
            };

            var content = new StackPanel { Margin = new Thickness(32) };

            // 更新图标和标题
            var titlePanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 24) };
            titlePanel.Children.Add(new TextBlock
            {
                Text = "🎉",
                FontSize = 32,
                Margin = new Thickness(0, 0, 16, 0)
            });
            titlePanel.Children.Add(new TextBlock
            {
                Text = "发现新版本",
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center
            });
            content.Children.Add(titlePanel);

            // 版本信息表格
            var versionBorder = new Border
            {
                Background = (Brush)FindResource("SystemControlBackgroundChromeMediumLowBrush"),
                BorderBrush = (Brush)FindResource("SystemControlForegroundBaseMediumLowBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 20)
            };

            var versionPanel = new StackPanel();
            var grid = new Grid();
            // An auto-width label column beside a star column that takes the rest, with two
            // auto-height rows for the current and latest versions.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

            // 当前版本
            var currentTextBlock = new TextBlock
            {
                Text = "当前版本：",
                FontSize = 13,
                Foreground = (Brush)FindResource("SystemControlForegroundBaseMediumBrush"),
                Margin = new Thickness(0, 0, 12, 8)
            };
            Grid.SetRow(currentTextBlock, 0);
            Grid.SetColumn(currentTextBlock, 0);
            grid.Children.Add(currentTextBlock);

            var currentValueBlock = new TextBlock
            {
                Text = $"v{CurrentVersionName}",
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetRow(currentValueBlock, 0);
            Grid.SetColumn(currentValueBlock, 1);
            grid.Children.Add(currentValueBlock);

            // 最新版本
            var latestTextBlock = new TextBlock
            {
                Text = "最新版本：",
                FontSize = 13,
                Foreground = (Brush)FindResource("SystemControlForegroundBaseMediumBrush"),
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetRow(latestTextBlock, 1);
            Grid.SetColumn(latestTextBlock, 0);
            grid.Children.Add(latestTextBlock);

            var latestValueBlock = new TextBlock
            {
                Text = $"v{versionName}",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80))
            };
            Grid.SetRow(latestValueBlock, 1);
            Grid.SetColumn(latestValueBlock, 1);
            grid.Children.Add(latestValueBlock);

            versionPanel.Children.Add(grid);
            versionBorder.Child = versionPanel;
            content.Children.Add(versionBorder);

            // 更新内容区域
            var changelogTitle = new TextBlock
            {
                Text = "更新内容：",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            };
            content.Children.Add(changelogTitle);

            // MaxHeight caps the changelog box, so a long changelog scrolls inside it instead of
            // pushing the buttons out of the fixed-size window.
            var changelogBorder = new Border
            {
                Background = (Brush)FindResource("SystemControlBackgroundChromeMediumLowBrush"),
                BorderBrush = (Brush)FindResource("SystemControlForegroundBaseMediumLowBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 24),
                MaxHeight = 150
            };

            var changelogScroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new TextBlock
                {
                    Text = changelog,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("SystemControlForegroundBaseHighBrush")
                }
            };

            changelogBorder.Child = changelogScroll;
            content.Children.Add(changelogBorder);

            // 按钮区域
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            // 稍后更新按钮
            var laterButton = new Button
            {
                Content = "稍后更新",
                Width = 120,
                Height = 40,
                Margin = new Thickness(0, 0, 12, 0)
            };
            // Closing the dialog makes ShowDialog return with nothing queued.
            laterButton.Click += (s, ev) => { dialog.Close(); };
            buttonPanel.Children.Add(laterButton);

            // 立即更新按钮
            var updateButton = new Button
            {
                Content = "立即更新",
                Width = 120,
                Height = 40,
                Background = new SolidColorBrush(Color.FromRgb(76, 175, 80)),
                Foreground = new SolidColorBrush(Colors.White)
            };
            // The dialog is closed before the download starts, so the follow-up message box does
            // not appear over it.
            updateButton.Click += (s, ev) =>
            {
                dialog.Close();
                DownloadAndInstallUpdate(downloadUrl, versionName);
            };
            buttonPanel.Children.Add(updateButton);

            content.Children.Add(buttonPanel);
            dialog.Content = content;
            // Blocks until one of the two buttons or the title bar closes the window.
            dialog.ShowDialog();
        }

        // 下载完成事件处理
        private void OnDownloadTaskUpdated(object sender, DownloadTaskInfo task)
        {
            // 检查是否是应用更新的下载任务
            if (task.Status == DownloadStatus.Completed &&
                task.FilePath == _pendingUpdateFilePath &&
                !string.IsNullOrEmpty(_pendingUpdateFilePath))
            {
                // 使用 InvokeAsync 避免阻塞 UI 线程
                Dispatcher.InvokeAsync(async () =>
                {
                    // 延迟 500ms 确保文件完全写入
                    await Task.Delay(500);
                    // InstallUpdate checks again that the file exists and is signed, so a file
                    // that disappears during the delay is reported instead of run.
                    InstallUpdate(_pendingUpdateFilePath);
                });
            }
        }

        /// <summary>
        /// Uses the same default folder as LoadSettings when none is stored, but does not save it.
        /// The file name is built from the version name, so downloading the same version again
        /// targets the same path.
        /// </summary>
        private void DownloadAndInstallUpdate(string downloadUrl, string versionName)
        {
            try
            {
                // 获取下载目录
                var downloadPath = _userStateManager.GetSetting(DownloadPathKey);
                if (string.IsNullOrEmpty(downloadPath))
                {
                    downloadPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Downloads",
                        "QuestCastingTool"
                    );
                }

                // 更新包存放在下载目录的 Updates 子文件夹
                var updatesFolder = Path.Combine(downloadPath, "Updates");
                if (!Directory.Exists(updatesFolder))
                {
                    Directory.CreateDirectory(updatesFolder);
                }

                var fileName = $"魔趣X助手_v{versionName}_更新.exe";
                // Recorded before the task is queued so that OnDownloadTaskUpdated can recognise
                // this task's completion by its file path.
                _pendingUpdateFilePath = Path.Combine(updatesFolder, fileName);

                // 如果文件已存在，先删除
                if (File.Exists(_pendingUpdateFilePath))
                {
                    try
                    {
                        // A failed delete is only logged; the download is still queued to the same
                        // path.
                        File.Delete(_pendingUpdateFilePath);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"无法删除旧的更新文件：{ex.Message}");
                    }
                }

                // 使用NativeDownloadManager添加更新包下载任务
                _downloadManager.AddTask(
                    url: downloadUrl,
                    savePath: _pendingUpdateFilePath,
                    name: $"魔趣X助手 更新包 v{versionName}",
                    headers: null
                );

                ModernMessageBox.ShowSuccess("更新包正在后台下载中...\n\n下载完成后将自动安装更新\n您可以在【下载管理】中查看下载进度", "开始下载更新", Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                // The URL is included so the user can fetch the update by hand.
                ModernMessageBox.ShowError($"启动下载失败：\n{ex.Message}\n\n下载地址：\n{downloadUrl}", "错误", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Checks run in order: existence, then signature, then confirmation, so the user is never
        /// asked to install a file that failed verification. Each failure shows an error and
        /// returns, leaving the file where it is.
        /// </summary>
        private void InstallUpdate(string installerPath)
        {
            try
            {
                // 检查文件是否存在
                if (!File.Exists(installerPath))
                {
                    ModernMessageBox.ShowError("更新文件不存在，无法安装", "错误", Window.GetWindow(this));
                    return;
                }

                // 以管理员权限运行前，校验安装程序的数字签名（Authenticode），未签名或被篡改则不运行
                if (!HasValidSignature(installerPath))
                {
                    ModernMessageBox.ShowError($"更新包的数字签名无效，已取消安装：\n{installerPath}", "错误", Window.GetWindow(this));
                    return;
                }

                // 使用 ModernConfirmDialog 询问用户是否安装
                bool shouldInstall = ModernConfirmDialog.Show(
                    "更新下载完成",
                    "更新包已下载完成！\n\n是否立即安装更新？\n\n安装程序将关闭当前应用并开始更新。",
                    Window.GetWindow(this),
                    "立即安装",
                    "稍后安装",
                    "🎉"
                );

                // With UseShellExecute, the runas verb raises the elevation prompt; declining it
                // throws, and the catch below reports the failure along with the file path.
                if (shouldInstall)
                {
                    // 启动安装程序
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = installerPath,
                        UseShellExecute = true,
                        Verb = "runas" // 请求管理员权限
                    });

                    // 延迟关闭应用，让安装程序有时间启动
                    Task.Run(async () =>
                    {
                        // The one-second wait runs on a thread-pool task, and Shutdown is
                        // marshalled back through the dispatcher because it must run on the UI
                        // thread.
                        await Task.Delay(1000);
                        Dispatcher.Invoke(() =>
                        {
                            Application.Current.Shutdown();
                        });
                    });
                }
                else
                {
                    ModernMessageBox.ShowInformation($"更新包已保存至：\n{installerPath}\n\n您可以稍后手动运行安装程序更新。", "提示", Window.GetWindow(this));
                }

            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"启动安装程序失败：\n{ex.Message}\n\n您可以手动运行以下文件进行更新：\n{installerPath}", "错误", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// WinVerifyTrust with WINTRUST_ACTION_GENERIC_VERIFY_V2: true only for a file whose
        /// Authenticode signature is intact and chains to a trusted root.
        /// </summary>
        private static bool HasValidSignature(string filePath)
        {
            // cbStruct must hold each structure's own marshalled size, because the native API
            // reads it to check the layout it was given.
            var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = filePath };
            // The file-info structure must sit in unmanaged memory because WinTrustData refers to
            // it by pointer; StructureToPtr also allocates the path string in native memory.
            var pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                // false because the block is freshly allocated and holds nothing that needs
                // freeing yet.
                Marshal.StructureToPtr(fileInfo, pFile, false);
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = 2,    // WTD_UI_NONE
                    dwUnionChoice = 1, // WTD_CHOICE_FILE
                    pFile = pFile
                };
                var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                // The call returns zero only on success; any nonzero result, such as for an
                // unsigned or altered file, yields false.
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the native path string created by StructureToPtr; it must
                // run before the block itself is freed.
                Marshal.DestroyStructure<WinTrustFileInfo>(pFile);
                Marshal.FreeHGlobal(pFile);
            }
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// The Unicode char set marshals the path as a wide string, matching the native field. The
        /// field order mirrors the native layout and must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Sequential layout whose field order and sizes must match the native structure; fields
        /// not set stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        #endregion

        #region 消息提示

        /// <summary>
        /// Runs through the dispatcher so it can be called from any thread. Each call restarts a
        /// three-second timer, so the card hides three seconds after the latest message.
        /// </summary>
        private void ShowMessage(string message)
        {
            Dispatcher.InvokeAsync(() =>
            {
                _messageTimer?.Stop();

                MessageText.Text = "✅ " + message;
                MessageCard.Visibility = Visibility.Visible;

                var animation = (Storyboard)FindResource("ShowMessageAnimation");
                animation.Begin(MessageCard);

                _messageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                // Each timer is new, so its Tick handler is attached only once.
                _messageTimer.Tick += (s, e) =>
                {
                    _messageTimer.Stop();
                    HideMessage();
                };
                _messageTimer.Start();
            });
        }

        /// <summary>
        /// The card is collapsed only when the hide animation completes, so it stays visible while
        /// the animation plays.
        /// </summary>
        private void HideMessage()
        {
            var hideAnimation = (Storyboard)FindResource("HideMessageAnimation");
            // 共用的动画：处理器执行一次后自行移除，不会越积越多
            EventHandler onHidden = null;
            onHidden = (s, e) =>
            {
                hideAnimation.Completed -= onHidden;
                MessageCard.Visibility = Visibility.Collapsed;
            };
            hideAnimation.Completed += onHidden;
            hideAnimation.Begin(MessageCard);
        }

        #endregion
    }
}
