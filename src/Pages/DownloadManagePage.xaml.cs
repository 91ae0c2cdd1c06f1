/*
 * Shows the download manager's tasks in a WPF page and installs finished APK or ZIP downloads onto
 * a device over adb. The page keeps one master list and two bound lists, "downloading" and
 * "completed". It fills them from the shared NativeDownloadManager on load, then keeps them
 * current through the manager's TaskAdded, TaskUpdated and TaskRemoved events, each applied on the
 * page's dispatcher. When a task reaches Completed with no install status yet, the update handler
 * starts a background install. The same install helpers also run from buttons, and they report
 * progress back by changing the task and calling NotifyTaskUpdate, which returns through the
 * update handler. The auto-delete flag and the download path come from UserStateManager settings
 * and are shared by the settings dialog, the install paths and ZIP extraction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuestCastingTool.Utils;
using QuestCastingTool.Windows;

namespace QuestCastingTool.Pages
{
    /// <summary>
    /// 下载管理页面
    /// </summary>
    public partial class DownloadManagePage : Page
    {
        /// <summary>
        /// Master list of every task the page knows about. Each item here is the same object
        /// instance as the one in _downloadingTasks or _completedTasks, so changing a property
        /// through either reference changes both.
        /// </summary>
        private readonly ObservableCollection<DownloadItem> _allDownloads = new ObservableCollection<DownloadItem>();
        /// <summary>
        /// Bound to DownloadingList; holds every task whose status is not Completed (downloading,
        /// paused, waiting, error and so on).
        /// </summary>
        private readonly ObservableCollection<DownloadItem> _downloadingTasks = new ObservableCollection<DownloadItem>();
        /// <summary>
        /// Bound to CompletedList; holds only tasks whose status is Completed.
        /// </summary>
        private readonly ObservableCollection<DownloadItem> _completedTasks = new ObservableCollection<DownloadItem>();
        private readonly NativeDownloadManager _downloadManager;
        private readonly AdbHelper _adbHelper;

        /// <summary>
        /// When true, a successful install deletes the source file and removes the task from the
        /// manager; persisted as the "AutoDeleteAfterInstall" setting.
        /// </summary>
        private bool _autoDeleteAfterInstall;
        /// <summary>
        /// Current tab filter, one of the three labels produced in Tab_Checked; any value other
        /// than the two explicit ones is treated as "show both sections".
        /// </summary>
        private string _selectedFilter = "全部";
        /// <summary>
        /// Resolved by LoadSettings before the constructor passes it to the manager; ZIP extraction
        /// folders are also created under it.
        /// </summary>
        private string _downloadPath = "";

        public DownloadManagePage(AdbHelper adbHelper)
        {
            // InitializeComponent must run first so DownloadingList and CompletedList exist before
            // their ItemsSource is set.
            InitializeComponent();
            _adbHelper = adbHelper;
            _downloadManager = NativeDownloadManager.Instance;

            // 绑定数据源
            DownloadingList.ItemsSource = _downloadingTasks;
            CompletedList.ItemsSource = _completedTasks;

            // 订阅下载管理器事件
            _downloadManager.TaskAdded += OnTaskAdded;
            _downloadManager.TaskUpdated += OnTaskUpdated;
            _downloadManager.TaskRemoved += OnTaskRemoved;

            // 页面加载时加载数据
            Loaded += DownloadManagePage_Loaded;

            // 加载设置
            LoadSettings();

            // 设置下载管理器的下载目录
            _downloadManager.SetDownloadPath(_downloadPath);
        }

        #region 数据加载和事件处理

        /// <summary>
        /// Loaded can fire each time the page enters the visual tree, so the lists are rebuilt on
        /// every navigation to the page, not only the first.
        /// </summary>
        private void DownloadManagePage_Loaded(object sender, RoutedEventArgs e)
        {
            LoadTasks();
            UpdateBatchButtonStates();
        }

        /// <summary>
        /// Reads the two settings. Only the exact string "True" turns auto-delete on, so a missing
        /// setting means off. An empty or missing DownloadPath falls back to a QuestCastingTool
        /// folder under the user's Downloads folder; that folder is created and saved as the
        /// setting, so later reads return the same path.
        /// </summary>
        private void LoadSettings()
        {
            // 加载自动删除设置
            _autoDeleteAfterInstall = UserStateManager.Instance.GetSetting("AutoDeleteAfterInstall") == "True";

            // 加载下载路径
            string savedPath = UserStateManager.Instance.GetSetting("DownloadPath");
            if (string.IsNullOrEmpty(savedPath))
            {
                _downloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "QuestCastingTool");
                // CreateDirectory does nothing when the folder already exists, so this line is
                // harmless on later runs.
                Directory.CreateDirectory(_downloadPath);
                UserStateManager.Instance.SaveSetting("DownloadPath", _downloadPath);
            }
            else
            {
                _downloadPath = savedPath;
                // 确保目录存在
                if (!Directory.Exists(_downloadPath))
                {
                    Directory.CreateDirectory(_downloadPath);
                }
            }
        }

        /// <summary>
        /// Writes only the auto-delete flag. The download path is saved in LoadSettings when the
        /// default is chosen, not here.
        /// </summary>
        private void SaveSettings()
        {
            UserStateManager.Instance.SaveSetting("AutoDeleteAfterInstall", _autoDeleteAfterInstall.ToString());
        }

        /// <summary>
        /// Replaces all three lists with the manager's current tasks and sorts each one into a
        /// sublist by whether its status is Completed. Items stay in the manager's enumeration
        /// order, unlike event-driven updates, which insert at the top.
        /// </summary>
        private void LoadTasks()
        {
            if (_downloadManager == null) return;

            try
            {
                _allDownloads.Clear();
                _downloadingTasks.Clear();
                _completedTasks.Clear();

                foreach (var task in _downloadManager.GetAllTasks())
                {
                    var item = ConvertToDownloadItem(task);
                    _allDownloads.Add(item);

                    if (task.Status == DownloadStatus.Completed)
                    {
                        _completedTasks.Add(item);
                    }
                    else
                    {
                        _downloadingTasks.Add(item);
                    }
                }

                UpdateEmptyState();
            }
            catch (Exception ex)
            {
                // Errors are written only to the debug output; the lists stay in whatever partial
                // state they had reached.
                System.Diagnostics.Debug.WriteLine($"加载任务失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps the checked tab's element Name to a filter label. Any tab other than TabDownloading
        /// or TabCompleted selects "全部", which shows both sections.
        /// </summary>
        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb)
            {
                _selectedFilter = rb.Name switch
                {
                    "TabDownloading" => "下载中",
                    "TabCompleted" => "已完成",
                    _ => "全部"
                };

                // UpdateEmptyState returns early if its named elements are not assigned yet, which
                // covers a Checked event raised while the page is still being built.
                UpdateEmptyState();
            }
        }

        /// <summary>
        /// 任务添加事件处理
        /// </summary>
        private void OnTaskAdded(object? sender, DownloadTaskInfo task)
        {
            Dispatcher.InvokeAsync(() =>
            {
                var item = ConvertToDownloadItem(task);
                _allDownloads.Add(item);

                if (task.Status == DownloadStatus.Completed)
                {
                    _completedTasks.Add(item);
                }
                else
                {
                    _downloadingTasks.Add(item);
                }

                UpdateEmptyState();
            });
        }

        /// <summary>
        /// 任务更新事件处理
        /// </summary>
        private void OnTaskUpdated(object? sender, DownloadTaskInfo task)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // 查找任务在哪个列表中
                var existingInAll = _allDownloads.FirstOrDefault(d => d.Gid == task.Id);
                // All three lookups match on Gid equal to the manager's task Id, so the page
                // relies on one item per Id in each list.
                var existingInDownloading = _downloadingTasks.FirstOrDefault(d => d.Gid == task.Id);
                var existingInCompleted = _completedTasks.FirstOrDefault(d => d.Gid == task.Id);

                if (existingInAll != null)
                {
                    // 更新all列表
                    existingInAll.FileName = task.FileName;
                    existingInAll.Title = task.Title;
                    existingInAll.ThumbnailUrl = task.ThumbnailUrl;
                    existingInAll.TotalSize = task.TotalSize;
                    existingInAll.DownloadedSize = task.DownloadedSize;
                    existingInAll.Progress = task.Progress;
                    existingInAll.Speed = task.Speed;
                    existingInAll.Status = task.Status;
                    existingInAll.InstallStatus = task.InstallStatus;
                    existingInAll.InstallMessage = task.InstallMessage;

                    // Because the sublists hold the same instance as the master list, the move
                    // branches below insert existingInAll itself; that object already carries the
                    // values copied above.
                    bool isNowCompleted = task.Status == DownloadStatus.Completed;

                    // 处理列表移动
                    if (isNowCompleted && existingInDownloading != null)
                    {
                        // 从下载中移动到已完成（插入到顶部）
                        _downloadingTasks.Remove(existingInDownloading);
                        // Example: a task at 99% in "downloading" sends an update with status
                        // Completed. existingInDownloading is found, so the item leaves that list
                        // and appears first in "completed".
                        _completedTasks.Insert(0, existingInAll);
                    }
                    else if (!isNowCompleted && existingInCompleted != null)
                    {
                        // 从已完成移动到下载中
                        _completedTasks.Remove(existingInCompleted);
                        // Covers a completed task whose status goes back to something else, for
                        // example when it is restarted; it returns to the top of "downloading".
                        _downloadingTasks.Insert(0, existingInAll);
                    }
                    else if (existingInDownloading != null)
                    {
                        // 更新下载中列表
                        UpdateDownloadItem(existingInDownloading, task);
                    }
                    else if (existingInCompleted != null)
                    {
                        // 更新已完成列表
                        UpdateDownloadItem(existingInCompleted, task);
                    }
                }
                else
                {
                    // 任务不存在，添加新任务（插入到顶部）
                    var newItem = ConvertToDownloadItem(task);
                    _allDownloads.Add(newItem);
                    if (task.Status == DownloadStatus.Completed)
                    {
                        _completedTasks.Insert(0, newItem);
                    }
                    else
                    {
                        _downloadingTasks.Insert(0, newItem);
                    }
                }

                UpdateEmptyState();

                // 安装逻辑：自动安装改为后台静默执行
                if (task.Status == DownloadStatus.Completed && task.InstallStatus == InstallStatus.None)
                {
                    // The extension is lowercased, so "GAME.APK" and "game.apk" both qualify;
                    // other file types are never installed automatically.
                    var ext = Path.GetExtension(task.FileName).ToLower();
                    if (ext == ".apk" || ext == ".zip")
                    {
                        // The install runs on a thread-pool thread and is not awaited, so this
                        // handler returns immediately. Status changes made there reach the UI only
                        // through NotifyTaskUpdate and the dispatcher calls in these handlers.
                        _ = Task.Run(async () =>
                        {
                            await AutoInstallFile(task);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// 更新下载项
        /// </summary>
        private void UpdateDownloadItem(DownloadItem item, DownloadTaskInfo task)
        {
            item.FileName = task.FileName;
            item.Title = task.Title;
            item.ThumbnailUrl = task.ThumbnailUrl;
            item.TotalSize = task.TotalSize;
            item.DownloadedSize = task.DownloadedSize;
            item.Progress = task.Progress;
            item.Speed = task.Speed;
            item.Status = task.Status;
            item.InstallStatus = task.InstallStatus;
            item.InstallMessage = task.InstallMessage;
        }

        /// <summary>
        /// 任务删除事件处理
        /// </summary>
        private void OnTaskRemoved(object? sender, DownloadTaskInfo task)
        {
            Dispatcher.InvokeAsync(() =>
            {
                var existingInAll = _allDownloads.FirstOrDefault(d => d.Gid == task.Id);
                var existingInDownloading = _downloadingTasks.FirstOrDefault(d => d.Gid == task.Id);
                var existingInCompleted = _completedTasks.FirstOrDefault(d => d.Gid == task.Id);

                if (existingInAll != null)
                {
                    _allDownloads.Remove(existingInAll);
                }

                if (existingInDownloading != null)
                {
                    _downloadingTasks.Remove(existingInDownloading);
                }

                if (existingInCompleted != null)
                {
                    _completedTasks.Remove(existingInCompleted);
                }

                UpdateEmptyState();
            });
        }

        /// <summary>
        /// 将 DownloadTaskInfo 转换为 DownloadItem
        /// </summary>
        private DownloadItem ConvertToDownloadItem(DownloadTaskInfo task)
        {
            return new DownloadItem
            {
                Gid = task.Id,
                FileName = task.FileName,
                Title = task.Title,
                ThumbnailUrl = task.ThumbnailUrl,
                Url = task.Url,
                TotalSize = task.TotalSize,
                DownloadedSize = task.DownloadedSize,
                Progress = task.Progress,
                Speed = task.Speed,
                Status = task.Status,
                InstallStatus = task.InstallStatus,
                InstallMessage = task.InstallMessage
            };
        }

        /// <summary>
        /// Chooses between the empty placeholder and the scroll area from the master-list count,
        /// then shows sections according to _selectedFilter and whether they have items. Example:
        /// with filter "下载中", no downloading items and three completed ones, the placeholder is
        /// hidden, the scroll area is shown, and both sections are collapsed.
        /// </summary>
        private void UpdateEmptyState()
        {
            if (EmptyPanel == null || DownloadsScrollViewer == null || DownloadingSection == null || CompletedSection == null) return;
            if (_allDownloads.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                DownloadsScrollViewer.Visibility = Visibility.Collapsed;
            }
            else
            {
                EmptyPanel.Visibility = Visibility.Collapsed;
                DownloadsScrollViewer.Visibility = Visibility.Visible;

                // 根据筛选状态显示/隐藏区块
                switch (_selectedFilter)
                {
                    case "下载中":
                        DownloadingSection.Visibility = _downloadingTasks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                        CompletedSection.Visibility = Visibility.Collapsed;
                        break;
                    case "已完成":
                        DownloadingSection.Visibility = Visibility.Collapsed;
                        CompletedSection.Visibility = _completedTasks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                        break;
                    default:
                        DownloadingSection.Visibility = _downloadingTasks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                        CompletedSection.Visibility = _completedTasks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                        break;
                }
            }
            // 同步更新批量按钮状态
            UpdateBatchButtonStates();
        }

        /// <summary>
        /// Shows a pause icon when at least one downloading-list item has status Downloading,
        /// otherwise a play icon. This uses the same test StartPauseAllButton_Click uses to choose
        /// its action, so the icon matches what a click will do.
        /// </summary>
        private void UpdateBatchButtonStates()
        {
            if (StartPauseAllIcon == null || StartPauseAllButton == null) return;

            // The check is queued on the dispatcher, so it reads the lists after any changes
            // already queued ahead of it.
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // 检查是否有正在下载的任务
                    bool hasDownloading = _downloadingTasks.Any(t => t.Status == DownloadStatus.Downloading);

                    // 更新图标和提示
                    if (hasDownloading)
                    {
                        StartPauseAllIcon.Text = "⏸";
                        StartPauseAllButton.ToolTip = "全部暂停";
                    }
                    else
                    {
                        StartPauseAllIcon.Text = "▶";
                        StartPauseAllButton.ToolTip = "全部开始";
                    }
                }
                catch { }
            });
        }

        #endregion

        #region 按钮点击事件

        /// <summary>
        /// Builds the settings dialog in code. FindResource throws if any of the brush keys used
        /// here is not present in the resources it can reach. Only the auto-delete option is
        /// editable here, and Cancel or closing the window discards the checkbox change.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Window
            {
                Title = "下载设置",
                Width = 450,
                Height = 280,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize,
                Background = (Brush)FindResource("SystemControlBackgroundAltHighBrush")
            };

            var panel = new StackPanel { Margin = new Thickness(24) };

            // 标题
            panel.Children.Add(new TextBlock
            {
                Text = "下载设置",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 16)
            });

            // 设置选项
            var settingsCard = new Border
            {
                Background = (Brush)FindResource("SystemControlBackgroundChromeMediumLowBrush"),
                BorderBrush = (Brush)FindResource("SystemControlForegroundBaseMediumLowBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 16)
            };

            var settingsPanel = new StackPanel();

            // 自动删除选项
            var autoDeleteCheck = new CheckBox
            {
                Content = "APK/ZIP 安装后自动删除源文件",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                IsChecked = _autoDeleteAfterInstall
            };
            settingsPanel.Children.Add(autoDeleteCheck);

            settingsPanel.Children.Add(new TextBlock
            {
                Text = "下载的 APK 和 ZIP 文件安装成功后将自动删除，节省磁盘空间",
                FontSize = 12,
                Foreground = (Brush)FindResource("SystemControlForegroundBaseMediumBrush"),
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            settingsCard.Child = settingsPanel;
            panel.Children.Add(settingsCard);

            // 按钮
            var buttonPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            var cancelButton = new Button
            {
                Content = "取消",
                Width = 100,
                Height = 36,
                Margin = new Thickness(0, 0, 8, 0)
            };
            cancelButton.Click += (s, ev) => dialog.Close();
            buttonPanel.Children.Add(cancelButton);

            var saveButton = new Button
            {
                Content = "保存",
                Width = 100,
                Height = 36,
                Background = new SolidColorBrush(Color.FromRgb(0, 120, 212)),
                Foreground = new SolidColorBrush(Colors.White)
            };
            saveButton.Click += (s, ev) =>
            {
                // An indeterminate checkbox state (null) is saved as false.
                _autoDeleteAfterInstall = autoDeleteCheck.IsChecked ?? false;
                SaveSettings();
                ModernMessageBox.ShowSuccess("设置已保存", "成功", dialog);
                dialog.Close();
            };
            buttonPanel.Children.Add(saveButton);

            panel.Children.Add(buttonPanel);

            dialog.Content = panel;
            dialog.ShowDialog();
        }

        /// <summary>
        /// 从摸趣窗口添加下载
        /// </summary>
        public void AddDownloadFromTallaNex(string url, string title, string thumbnailUrl)
        {
            // 从设置中重新加载下载路径
            string settingDownloadPath = UserStateManager.Instance.GetSetting("DownloadPath");
            if (!string.IsNullOrEmpty(settingDownloadPath) && settingDownloadPath != _downloadPath)
            {
                _downloadPath = settingDownloadPath;
                _downloadManager.SetDownloadPath(_downloadPath);
            }

            // 使用 NativeDownloadManager 添加任务
            _downloadManager.AddTask(url, null, title, thumbnailUrl);
        }

        /// <summary>
        /// 新建下载按钮点击
        /// </summary>
        private void NewDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new NewDownloadDialog
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true)
            {
                // 指定了文件名时保存到下载目录下的该文件名
                string savePath = dialog.FileName != null ? Path.Combine(_downloadManager.DownloadPath, dialog.FileName) : null;
                _downloadManager.AddTask(dialog.DownloadUrl, savePath, dialog.DownloadTitle ?? dialog.FileName, dialog.ThumbnailUrl);
            }
        }

        /// <summary>
        /// 暂停/继续按钮点击
        /// </summary>
        private async void PauseResumeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DownloadItem item)
            {
                if (item.Status == DownloadStatus.Downloading)
                {
                    // 暂停下载
                    _downloadManager.PauseTask(item.Gid);
                }
                else if (item.Status == DownloadStatus.Paused || item.Status == DownloadStatus.Waiting || item.Status == DownloadStatus.Error)
                {
                    // 开始/继续下载 (异步，非阻塞)
                    await _downloadManager.StartTaskAsync(item.Gid);
                }
                else if (item.Status == DownloadStatus.Completed)
                {
                    // 重新安装已下载的文件
                    var task = _downloadManager.GetAllTasks().FirstOrDefault(t => t.Id == item.Gid);
                    if (task != null)
                    {
                        await ManualInstallFile(task);
                    }
                }
            }
        }

        /// <summary>
        /// 删除按钮点击
        /// </summary>
        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DownloadItem item)
            {
                var result = ModernConfirmDialog.Show(
                    "确认删除",
                    "确定要删除下载任务吗？\n\n" + item.Title + "\n\n文件也会被删除。",
                    Window.GetWindow(this),
                    "删除",
                    "取消",
                    "🗑");

                if (result)
                {
                    await _downloadManager.DeleteTaskAsync(item.Gid, deleteFile: true);
                }
            }
        }

        /// <summary>
        /// 失败显示详情按钮
        /// </summary>
        private void ShowErrorDetails_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DownloadItem item)
            {
                var msg = item.InstallMessage;
                if (string.IsNullOrEmpty(msg)) msg = "未知错误";

                ModernMessageBox.ShowError($"任务：{item.Title}\n\n错误详情：\n{msg}", "安装失败详情", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// 安装按钮点击
        /// </summary>
        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DownloadItem item)
            {
                // 检查是否正在安装中，防止重复点击
                if (item.InstallStatus == InstallStatus.Extracting || item.InstallStatus == InstallStatus.Installing)
                {
                    ModernMessageBox.ShowWarning("正在安装中，请耐心等待...", "提示", Window.GetWindow(this));
                    return;
                }

                // 从下载管理器获取任务信息
                var task = _downloadManager.GetAllTasks().FirstOrDefault(t => t.Id == item.Gid);
                if (task == null)
                {
                    ModernMessageBox.ShowError("任务不存在", "错误", Window.GetWindow(this));
                    return;
                }

                await ManualInstallFile(task);
            }
        }

        /// <summary>
        /// 手动安装文件
        /// </summary>
        private async Task ManualInstallFile(DownloadTaskInfo task)
        {
            try
            {
                if (!File.Exists(task.FilePath))
                {
                    ModernMessageBox.ShowWarning(
                        $"文件已被删除或移动\n\n文件名：{task.FileName}\n原路径：{task.FilePath}\n\n请检查文件是否存在。",
                        "文件不存在",
                        Window.GetWindow(this));
                    task.InstallStatus = InstallStatus.InstallFailed;
                    task.InstallMessage = "文件不存在";
                    _downloadManager.NotifyTaskUpdate(task);
                    return;
                }

                if (!await _adbHelper.IsDeviceConnected())
                {
                    // Returns without changing InstallStatus, so the task keeps whatever state it
                    // had before the click.
                    ModernMessageBox.ShowWarning("设备未连接，请先连接 Quest 设备", "提示", Window.GetWindow(this));
                    return;
                }

                var ext = Path.GetExtension(task.FileName).ToLower();
                bool success = false;

                if (ext == ".apk")
                {
                    task.InstallStatus = InstallStatus.Installing;
                    task.InstallMessage = "正在安装APK...";
                    _downloadManager.NotifyTaskUpdate(task);
                    success = await InstallApkFile(task);
                }
                else if (ext == ".zip")
                {
                    // For ZIPs, the helper sets Extracting and Installing itself, so there is no
                    // Installing step here as in the APK branch.
                    success = await InstallZipFileWithProgress(task);
                }
                else
                {
                    ModernMessageBox.ShowInformation("不支持的文件类型: " + ext, "提示", Window.GetWindow(this));
                    return;
                }

                if (success)
                {
                    task.InstallStatus = InstallStatus.InstallCompleted;
                    task.InstallMessage = "安装完成";

                    if (_autoDeleteAfterInstall)
                    {
                        try
                        {
                            // The file is deleted here first, so the manager is told to drop the
                            // task without touching the file. The early return skips the final
                            // NotifyTaskUpdate because the task is being removed.
                            File.Delete(task.FilePath);
                            _downloadManager.DeleteTask(task.Id, deleteFile: false);
                            ModernMessageBox.ShowSuccess(
                                "安装成功！\n\n" + task.Title + "\n\n文件已自动删除",
                                "成功",
                                Window.GetWindow(this));
                            return;
                        }
                        catch
                        {
                            // If the delete throws, the task stays in the list marked
                            // InstallCompleted, and the success message leaves out the note that
                            // the file was deleted.
                            ModernMessageBox.ShowSuccess("安装成功！\n\n" + task.Title, "成功", Window.GetWindow(this));
                        }
                    }
                    else
                    {
                        ModernMessageBox.ShowSuccess("安装成功！\n\n" + task.Title, "成功", Window.GetWindow(this));
                    }
                }
                else
                {
                    task.InstallStatus = InstallStatus.InstallFailed;
                    // InstallMessage already holds the reason written by InstallApkFile or
                    // InstallZipFileWithProgress, for example an INSTALL_FAILED code.
                    ModernMessageBox.ShowError("安装失败\n\n" + task.InstallMessage, "失败", Window.GetWindow(this));
                }
                _downloadManager.NotifyTaskUpdate(task);
            }
            catch (Exception ex)
            {
                task.InstallStatus = InstallStatus.InstallFailed;
                task.InstallMessage = ex.Message;
                _downloadManager.NotifyTaskUpdate(task);
                ModernMessageBox.ShowError("安装出错：" + ex.Message, "错误", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// 自动安装文件（后台执行，不阻塞 UI）
        /// </summary>
        private async Task AutoInstallFile(DownloadTaskInfo task)
        {
            try
            {
                var autoInstall = UserStateManager.Instance.GetSetting("AutoInstall");
                // Only the exact string "False" turns this off, so a missing "AutoInstall" setting
                // means automatic install is on.
                if (autoInstall == "False")
                    return;

                if (!await _adbHelper.IsDeviceConnected())
                {
                    // Unlike the manual path, a missing device is recorded as a failed install,
                    // and the task then no longer has status None, so later updates do not start
                    // another attempt.
                    task.InstallStatus = InstallStatus.InstallFailed;
                    task.InstallMessage = "设备未连接";
                    _downloadManager.NotifyTaskUpdate(task);
                    return;
                }

                var ext = Path.GetExtension(task.FileName).ToLower();
                bool success = false;

                if (ext == ".apk")
                {
                    task.InstallStatus = InstallStatus.Installing;
                    task.InstallMessage = "正在安装APK...";
                    _downloadManager.NotifyTaskUpdate(task);
                    success = await InstallApkFile(task);
                }
                else if (ext == ".zip")
                {
                    success = await InstallZipFileWithProgress(task);
                }

                if (success)
                {
                    task.InstallStatus = InstallStatus.InstallCompleted;
                    task.InstallMessage = "安装完成";

                    // 安装成功后才删除（只有设置开启时才删除）
                    if (_autoDeleteAfterInstall)
                    {
                        try
                        {
                            File.Delete(task.FilePath);
                            _downloadManager.DeleteTask(task.Id, deleteFile: false);
                            return;
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    task.InstallStatus = InstallStatus.InstallFailed;
                    // This replaces any specific reason set by the install helpers, such as an
                    // INSTALL_FAILED code, with a generic failure text.
                    task.InstallMessage = "安装失败";
                }
                _downloadManager.NotifyTaskUpdate(task);
            }
            catch (Exception ex)
            {
                task.InstallStatus = InstallStatus.InstallFailed;
                task.InstallMessage = ex.Message;
                _downloadManager.NotifyTaskUpdate(task);
            }
        }

        /// <summary>
        /// Installs one APK with adb "install -g -r" (grant runtime permissions, replace an
        /// existing app). It decides the result from the command output text rather than an exit
        /// code, and it writes the reason for failure into task.InstallMessage.
        /// </summary>
        private async Task<bool> InstallApkFile(DownloadTaskInfo task)
        {
            try
            {
                var args = $"install -g -r \"{task.FilePath}\"";
                var res = await _adbHelper.ExecuteAdbCommandPublic(args);

                // The Success check runs first and ignores case.
                if (res.Contains("Success", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (res.Contains("INSTALL_FAILED", StringComparison.OrdinalIgnoreCase) || res.Contains("Failure", StringComparison.OrdinalIgnoreCase))
                {
                    // Pulls the bracketed failure code out of the output, for example "Failure
                    // [INSTALL_FAILED_VERSION_DOWNGRADE]" gives
                    // "INSTALL_FAILED_VERSION_DOWNGRADE". Output that mentions a failure without a
                    // bracketed code gets the generic "unknown error" text.
                    var match = System.Text.RegularExpressions.Regex.Match(res, @"\[(INSTALL_FAILED_[^\]]+)\]");
                    string failCode = match.Success ? match.Groups[1].Value : "未知错误";
                    task.InstallMessage = failCode;
                    return false;
                }

                // Output with neither a success nor a failure marker still counts as a failed
                // install.
                task.InstallMessage = "安装失败";
                return false;
            }
            catch (Exception ex)
            {
                task.InstallMessage = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Extracts a ZIP, installs every APK inside it, and pushes top-level OBB-style folders to
        /// the device. The result is true if at least one APK installed; OBB copy results do not
        /// affect it. The extraction folder is deleted afterwards on both the success and the
        /// exception path.
        /// </summary>
        private async Task<bool> InstallZipFileWithProgress(DownloadTaskInfo task)
        {
            string zipPath = task.FilePath;
            // The folder sits under the configured download path, not next to the ZIP, and is
            // named after the ZIP without its extension; for example "Game.zip" extracts to
            // "<download path>\Game".
            string extractDir = System.IO.Path.Combine(_downloadPath, System.IO.Path.GetFileNameWithoutExtension(zipPath));

            try
            {
                // 1. 解压
                task.InstallStatus = InstallStatus.Extracting;
                task.InstallMessage = "正在解压ZIP...";
                _downloadManager.NotifyTaskUpdate(task);

                await Task.Run(() =>
                {
                    // Any earlier extraction with the same name is removed first, so leftover
                    // files are not mixed into this install.
                    if (System.IO.Directory.Exists(extractDir))
                    {
                        System.IO.Directory.Delete(extractDir, true);
                    }
                    // The code-pages provider must be registered before
                    // Encoding.GetEncoding("GBK") can be called on .NET Core and later; GBK is
                    // used to decode the entry names in the archive.
                    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                    System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractDir, System.Text.Encoding.GetEncoding("GBK"));
                });

                // APKs are searched in every subfolder, but OBB folders only at the top level and
                // only when their names start with one of the listed prefixes.
                var apkFiles = System.IO.Directory.GetFiles(extractDir, "*.apk", System.IO.SearchOption.AllDirectories);
                var obbDirs = System.IO.Directory.GetDirectories(extractDir, "com.*", System.IO.SearchOption.TopDirectoryOnly)
                    .Concat(System.IO.Directory.GetDirectories(extractDir, "jp.*", System.IO.SearchOption.TopDirectoryOnly))
                    .Concat(System.IO.Directory.GetDirectories(extractDir, "nif.*", System.IO.SearchOption.TopDirectoryOnly))
                    .Concat(System.IO.Directory.GetDirectories(extractDir, "ru.*", System.IO.SearchOption.TopDirectoryOnly))
                    .Concat(System.IO.Directory.GetDirectories(extractDir, "games.*", System.IO.SearchOption.TopDirectoryOnly))
                    .ToArray();

                bool anySuccess = false;
                // This default stays as the message when the ZIP holds no APKs; otherwise it is
                // replaced by the last failing APK's reason.
                string failMessage = "ZIP中未找到APK文件";

                // 2. 安装 APK
                for (int i = 0; i < apkFiles.Length; i++)
                {
                    var apk = apkFiles[i];
                    task.InstallStatus = InstallStatus.Installing;
                    task.InstallMessage = $"正在安装 APK ({i + 1}/{apkFiles.Length})...";
                    _downloadManager.NotifyTaskUpdate(task);

                    // The throwaway task receives any failure message from InstallApkFile; the
                    // last one becomes the visible task's message if no APK installs.
                    var tempTask = new DownloadTaskInfo { FilePath = apk, FileName = System.IO.Path.GetFileName(apk) };
                    bool ok = await InstallApkFile(tempTask);
                    if (ok) anySuccess = true;
                    else failMessage = tempTask.InstallMessage;
                }

                // 3. 安装 OBB
                for (int i = 0; i < obbDirs.Length; i++)
                {
                    var obbDir = obbDirs[i];
                    string obbName = System.IO.Path.GetFileName(obbDir);
                    task.InstallStatus = InstallStatus.Installing;
                    task.InstallMessage = $"正在复制 OBB ({i + 1}/{obbDirs.Length})...";
                    _downloadManager.NotifyTaskUpdate(task);

                    // Wraps the device path in single quotes for the device shell and turns each
                    // embedded quote into '\'' so the name cannot end the quoting; for example the
                    // name a'b gives '/sdcard/Android/obb/a'\''b'.
                    string quotedObbPath = "'/sdcard/Android/obb/" + obbName.Replace("'", "'\\''") + "'";
                    await _adbHelper.ExecuteAdbCommandPublic($"shell mkdir -p {quotedObbPath}");
                    // Pushes the whole local folder into /sdcard/Android/obb/, so it ends up in a
                    // subfolder with the same name; the output of both commands is not checked.
                    await _adbHelper.ExecuteAdbCommandPublic($"push \"{obbDir}\" /sdcard/Android/obb/");
                }

                try
                {
                    await Task.Run(() =>
                    {
                        System.IO.Directory.Delete(extractDir, true);
                    });
                }
                catch { }

                if (!anySuccess)
                    task.InstallMessage = failMessage;
                return anySuccess;
            }
            catch (Exception ex)
            {
                // The exception message becomes the reason. Cleanup is then attempted only if the
                // folder exists, since extraction may have failed before creating it.
                task.InstallMessage = ex.Message;
                try
                {
                    if (System.IO.Directory.Exists(extractDir))
                    {
                        await Task.Run(() =>
                        {
                            System.IO.Directory.Delete(extractDir, true);
                        });
                    }
                }
                catch { }
                return false;
            }
        }

        #endregion

        #region 批量操作事件处理

        /// <summary>
        /// 全部开始/暂停按钮点击事件
        /// </summary>
        private void StartPauseAllButton_Click(object sender, RoutedEventArgs e)
        {
            // 检查是否有正在下载的任务
            bool hasDownloading = _downloadingTasks.Any(t => t.Status == DownloadStatus.Downloading);

            if (hasDownloading)
            {
                // 有下载中的任务，执行暂停
                PauseAllDownloading();
            }
            else
            {
                // 没有下载中的任务，执行开始全部
                StartAllPending();
            }
        }

        /// <summary>
        /// 全部暂停
        /// </summary>
        private void PauseAllDownloading()
        {
            // The list is copied first so the loop does not enumerate a live collection that
            // manager events may change.
            var downloadingTasks = _downloadingTasks.Where(t => t.Status == DownloadStatus.Downloading).ToList();

            if (downloadingTasks.Count == 0)
            {
                ModernMessageBox.ShowInformation("没有正在下载的任务", "提示", Window.GetWindow(this));
                return;
            }

            foreach (var task in downloadingTasks)
            {
                _downloadManager.PauseTask(task.Gid);
            }
        }

        /// <summary>
        /// 全部开始
        /// </summary>
        private void StartAllPending()
        {
            var tasksToStart = _downloadingTasks.Where(t =>
                t.Status == DownloadStatus.Paused ||
                t.Status == DownloadStatus.Waiting ||
                t.Status == DownloadStatus.Error
            ).ToList();

            if (tasksToStart.Count == 0)
            {
                ModernMessageBox.ShowInformation("没有可以开始的任务", "提示", Window.GetWindow(this));
                return;
            }

            foreach (var task in tasksToStart)
            {
                // The starts are not awaited, so all of them run at the same time, and any
                // exception from one of them is not observed here.
                _ = _downloadManager.StartTaskAsync(task.Gid);
            }
        }

        /// <summary>
        /// 全部删除（下载中）
        /// </summary>
        private async void DeleteAllDownloadingButton_Click(object sender, RoutedEventArgs e)
        {
            if (_downloadingTasks.Count == 0)
            {
                ModernMessageBox.ShowInformation("没有下载中的任务", "提示", Window.GetWindow(this));
                return;
            }

            var result = ModernConfirmDialog.Show(
                "批量删除确认",
                $"确定要删除所有下载中的任务吗？\n\n共 {_downloadingTasks.Count} 个任务\n\n文件也会被删除。",
                Window.GetWindow(this),
                "删除",
                "取消",
                "🗑"
            );

            if (result)
            {
                // A copy is taken because each delete leads OnTaskRemoved to remove items from
                // _downloadingTasks while this loop is still running. Deletes run one at a time,
                // and the reported count is the size of the copy, not a count of confirmed
                // deletions.
                var tasks = _downloadingTasks.ToList();
                foreach (var task in tasks)
                {
                    await _downloadManager.DeleteTaskAsync(task.Gid, deleteFile: true);
                }

                ModernMessageBox.ShowSuccess($"已删除 {tasks.Count} 个任务", "成功", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// 全部删除（已完成）
        /// </summary>
        private async void DeleteAllCompletedButton_Click(object sender, RoutedEventArgs e)
        {
            if (_completedTasks.Count == 0)
            {
                ModernMessageBox.ShowInformation("没有已完成的任务", "提示", Window.GetWindow(this));
                return;
            }

            var result = ModernConfirmDialog.Show(
                "批量删除确认",
                $"确定要删除所有已完成的任务吗？\n\n共 {_completedTasks.Count} 个任务\n\n文件也会被删除。",
                Window.GetWindow(this),
                "删除",
                "取消",
                "🗑"
            );

            if (result)
            {
                // Same copy-then-delete order as for the downloading list, for the same reason.
                var tasks = _completedTasks.ToList();
                foreach (var task in tasks)
                {
                    await _downloadManager.DeleteTaskAsync(task.Gid, deleteFile: true);
                }

                ModernMessageBox.ShowSuccess($"已删除 {tasks.Count} 个任务", "成功", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// 安装VR头显助手到设备
        /// </summary>
        private async void InstallVRMooButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 首先检查是否有设备连接
                string devicesOutput = await _adbHelper.ExecuteAdbCommandPublic("devices");

                // The output's header line already contains the word "device", so the segment
                // count is the actual test: output with two or fewer newline-separated segments is
                // treated as having no device listed.
                if (string.IsNullOrEmpty(devicesOutput) ||
                    !devicesOutput.Contains("device") ||
                    devicesOutput.Split('\n').Length <= 2)
                {
                    ModernMessageBox.ShowWarning(
                        "未检测到设备连接\n\n请确保：\n1. 设备已通过USB连接或无线连接\n2. 设备已开启USB调试模式\n3. 设备已授权此电脑",
                        "无设备连接",
                        Window.GetWindow(this));
                    return;
                }

                // 设备已连接，继续安装流程
                if (!ModernMessageBox.ShowQuestion(
                    "确定要安装VR头显助手版到设备吗？\n\n这是一个专为VR头显优化的助手应用，\n可以在头显中快速管理和安装应用。",
                    "安装确认",
                    Window.GetWindow(this)))
                {
                    return;
                }

                // 禁用按钮并显示加载状态
                InstallVRMooButton.IsEnabled = false;
                InstallVRMooButton.Opacity = 0.6;

                // 获取APK文件路径
                string apkPath = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "assets",
                    "vrmoo.apk");

                if (!System.IO.File.Exists(apkPath))
                {
                    ModernMessageBox.ShowError(
                        "找不到VR助手APK文件\n\n路径：" + apkPath + "\n\n请确保assets文件夹完整。",
                        "文件缺失",
                        Window.GetWindow(this));
                    return;
                }

                // 显示安装进度对话框
                var progressWindow = new Window
                {
                    Title = "正在安装",
                    Width = 400,
                    Height = 200,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = Window.GetWindow(this),
                    ResizeMode = ResizeMode.NoResize,
                    WindowStyle = WindowStyle.ToolWindow
                };

                var progressPanel = new StackPanel { Margin = new Thickness(24) };
                progressPanel.Children.Add(new TextBlock
                {
                    Text = "📱 正在安装VR头显助手...",
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 16)
                });

                var progressBar = new System.Windows.Controls.ProgressBar
                {
                    IsIndeterminate = true,
                    Height = 6,
                    Margin = new Thickness(0, 0, 0, 16)
                };
                progressPanel.Children.Add(progressBar);

                var statusText = new TextBlock
                {
                    Text = "正在传输APK文件到设备...",
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                    TextWrapping = TextWrapping.Wrap
                };
                progressPanel.Children.Add(statusText);

                progressWindow.Content = progressPanel;
                // Show, not ShowDialog, so execution continues to the awaited install while the
                // window stays open.
                progressWindow.Show();

                // 执行安装
                try
                {
                    // This install uses only -r, with no -g, and the Success check below is
                    // case-sensitive, unlike InstallApkFile.
                    string result = await _adbHelper.ExecuteAdbCommandPublic($"install -r \"{apkPath}\"");

                    progressWindow.Close();

                    if (result != null && result.Contains("Success"))
                    {
                        ModernMessageBox.ShowSuccess(
                            "✅ VR头显助手安装成功！\n\n" +
                            "您现在可以在VR头显中打开助手应用，\n" +
                            "快速管理和安装其他应用了。",
                            "安装成功",
                            Window.GetWindow(this));
                    }
                    else
                    {
                        ModernMessageBox.ShowError(
                            "安装失败\n\n" + result + "\n\n可能原因：\n1. 设备存储空间不足\n2. 签名冲突（请先卸载旧版本）\n3. 设备权限限制",
                            "安装失败",
                            Window.GetWindow(this));
                    }
                }
                catch (Exception ex)
                {
                    // The progress window is closed on both the success and the exception path
                    // before any message box is shown.
                    progressWindow.Close();
                    ModernMessageBox.ShowError(
                        "安装过程出错：\n" + ex.Message,
                        "错误",
                        Window.GetWindow(this));
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError(
                    "操作失败：\n" + ex.Message,
                    "错误",
                    Window.GetWindow(this));
            }
            finally
            {
                // 恢复按钮状态
                InstallVRMooButton.IsEnabled = true;
                InstallVRMooButton.Opacity = 1;
            }
        }

        #endregion
    }
}
