/*
 * Queues APK files, ZIP archives and folders as InstallTask rows and installs them one after
 * another over adb. AddPaths classifies each path and adds a Pending task to _tasks, which
 * TasksList displays directly. StartInstallButton_Click works through the Pending tasks it
 * captured and dispatches on type: InstallApk runs adb install, InstallZip extracts to a temporary
 * folder and hands it to InstallFolder, and InstallFolder installs every APK and pushes OBB
 * folders. Each step returns null on success or an error text, which becomes the task's status
 * line. While _isInstalling is set, drops, clearing and removing the running task are refused.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Ookii.Dialogs.Wpf;
using QuestCastingTool.Utils;
using QuestCastingTool.Windows;

namespace QuestCastingTool.Pages
{
    /// <summary>
    /// 安装应用页面：从电脑批量安装 APK、ZIP 和文件夹
    /// </summary>
    public partial class InstallAppPage : Page
    {
        private readonly AdbHelper _adbHelper;
        /// <summary>
        /// Bound to TasksList in the constructor, so every change shows at once.
        /// </summary>
        private readonly ObservableCollection<InstallTask> _tasks = new ObservableCollection<InstallTask>();
        /// <summary>
        /// True only while the install loop runs; reset in finally.
        /// </summary>
        private bool _isInstalling;

        public InstallAppPage(AdbHelper adbHelper)
        {
            InitializeComponent();
            _adbHelper = adbHelper;
            TasksList.ItemsSource = _tasks;
        }

        #region 添加任务

        private void AddFilesButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择要安装的文件",
                Filter = "应用文件 (*.apk;*.zip)|*.apk;*.zip|APK 文件 (*.apk)|*.apk|ZIP 文件 (*.zip)|*.zip",
                Multiselect = true
            };

            if (dialog.ShowDialog() == true)
            {
                AddPaths(dialog.FileNames);
            }
        }

        private void AddFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "选择包含 APK 和 OBB 的文件夹",
                UseDescriptionForTitle = true
            };

            if (dialog.ShowDialog() == true)
            {
                AddPaths(new[] { dialog.SelectedPath });
            }
        }

        private void Page_DragOver(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only for file drops and only while no batch is installing.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) && !_isInstalling ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Page_Drop(object sender, DragEventArgs e)
        {
            if (!_isInstalling && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            {
                AddPaths(paths);
            }
        }

        /// <summary>
        /// 文件夹为 Folder，.apk/.zip 按扩展名分类，其他文件拒绝
        /// </summary>
        private void AddPaths(IEnumerable<string> paths)
        {
            var refused = new List<string>();
            foreach (var path in paths)
            {
                InstallTaskType type;
                // The folder check comes first, so a folder whose name ends in .apk is still
                // handled as a folder.
                if (Directory.Exists(path))
                {
                    type = InstallTaskType.Folder;
                }
                else if (Path.GetExtension(path).Equals(".apk", StringComparison.OrdinalIgnoreCase))
                {
                    type = InstallTaskType.Apk;
                }
                else if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    type = InstallTaskType.Zip;
                }
                else
                {
                    // Refused names are reported together after the loop, and the accepted paths
                    // are still added.
                    refused.Add(Path.GetFileName(path));
                    continue;
                }

                _tasks.Add(new InstallTask
                {
                    Path = path,
                    FileName = new DirectoryInfo(path).Name,
                    Type = type,
                    Status = AppInstallStatus.Pending
                });
            }

            UpdateEmptyState();

            if (refused.Count > 0)
            {
                ModernMessageBox.ShowWarning($"以下文件不是 APK 或 ZIP，已忽略：\n\n{string.Join("\n", refused)}", "不支持的文件", Window.GetWindow(this));
            }
        }

        private void RemoveTaskButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is InstallTask task)
            {
                // Only the task that is installing now is protected. A pending task can be removed
                // during a batch, and the loop then skips it.
                if (_isInstalling && task.Status == AppInstallStatus.Processing)
                {
                    ModernMessageBox.ShowWarning("正在安装中，请耐心等待...", "提示", Window.GetWindow(this));
                    return;
                }
                _tasks.Remove(task);
                UpdateEmptyState();
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isInstalling)
            {
                ModernMessageBox.ShowWarning("正在安装中，请耐心等待...", "提示", Window.GetWindow(this));
                return;
            }
            _tasks.Clear();
            UpdateEmptyState();
        }

        private void UpdateEmptyState()
        {
            EmptyPanel.Visibility = _tasks.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TasksScrollViewer.Visibility = _tasks.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion

        #region 安装

        private async void StartInstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isInstalling) return;

            // Captures the Pending tasks once. Tasks added later wait for the next click, and
            // failed or finished ones are not retried because their status is no longer Pending.
            var pending = _tasks.Where(t => t.Status == AppInstallStatus.Pending).ToList();
            if (pending.Count == 0)
            {
                ModernMessageBox.ShowInformation("没有等待安装的任务", "提示", Window.GetWindow(this));
                return;
            }

            if (!await _adbHelper.IsDeviceConnected())
            {
                ModernMessageBox.ShowWarning("设备未连接，请先连接 Quest 设备", "提示", Window.GetWindow(this));
                return;
            }

            _isInstalling = true;
            SetButtonsEnabled(false);
            int successCount = 0;
            int failedCount = 0;

            try
            {
                foreach (var task in pending)
                {
                    // 安装期间被移除的任务跳过，不计数
                    if (!_tasks.Contains(task)) continue;
                    task.Status = AppInstallStatus.Processing;
                    string error;
                    try
                    {
                        // Folder is the default branch, so any type other than Apk or Zip installs
                        // as a folder.
                        error = task.Type switch
                        {
                            InstallTaskType.Apk => await InstallApk(task, task.Path),
                            InstallTaskType.Zip => await InstallZip(task),
                            _ => await InstallFolder(task, task.Path)
                        };
                    }
                    catch (Exception ex)
                    {
                        // An exception from any step, such as an OBB push error inside
                        // InstallFolder, marks only this task Failed and the loop goes on.
                        error = ex.Message;
                    }

                    if (error == null)
                    {
                        task.StatusText = "安装成功";
                        task.Status = AppInstallStatus.Success;
                        successCount++;
                    }
                    else
                    {
                        task.StatusText = $"安装失败：{error}";
                        task.Status = AppInstallStatus.Failed;
                        failedCount++;
                    }
                }
            }
            finally
            {
                _isInstalling = false;
                SetButtonsEnabled(true);
            }

            // Skipped tasks count in neither total, so success plus failure can be less than
            // pending.Count.
            var summary = $"安装完成\n\n成功：{successCount} 个\n失败：{failedCount} 个";
            if (failedCount == 0)
                ModernMessageBox.ShowSuccess(summary, "完成", Window.GetWindow(this));
            else
                ModernMessageBox.ShowWarning(summary, "完成", Window.GetWindow(this));
        }

        private void SetButtonsEnabled(bool enabled)
        {
            AddFilesButton.IsEnabled = enabled;
            AddFolderButton.IsEnabled = enabled;
            ClearButton.IsEnabled = enabled;
            StartInstallButton.IsEnabled = enabled;
        }

        /// <summary>
        /// 与下载管理的 APK 安装相同：install -g -r，成功返回 null，否则返回 INSTALL_FAILED_ 代码
        /// </summary>
        private async Task<string> InstallApk(InstallTask task, string apkPath)
        {
            task.StatusText = $"正在安装 {Path.GetFileName(apkPath)}...";
            string res;
            try
            {
                // -g grants the permissions listed in the manifest, and -r reinstalls over an
                // existing copy.
                res = await _adbHelper.ExecuteAdbCommandPublic($"install -g -r \"{apkPath}\"");
            }
            catch (Exception ex)
            {
                // adb 把安装失败写到 stderr 并返回 1：作为该 APK 的结果，任务继续
                return ex.Message;
            }

            // 'Success' anywhere in the output, in any case, counts as installed.
            if (res.Contains("Success", StringComparison.OrdinalIgnoreCase))
                return null;

            if (res.Contains("INSTALL_FAILED", StringComparison.OrdinalIgnoreCase) || res.Contains("Failure", StringComparison.OrdinalIgnoreCase))
            {
                // Extracts the bracketed code; for example 'Failure
                // [INSTALL_FAILED_VERSION_DOWNGRADE]' returns INSTALL_FAILED_VERSION_DOWNGRADE. A
                // failure without such a code returns the unknown-error text.
                var match = Regex.Match(res, @"\[(INSTALL_FAILED_[^\]]+)\]");
                return match.Success ? match.Groups[1].Value : "未知错误";
            }

            // Output that has neither marker still counts as a failure.
            return "安装失败";
        }

        /// <summary>
        /// 按 GBK 文件名解压到下载目录下的临时文件夹，按文件夹安装，完成后删除临时文件夹
        /// </summary>
        private async Task<string> InstallZip(InstallTask task)
        {
            // The eight-character GUID suffix keeps the extractions of two ZIPs with the same name
            // apart; for example game.zip extracts to InstallTemp/game_<8 hex chars>.
            string extractDir = Path.Combine(NativeDownloadManager.Instance.DownloadPath, "InstallTemp", Path.GetFileNameWithoutExtension(task.Path) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                task.StatusText = "正在解压ZIP...";
                await Task.Run(() =>
                {
                    // Registering the code-pages provider lets GetEncoding return GBK, which is
                    // then used to decode the archive's entry names.
                    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                    System.IO.Compression.ZipFile.ExtractToDirectory(task.Path, extractDir, System.Text.Encoding.GetEncoding("GBK"));
                });

                return await InstallFolder(task, extractDir);
            }
            finally
            {
                // Cleanup runs after success or an exception, and errors while deleting are
                // ignored so they never replace the install result.
                try
                {
                    if (Directory.Exists(extractDir))
                        await Task.Run(() => Directory.Delete(extractDir, true));
                }
                catch { }
            }
        }

        /// <summary>
        /// 安装文件夹中所有 APK，并把顶层的 com.* 等数据文件夹复制到 /sdcard/Android/obb/；至少一个 APK 成功即为成功
        /// </summary>
        private async Task<string> InstallFolder(InstallTask task, string folder)
        {
            // APKs are searched in every subfolder, but OBB folders only at the top level and only
            // by the listed name prefixes.
            var apkFiles = Directory.GetFiles(folder, "*.apk", SearchOption.AllDirectories);
            var obbDirs = new[] { "com.*", "jp.*", "nif.*", "ru.*", "games.*" }
                .SelectMany(pattern => Directory.GetDirectories(folder, pattern, SearchOption.TopDirectoryOnly))
                .ToArray();

            if (apkFiles.Length == 0)
                return "未找到 APK 文件";

            bool anySuccess = false;
            string lastError = null;
            // Every APK is tried even after a failure. The result is null if any one succeeded,
            // otherwise the last error; for example, three APKs where only the second installs
            // count as success.
            for (int i = 0; i < apkFiles.Length; i++)
            {
                task.StatusText = $"正在安装 APK ({i + 1}/{apkFiles.Length})...";
                var error = await InstallApk(task, apkFiles[i]);
                if (error == null)
                    anySuccess = true;
                else
                    lastError = error;
            }

            // OBB copying runs even when every APK failed, and an adb error here is thrown to the
            // caller rather than collected.
            for (int i = 0; i < obbDirs.Length; i++)
            {
                string obbName = Path.GetFileName(obbDirs[i]);
                task.StatusText = $"正在复制 OBB ({i + 1}/{obbDirs.Length})...";
                // Single-quotes the name for the device shell and writes an embedded quote as '\''
                // so that a name like it's stays one argument.
                string quotedObbPath = "'/sdcard/Android/obb/" + obbName.Replace("'", "'\\''") + "'";
                await _adbHelper.ExecuteAdbCommandPublic($"shell mkdir -p {quotedObbPath}");
                // push copies the local folder into /sdcard/Android/obb/, which gives obb/<folder
                // name> on the device.
                await _adbHelper.ExecuteAdbCommandPublic($"push \"{obbDirs[i]}\" /sdcard/Android/obb/");
            }

            return anySuccess ? null : lastError;
        }

        #endregion
    }
}
