/*
 * Lists the apps installed on the headset so the user can filter them, launch them, uninstall them
 * or back them up over adb. LoadApps fills _allApps, preferring JSON printed by a dex run on the
 * device and otherwise falling back to package names from pm list packages -3. ApplyFilter turns
 * _allApps into what AppsList shows, using the search box and the type radio buttons. ShowState
 * switches between the loading, list, empty and error panels. Icons load in the background after
 * the list is built and reach the view through AppListItem's change notification, while each
 * action button finds its row through Button.Tag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using QuestCastingTool.Utils;
using QuestCastingTool.Windows;

namespace QuestCastingTool.Pages
{
    /// <summary>
    /// 应用管理页面：列出头显上已安装的应用，可启动、卸载和备份
    /// </summary>
    public partial class AppsManagePage : Page
    {
        /// <summary>
        /// The dex is pushed to this path on the headset, and the same path is used both for the
        /// existence check and as CLASSPATH when it runs.
        /// </summary>
        private const string RemoteDexPath = "/data/local/tmp/list_apps.dex";

        private readonly AdbHelper _adbHelper;
        /// <summary>
        /// Holds the full sorted list from the last load. Filtering never changes it; only a
        /// successful uninstall removes an entry.
        /// </summary>
        private readonly List<AppListItem> _allApps = new List<AppListItem>();
        /// <summary>
        /// Set only after a load succeeds, so a failed first load is tried again the next time the
        /// page is shown. ApplyFilter does nothing while it is false.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Stops a refresh click and Page_Loaded from running two loads at once. It is cleared in
        /// finally even when loading throws.
        /// </summary>
        private bool _isLoading;

        public AppsManagePage(AdbHelper adbHelper)
        {
            InitializeComponent();
            _adbHelper = adbHelper;
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // 页面实例会被复用，只在第一次显示时自动加载
            if (!_loaded)
            {
                await LoadApps();
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadApps();
        }

        #region 加载应用列表

        /// <summary>
        /// Rebuilds the list from the device: check the connection, read the apps, sort them and
        /// start their icon loads. Any exception ends on the error panel with its message.
        /// </summary>
        private async Task LoadApps()
        {
            if (_isLoading) return;
            _isLoading = true;

            try
            {
                ShowState(LoadingPanel);

                // With no device the method returns early, and finally still clears _isLoading.
                if (!await _adbHelper.IsDeviceConnected())
                {
                    ErrorText.Text = "设备未连接，请先连接设备";
                    ShowState(ErrorPanel);
                    return;
                }

                var apps = await ReadInstalledApps();

                _allApps.Clear();
                // Ordered by the System value first, then by display name, ignoring case under the
                // current culture.
                foreach (var app in apps.OrderBy(a => a.System).ThenBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase))
                {
                    var item = new AppListItem(app);
                    _allApps.Add(item);
                    // LoadIcon is async void, so the loop does not wait for icons and the list
                    // shows before they arrive.
                    LoadIcon(item);
                }

                // Must be set before ApplyFilter, which returns at once while _loaded is false.
                _loaded = true;
                ApplyFilter();
            }
            catch (Exception ex)
            {
                ErrorText.Text = $"加载失败: {ex.Message}";
                ShowState(ErrorPanel);
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// 用头显端的 list_apps.dex 读取应用信息，读不到时退回 pm list packages -3（只有包名）
        /// </summary>
        private async Task<List<InstalledApp>> ReadInstalledApps()
        {
            // Stays empty if the local dex is missing or any adb step on the dex path fails, which
            // sends control to the fallback below.
            var apps = new List<InstalledApp>();
            string localDexPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "list_apps.dex");

            if (File.Exists(localDexPath))
            {
                try
                {
                    // 头显上没有 dex 时才推送
                    bool onDevice;
                    try
                    {
                        // The hash is only used as an existence probe. A non-empty reply without
                        // 'No such file' counts as present and skips the push, and an adb error
                        // counts as absent.
                        string sha = await _adbHelper.ExecuteAdbCommandPublic($"shell sha256sum {RemoteDexPath}");
                        onDevice = !string.IsNullOrEmpty(sha) && !sha.Contains("No such file");
                    }
                    catch (AdbCommandException)
                    {
                        onDevice = false;
                    }
                    if (!onDevice)
                    {
                        await _adbHelper.ExecuteAdbCommandPublic($"push \"{localDexPath}\" {RemoteDexPath}");
                    }

                    // Runs the dex's Main class through app_process and hands its output to
                    // ParseAppsJson.
                    string json = await _adbHelper.ExecuteAdbCommandPublic($"shell CLASSPATH={RemoteDexPath} app_process / Main");
                    apps = ParseAppsJson(json);
                }
                catch (AdbCommandException ex)
                {
                    // Only adb errors are caught here. A JSON parse error from ParseAppsJson
                    // reaches LoadApps and shows the error panel.
                    System.Diagnostics.Debug.WriteLine($"读取应用信息失败: {ex.Message}");
                }
            }

            // Also runs when the dex returned an empty array. Each entry gets only a package name
            // and is marked Launchable; for example 'package:com.example.demo' yields PackageName
            // 'com.example.demo'.
            if (apps.Count == 0)
            {
                string output = await _adbHelper.ExecuteAdbCommandPublic("shell pm list packages -3");
                // Trim removes the carriage return at the end of each line when the output uses
                // CRLF line endings.
                apps = output.Split('\n')
                    .Select(l => l.Trim())
                    .Where(l => l.StartsWith("package:"))
                    .Select(l => new InstalledApp { PackageName = l.Substring("package:".Length), Launchable = true })
                    .ToList();
            }

            return apps;
        }

        private static List<InstalledApp> ParseAppsJson(string json)
        {
            var apps = new List<InstalledApp>();
            // 只取第一个 [ 到最后一个 ] 之间的 JSON 数组
            int startIndex = json?.IndexOf('[') ?? -1;
            int endIndex = json?.LastIndexOf(']') ?? -1;
            // Null json, a missing '[' or no ']' after it all give an empty list. For example,
            // 'log [ {...} ] tail' keeps only '[ {...} ]'.
            if (startIndex == -1 || endIndex <= startIndex)
                return apps;

            // The snake-case strategy maps JSON keys such as package_name onto PackageName.
            var serializer = JsonSerializer.Create(new JsonSerializerSettings
            {
                ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() }
            });
            // OfType skips array elements that are not objects, and entries without a package name
            // are dropped.
            foreach (var entry in JArray.Parse(json.Substring(startIndex, endIndex - startIndex + 1)).OfType<JObject>())
            {
                var app = entry.ToObject<InstalledApp>(serializer);
                if (app == null || string.IsNullOrEmpty(app.PackageName))
                    continue;
                // The vr key is read by hand and defaults to false when it is missing or null,
                // because the snake-case mapping of IsVr would look for is_vr instead.
                app.IsVr = entry.Value<bool?>("vr") ?? false;
                apps.Add(app);
            }
            return apps;
        }

        /// <summary>
        /// Sets Icon from the awaited result. The callback lets the loader set another icon later,
        /// which is marshalled onto the UI thread through the Dispatcher. Exceptions are swallowed
        /// so one failed icon leaves the rest of the list intact.
        /// </summary>
        private async void LoadIcon(AppListItem item)
        {
            try
            {
                item.Icon = await VrAppIconLoader.LoadIconAsync(item.App.PackageName,
                    cloudIcon => Dispatcher.InvokeAsync(() => item.Icon = cloudIcon));
            }
            catch
            {
                // 图标加载失败不影响列表
            }
        }

        #endregion

        #region 搜索和筛选

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        private void Filter_Checked(object sender, RoutedEventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>
        /// Rebuilds AppsList from _allApps on every call. An app must match the badge of the
        /// checked radio button (no badge means all) and, if a keyword is given, contain it in its
        /// shown name or package name, ignoring case.
        /// </summary>
        private void ApplyFilter()
        {
            // XAML 初始化期间控件可能还没创建
            if (AppsList == null || SearchBox == null || !_loaded) return;

            string keyword = SearchBox.Text.Trim();
            // These strings are compared for exact equality with InstalledApp.TypeBadge. If
            // several buttons were checked, FilterVr would win, then Filter2D.
            string badge = FilterVr.IsChecked == true ? "VR"
                : Filter2D.IsChecked == true ? "2D"
                : FilterSystem.IsChecked == true ? "系统"
                : null;

            var filtered = _allApps.Where(item =>
                (badge == null || item.App.TypeBadge == badge) &&
                (keyword.Length == 0 ||
                 item.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                 item.App.PackageName.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            AppsList.ItemsSource = filtered;
            // Shows the total number of loaded apps, not the number left after filtering.
            AppCountText.Text = $"共 {_allApps.Count} 个应用";
            // A result with no matches shows EmptyPanel instead of the list.
            ShowState(filtered.Count > 0 ? AppsScrollViewer : EmptyPanel);
        }

        /// <summary>
        /// Makes exactly one of the four panels visible. Passing any other element collapses all
        /// four.
        /// </summary>
        private void ShowState(FrameworkElement visible)
        {
            foreach (var element in new FrameworkElement[] { LoadingPanel, AppsScrollViewer, EmptyPanel, ErrorPanel })
            {
                element.Visibility = element == visible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion

        #region 启动、卸载、备份

        private async void LaunchButton_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries its AppListItem in Tag, and a click from anything else is
            // ignored.
            if (!(sender is Button button) || !(button.Tag is AppListItem item)) return;

            try
            {
                // monkey sends one event to the package's LAUNCHER activity. Its output is then
                // checked for 'No activities found' or 'aborted' to tell whether the launch
                // failed.
                string output = await _adbHelper.ExecuteAdbCommandPublic($"shell monkey -p {item.App.PackageName} -c android.intent.category.LAUNCHER 1");
                if (output.Contains("No activities found") || output.Contains("aborted"))
                {
                    ModernMessageBox.ShowError($"无法启动 {item.Name}\n\n{output.Trim()}", "启动失败", Window.GetWindow(this));
                    return;
                }
                ModernMessageBox.ShowSuccess($"已启动 {item.Name}\n请在头显中查看", "成功", Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"启动失败: {ex.Message}", "错误", Window.GetWindow(this));
            }
        }

        private async void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is AppListItem item)) return;

            if (!ModernConfirmDialog.Show(
                "确认卸载",
                $"确定要卸载以下应用吗？\n\n{item.Name}\n{item.App.PackageName}\n\n应用数据也会被删除。",
                Window.GetWindow(this),
                "卸载",
                "取消",
                "🗑"))
            {
                return;
            }

            try
            {
                // The button stays disabled while adb runs and is enabled again in finally,
                // whatever the result.
                button.IsEnabled = false;
                string output = await _adbHelper.ExecuteAdbCommandPublic($"uninstall {item.App.PackageName}");
                // Success is judged only by 'Success' in the output. The row is then removed
                // locally and the view refiltered, without reloading from the device.
                if (output.Contains("Success"))
                {
                    _allApps.Remove(item);
                    ApplyFilter();
                    ModernMessageBox.ShowSuccess($"已卸载 {item.Name}", "成功", Window.GetWindow(this));
                }
                else
                {
                    ModernMessageBox.ShowError($"卸载失败\n\n{output.Trim()}", "失败", Window.GetWindow(this));
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"卸载失败: {ex.Message}", "错误", Window.GetWindow(this));
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private async void BackupButton_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.Tag is AppListItem item)) return;

            var dialog = new BackupOptionsDialog(item.Name)
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true) return;

            string packageName = item.App.PackageName;
            // Characters that are invalid in file names become underscores; for example the name
            // 'A:B' with suffix ' v2' gives the folder 'A_B v2'.
            string folderName = string.Concat((item.Name + dialog.Suffix).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // The backup folder sits under the download directory: Backup/<folder name>.
            string backupDir = Path.Combine(NativeDownloadManager.Instance.DownloadPath, "Backup", folderName);
            // Gets one status line per selected part, and the final message shows it whether the
            // backup succeeded or failed.
            var summary = new StringBuilder();

            try
            {
                button.IsEnabled = false;
                Directory.CreateDirectory(backupDir);

                if (dialog.BackupApk)
                {
                    // pm path 输出 package:/data/app/.../base.apk
                    string pathOutput = await _adbHelper.ExecuteAdbCommandPublic($"shell pm path {packageName}");
                    // Takes the first 'package:' line only, so if pm prints several paths, only
                    // the first listed file is pulled.
                    string apkPath = pathOutput.Split('\n').Select(l => l.Trim())
                        .FirstOrDefault(l => l.StartsWith("package:"))?.Substring("package:".Length);
                    if (string.IsNullOrEmpty(apkPath))
                    {
                        summary.AppendLine("❌ APK：未找到安装包路径");
                    }
                    else
                    {
                        string localApk = Path.Combine(backupDir, $"{packageName}.apk");
                        try
                        {
                            await _adbHelper.ExecuteAdbCommandPublic($"pull \"{apkPath}\" \"{localApk}\"");
                        }
                        catch (AdbCommandException)
                        {
                            // 与 OBB、数据相同：拉取失败只记录，不中断备份
                        }
                        // Because pull errors are swallowed above, success is judged by whether
                        // the local APK exists afterwards.
                        summary.AppendLine(File.Exists(localApk) ? "✅ APK 已备份" : "❌ APK 备份失败");
                    }
                }

                if (dialog.BackupObb)
                {
                    summary.AppendLine(await PullFolder($"/sdcard/Android/obb/{packageName}", Path.Combine(backupDir, "obb"), "OBB"));
                }

                if (dialog.BackupData)
                {
                    summary.AppendLine(await PullFolder($"/sdcard/Android/data/{packageName}", Path.Combine(backupDir, "data"), "数据"));
                }

                // This point is reached even when some parts failed, and their summary lines say
                // so.
                ModernMessageBox.ShowSuccess($"备份完成：{item.Name}\n\n{summary}\n保存位置：\n{backupDir}", "备份完成", Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                // Errors not handled for a single part, such as failing to create backupDir, end
                // here with whatever summary was gathered so far.
                ModernMessageBox.ShowError($"备份失败: {ex.Message}\n\n{summary}", "错误", Window.GetWindow(this));
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// 拉取头显上的文件夹到本地目录下；文件夹不存在时只记录，不中断备份
        /// </summary>
        private async Task<string> PullFolder(string remotePath, string localParent, string label)
        {
            try
            {
                // adb pull of a folder into an existing local folder creates a subfolder named
                // after the remote one, for example obb/<package>.
                Directory.CreateDirectory(localParent);
                await _adbHelper.ExecuteAdbCommandPublic($"pull \"{remotePath}\" \"{localParent}\"");
                return $"✅ {label} 已备份";
            }
            catch (AdbCommandException)
            {
                // Every AdbCommandException ends here and is reported as a missing folder.
                return $"⚠ 未找到{label}文件夹（{remotePath}）";
            }
        }

        #endregion
    }

    /// <summary>
    /// 应用列表项：应用信息、显示名称和图标
    /// </summary>
    public class AppListItem : INotifyPropertyChanged
    {
        private BitmapImage _icon;

        /// <summary>
        /// Name is App.DisplayName passed once through OptimizeAppName. It is the text shown and
        /// the text the search keyword matches.
        /// </summary>
        public AppListItem(InstalledApp app)
        {
            App = app;
            Name = VrAppIconLoader.OptimizeAppName(app.DisplayName);
        }

        public InstalledApp App { get; }
        public string Name { get; }

        /// <summary>
        /// Raises PropertyChanged on every set, so an icon that arrives after the list is bound
        /// still appears.
        /// </summary>
        public BitmapImage Icon
        {
            get => _icon;
            set
            {
                _icon = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
