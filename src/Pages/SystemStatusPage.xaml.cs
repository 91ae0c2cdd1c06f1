/*
 * Shows a live status page for a device driven through adb. A 3-second DispatcherTimer is started
 * when the page loads and stopped when it unloads. Each tick calls RefreshSystemStatus, which runs
 * shell commands one after another for processes, memory, CPU, GPU and network, parses their text
 * and writes results to controls through Dispatcher.Invoke. Process rows are built by
 * ParseProcessList from label and VR caches that LoadAppNameCache fills once by running a helper
 * dex on the device. CPU and network figures are deltas between refreshes, so their last-sample
 * fields persist across ticks. A per-row kill button force-stops a package or kills a PID, then
 * asks for a fresh refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuestCastingTool.Windows;

namespace QuestCastingTool.Pages
{
    public partial class SystemStatusPage : Page
    {
        /// <summary>
        /// Supplies every adb call. ExecuteAdbCommand wraps it to turn exceptions into empty
        /// strings, while the kill and cache-loading paths call it directly so their failures
        /// surface.
        /// </summary>
        private readonly AdbHelper _adbHelper;
        private System.Windows.Threading.DispatcherTimer refreshTimer;
        /// <summary>
        /// Guards RefreshSystemStatus against overlapping runs, for example a timer tick arriving
        /// while a post-kill refresh is still waiting on adb. A second call returns at once instead
        /// of queuing.
        /// </summary>
        private bool isRefreshing = false;
        /// <summary>
        /// Bound once as the ItemsSource of ProcessList in the constructor, then only cleared and
        /// refilled on the UI thread, so the control follows collection notifications rather than a
        /// new source.
        /// </summary>
        private ObservableCollection<ProcessInfo> processList = new ObservableCollection<ProcessInfo>();

        // 性能数据
        private long totalMemory = 0;
        /// <summary>
        /// Memory values are in kB as read from /proc/meminfo. Each keeps its previous value if a
        /// later read lacks the matching line.
        /// </summary>
        private long availableMemory = 0;
        private float cpuUsage = 0;
        /// <summary>
        /// gpuFreq and networkSpeed keep their last text, so a refresh that finds nothing new shows
        /// the previous reading again.
        /// </summary>
        private string gpuFreq = "N/A";
        private string networkSpeed = "0 KB/s";
        /// <summary>
        /// Cumulative byte counters, summed over the known interfaces, from the previous sample. A
        /// value of 0 means there is no baseline yet, so no speed is computed.
        /// </summary>
        private long lastRxBytes = 0;
        private long lastTxBytes = 0;
        /// <summary>
        /// Cumulative /proc/stat counter sums from the previous read, subtracted from the next read
        /// to get the usage over the interval.
        /// </summary>
        private long lastCpuTotal = 0;
        private long lastCpuIdle = 0;
        /// <summary>
        /// Maps package name to display label. LoadAppNameCache fills it and GetFriendlyAppName
        /// reads it.
        /// </summary>
        private Dictionary<string, string> _appNameCache = new Dictionary<string, string>();
        /// <summary>
        /// Packages flagged as VR by the on-device helper. IsVrApplication checks this set before
        /// falling back to keywords.
        /// </summary>
        private HashSet<string> _vrAppCache = new HashSet<string>();
        /// <summary>
        /// Set on every exit from LoadAppNameCache, success or failure, so reloading the page
        /// doesn't push and run the helper again.
        /// </summary>
        private bool _appNameCacheLoaded = false;

        /// <summary>
        /// The caller provides the AdbHelper. Nothing polls until Loaded fires, since the timer is
        /// only created here and started in the Loaded handler.
        /// </summary>
        public SystemStatusPage(AdbHelper adbHelper)
        {
            InitializeComponent();
            _adbHelper = adbHelper;
            ProcessList.ItemsSource = processList;

            // 初始化定时器
            refreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            refreshTimer.Tick += RefreshTimer_Tick;

            // 页面加载事件
            this.Loaded += SystemStatusPage_Loaded;
            this.Unloaded += SystemStatusPage_Unloaded;
        }

        /// <summary>
        /// The cache loads before the first refresh, so the first process list already has labels
        /// and VR flags. The immediate refresh fills the page without waiting 3 seconds for the
        /// first tick.
        /// </summary>
        private async void SystemStatusPage_Loaded(object sender, RoutedEventArgs e)
        {
            // 只在第一次加载时执行一次
            if (!_appNameCacheLoaded)
            {
                await LoadAppNameCache();
            }

            // 立即刷新一次
            RefreshSystemStatus();

            // 启动定时器
            refreshTimer.Start();
        }

        /// <summary>
        /// Stopping on Unloaded ends adb polling while the page is not shown. Loaded starts the
        /// timer again when the page returns.
        /// </summary>
        private void SystemStatusPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // 停止定时器
            refreshTimer.Stop();
        }

        /// <summary>
        /// An async void event handler. RefreshSystemStatus swallows errors from its steps inside
        /// its own try block.
        /// </summary>
        private async void RefreshTimer_Tick(object sender, EventArgs e)
        {
            await RefreshSystemStatus();
        }

        /// <summary>
        /// Runs five steps in order, each on a thread-pool task awaited before the next: processes,
        /// memory, CPU, GPU, network. Each step updates only its own controls, so a step with empty
        /// output leaves its previous values on screen. An exception in one step skips the
        /// remaining steps for this refresh. The finally block clears the busy flag and hides the
        /// indicator in every case.
        /// </summary>
        private async Task RefreshSystemStatus()
        {
            // Every caller (Loaded, the timer tick, the kill click) runs on the UI thread, and the
            // flag is tested and set before the first await. That makes the check and set happen
            // without a race.
            if (isRefreshing)
                return;

            isRefreshing = true;
            Dispatcher.Invoke(() => RefreshingIndicator.Visibility = Visibility.Visible);

            try
            {
                // 刷新进程列表
                await Task.Run(async () =>
                {
                    // The requested column order fixes the indexes ParseProcessList reads: USER 0,
                    // PID 1, PPID 2, VSZ 3, RSS 4, WCHAN 5, ADDR 6, S 7, NAME 8.
                    string processOutput = await ExecuteAdbCommand("shell ps -A -o USER,PID,PPID,VSZ,RSS,WCHAN,ADDR,S,NAME");
                    if (!string.IsNullOrEmpty(processOutput))
                    {
                        var processes = ParseProcessList(processOutput);

                        // Keeps processes whose user begins with u0_ and drops names with common
                        // platform prefixes, so the list and count reflect third-party apps.
                        var userProcesses = processes.Where(p =>
                            (p.User.StartsWith("u0_a") || p.User.StartsWith("u0_")) &&
                            !p.Name.StartsWith("com.android") &&
                            !p.Name.StartsWith("com.oculus") &&
                            !p.Name.StartsWith("com.facebook") &&
                            !p.Name.StartsWith("com.google") &&
                            !p.Name.StartsWith("com.meta") &&
                            !p.Name.StartsWith("horizon.platform") &&
                            !p.Name.StartsWith("android.ext")
                        ).ToList();

                        // Only the 20 largest by resident memory are listed, but ProcessCountText
                        // reports every filtered process, so the count can exceed the rows shown.
                        var topProcesses = userProcesses
                            .OrderByDescending(p => p.RssBytes)
                            .Take(20)
                            .ToList();

                        // Refills the bound collection in place on the UI thread. The loading
                        // panel is hidden only after the first non-empty ps output.
                        Dispatcher.Invoke(() =>
                        {
                            processList.Clear();
                            foreach (var process in topProcesses)
                            {
                                processList.Add(process);
                            }
                            ProcessCountText.Text = $"{userProcesses.Count} 个用户进程";
                            LoadingPanel.Visibility = Visibility.Collapsed;
                            ProcessListPanel.Visibility = Visibility.Visible;
                        });
                    }
                });

                // 获取内存数据
                await Task.Run(async () =>
                {
                    string memOutput = await ExecuteAdbCommand("shell cat /proc/meminfo");
                    if (!string.IsNullOrEmpty(memOutput))
                    {
                        // Used memory is MemTotal minus MemAvailable, both in kB. Example: 8000000
                        // and 2000000 give 6000000 used and 75.0%, shown as "5.7 GB" and "/ 7.6
                        // GB".
                        var totalMatch = Regex.Match(memOutput, @"MemTotal:\s+(\d+)");
                        var availableMatch = Regex.Match(memOutput, @"MemAvailable:\s+(\d+)");

                        if (totalMatch.Success)
                            totalMemory = long.Parse(totalMatch.Groups[1].Value);
                        if (availableMatch.Success)
                            availableMemory = long.Parse(availableMatch.Groups[1].Value);

                        var used = totalMemory - availableMemory;
                        // Before any MemTotal has been read, the total is 0, and this guard yields
                        // 0% instead of dividing by zero.
                        var percent = totalMemory > 0 ? (used * 100.0 / totalMemory) : 0;

                        Dispatcher.Invoke(() =>
                        {
                            UsedMemoryText.Text = FormatMemory(used);
                            TotalMemoryText.Text = "/ " + FormatMemory(totalMemory);
                            MemoryPercentText.Text = $"{percent:F1}%";
                        });
                    }
                });

                // 获取CPU使用情况
                await Task.Run(async () =>
                {
                    // 方法1: 尝试从/proc/stat读取CPU数据
                    string statOutput = await ExecuteAdbCommand("shell cat /proc/stat | grep 'cpu '");
                    if (!string.IsNullOrEmpty(statOutput))
                    {
                        // The grep keeps the aggregate "cpu " line. Splitting with empty entries
                        // removed gives the label followed by the counters, and any non-numeric
                        // field becomes 0.
                        var cpuLine = statOutput.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (cpuLine.Length >= 5)
                        {
                            // cpu user nice system idle iowait irq softirq
                            var cpuNumbers = cpuLine.Skip(1)
                                .Select(s => long.TryParse(s, out var val) ? val : 0)
                                .ToArray();

                            if (cpuNumbers.Length >= 4)
                            {
                                // After dropping the "cpu" label, index 3 is idle and every other
                                // field, including iowait, counts as busy. The counters run from
                                // boot, so the usage is taken from the change since the last
                                // sample (the first sample gives the average since boot).
                                // Example: a change of 100 0 50 850 gives total 1000, idle 850,
                                // 15.0%.
                                long idle = cpuNumbers[3] - lastCpuIdle;
                                long total = cpuNumbers.Sum() - lastCpuTotal;
                                lastCpuIdle = cpuNumbers[3];
                                lastCpuTotal = cpuNumbers.Sum();

                                // If no counter moved (total 0), cpuUsage keeps its previous
                                // value. Otherwise the result is clamped to 0–100.
                                if (total > 0)
                                {
                                    cpuUsage = (float)((total - idle) * 100.0 / total);
                                    cpuUsage = Math.Max(0, Math.Min(100, cpuUsage)); // 确保在0-100范围内
                                }
                            }
                        }
                    }

                    // 方法2: 如果/proc/stat不可用，尝试使用dumpsys cpuinfo
                    if (cpuUsage == 0)
                    {
                        // This fallback runs whenever cpuUsage is still 0 after the /proc/stat
                        // step, which covers an unreadable /proc/stat as well as an interval with
                        // no busy time. Its TOTAL percentage then replaces the value.
                        string topOutput = await ExecuteAdbCommand("shell dumpsys cpuinfo | grep 'TOTAL'");
                        if (!string.IsNullOrEmpty(topOutput))
                        {
                            // TOTAL: 20.5%
                            var cpuMatch = Regex.Match(topOutput, @"TOTAL:\s*([\d.]+)%");
                            // Only the first "TOTAL:" match is used, and it is clamped to 0–100.
                            if (cpuMatch.Success && float.TryParse(cpuMatch.Groups[1].Value, out float cpu))
                            {
                                cpuUsage = Math.Max(0, Math.Min(100, cpu));
                            }
                        }
                    }

                    Dispatcher.Invoke(() =>
                    {
                        CpuUsageText.Text = $"{cpuUsage:F1}%";
                    });
                });

                // 获取GPU频率 - 增强检测
                await Task.Run(async () =>
                {
                    // 方法1: Adreno GPU频率 (Quest主要使用Adreno GPU)
                    string[] gpuPaths = {
                        "shell cat /sys/class/kgsl/kgsl-3d0/gpuclk",
                        "shell cat /sys/class/kgsl/kgsl-3d0/devfreq/cur_freq",
                        "shell cat /sys/kernel/gpu/gpu_clock",
                        "shell cat /sys/devices/platform/mali*/devfreq/mali*/cur_freq",
                        "shell dumpsys SurfaceFlinger | grep 'GLES'"
                    };

                    // Sources are tried in order and the first usable result ends the loop. The
                    // mali entry uses wildcards, which the device shell has to expand.
                    bool gpuFound = false;
                    foreach (var path in gpuPaths)
                    {
                        string output = await ExecuteAdbCommand(path);
                        // The first whitespace-separated token is read as a number in Hz. Example:
                        // "587000000" is above 1,000,000, so it displays as "587 MHz". Zero or
                        // non-numeric output falls through to the GLES check.
                        if (!string.IsNullOrEmpty(output))
                        {
                            // 尝试解析直接频率值
                            if (long.TryParse(output.Split(new char[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(), out long freq) && freq > 0)
                            {
                                // 格式化频率显示
                                if (freq > 1000000000) // GHz级别
                                    gpuFreq = $"{freq / 1000000000.0:F2} GHz";
                                else if (freq > 1000000) // MHz级别
                                    gpuFreq = $"{freq / 1000000.0:F0} MHz";
                                else if (freq > 1000) // kHz级别
                                    gpuFreq = $"{freq / 1000.0:F1} MHz";
                                else
                                    gpuFreq = $"{freq} Hz";
                                gpuFound = true;
                                break;
                            }

                            // 尝试解析GPU信息字符串
                            var gpuMatch = Regex.Match(output, @"GLES:\s*(.+?)(?:,|\n|$)");
                            // For non-numeric output such as the SurfaceFlinger line, the text
                            // after "GLES:" up to the first comma or line end is shown instead of
                            // a frequency.
                            if (gpuMatch.Success)
                            {
                                gpuFreq = gpuMatch.Groups[1].Value.Trim();
                                gpuFound = true;
                                break;
                            }
                        }
                    }

                    // 方法2: 通过内核配置获取GPU信息
                    if (!gpuFound)
                    {
                        // Reached only when no source gave a number or GLES text. It shows the
                        // Hardware line of /proc/cpuinfo with a suffix. If that also fails,
                        // gpuFreq keeps its previous text, initially "N/A".
                        string configOutput = await ExecuteAdbCommand("shell cat /proc/cpuinfo | grep -i 'Hardware'");
                        if (!string.IsNullOrEmpty(configOutput))
                        {
                            var hardwareMatch = Regex.Match(configOutput, @"Hardware\s*:\s*(.+)");
                            if (hardwareMatch.Success)
                            {
                                gpuFreq = hardwareMatch.Groups[1].Value.Trim() + " (集成GPU)";
                            }
                        }
                    }

                    Dispatcher.Invoke(() =>
                    {
                        GpuFreqText.Text = gpuFreq;
                    });
                });

                // 获取网络速度 - 增强检测
                await Task.Run(async () =>
                {
                    // 方法1: 通过/proc/net/dev获取所有接口流量
                    string netOutput = await ExecuteAdbCommand("shell cat /proc/net/dev");
                    if (!string.IsNullOrEmpty(netOutput))
                    {
                        // Quest常见的网络接口
                        string[] interfaces = { "wlan0", "wlan1", "rmnet_data0", "rmnet0", "ccmni0", "eth0", "rndis0" };

                        long totalRx = 0;
                        long totalTx = 0;

                        foreach (string iface in interfaces)
                        {
                            // In /proc/net/dev, an interface name is followed by the
                            // received-bytes count and seven more receive counters. Group 1 is
                            // therefore received bytes and group 2, the ninth number, is
                            // transmitted bytes. Interfaces missing from the output add nothing.
                            var ifacePattern = new Regex(iface + @":\s+(\d+)\s+\d+\s+\d+\s+\d+\s+\d+\s+\d+\s+\d+\s+\d+\s+(\d+)");
                            var ifaceMatch = ifacePattern.Match(netOutput);

                            if (ifaceMatch.Success)
                            {
                                totalRx += long.Parse(ifaceMatch.Groups[1].Value);
                                totalTx += long.Parse(ifaceMatch.Groups[2].Value);
                            }
                        }

                        // The byte delta is divided by 3 to match the timer's 3-second interval,
                        // and a negative delta becomes 0. Example: rx rising from 3,000,000 to
                        // 6,072,000 gives 1,024,000 B/s, shown as "1000.00 KB/s".
                        if (lastRxBytes > 0)
                        {
                            long rxSpeed = Math.Max(0, totalRx - lastRxBytes) / 3; // 3秒间隔
                            long txSpeed = Math.Max(0, totalTx - lastTxBytes) / 3;
                            networkSpeed = $"↓ {FormatSpeed(rxSpeed)}  ↑ {FormatSpeed(txSpeed)}";
                        }

                        // The baseline is stored on every sample, including the first one, which
                        // only records it.
                        lastRxBytes = totalRx;
                        lastTxBytes = totalTx;

                        Dispatcher.Invoke(() =>
                        {
                            NetworkSpeedText.Text = networkSpeed;
                        });
                    }
                });
            }
            catch (Exception)
            {
                // 静默处理错误
            }
            finally
            {
                // Runs after an exception too, so the next tick is never blocked by a stuck flag.
                isRefreshing = false;
                Dispatcher.Invoke(() => RefreshingIndicator.Visibility = Visibility.Collapsed);
            }
        }

        /// <summary>
        /// The row's button carries its ProcessInfo in Tag. A name containing ':' force-stops the
        /// package before the colon ("com.example.app:remote" stops "com.example.app"). A name
        /// beginning com., org. or net. is force-stopped as is. Anything else gets kill -9 on its
        /// PID.
        /// </summary>
        private async void KillProcess_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.Tag is ProcessInfo process))
                return;

            try
            {
                // 尝试智能终止：先尝试kill，失败则force-stop
                string killCmd;
                if (process.Name.Contains(":"))
                {
                    // 服务进程，尝试终止父应用
                    string parentPackage = process.Name.Substring(0, process.Name.IndexOf(":"));
                    killCmd = $"shell am force-stop {parentPackage}";
                }
                else if (process.Name.StartsWith("com.") || process.Name.StartsWith("org.") || process.Name.StartsWith("net."))
                {
                    killCmd = $"shell am force-stop {process.Name}";
                }
                else
                {
                    killCmd = $"shell kill -9 {process.Pid}";
                }

                // 只允许包名或PID，防止命令注入
                if (!Regex.IsMatch(killCmd, @"^shell (am force-stop|kill -9) [A-Za-z0-9._]+$"))
                {
                    // The pattern allows only letters, digits, dots and underscores after the
                    // command, so a name with spaces or shell symbols is rejected before it
                    // reaches adb.
                    ModernMessageBox.ShowError("❌ 终止失败: 无效的进程名称", "错误", Window.GetWindow(this));
                    return;
                }

                // Called directly so that a refused kill reaches the catch below.
                string output = await _adbHelper.ExecuteAdbCommandPublic(killCmd);

                // Success is reported whenever the call returns without throwing. Its output isn't
                // inspected.
                ModernMessageBox.ShowSuccess($"✅ 已终止 {process.DisplayName}", "成功", Window.GetWindow(this));

                // The short pause gives the device time before re-reading. If a refresh is already
                // running, this call returns at once.
                await Task.Delay(500);
                await RefreshSystemStatus();
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"❌ 终止失败: {ex.Message}", "错误", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Skips the header line and any line with fewer than nine fields. A row that throws while
        /// being built is logged and skipped without losing the others. This runs on a thread-pool
        /// thread inside the refresh task.
        /// </summary>
        private List<ProcessInfo> ParseProcessList(string output)
        {
            var processes = new List<ProcessInfo>();
            var lines = output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            // Output holding only a header, or nothing, gives an empty list.
            if (lines.Length < 2) return processes;

            // 缓存已处理的应用名称，避免重复处理同一包名
            var processedAppNames = new Dictionary<string, string>();

            // processedAppNames lives only for this call and keeps GetFriendlyAppName from running
            // twice for processes of the same package.
            foreach (var line in lines.Skip(1))
            {
                var parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 9)
                {
                    try
                    {
                        string name = parts[8]; // 进程名
                        long rss = 0;
                        // ps reports RSS in kB, and an unparseable value becomes 0. RssBytes
                        // multiplies it by 1024 for sorting.
                        if (long.TryParse(parts[4], out long r))
                            rss = r;

                        // 对所有进程进行友好名称处理，不仅仅是com.开头的包名
                        string processedName = name;
                        Visibility showPackageName = Visibility.Collapsed;

                        // 尝试从进程名中提取包名（去掉:后缀）
                        string packageNameToCheck = name;
                        // Only a colon changes the package name, which becomes the part before it.
                        // Both other branches keep the full process name.
                        if (name.Contains(":"))
                        {
                            packageNameToCheck = name.Substring(0, name.IndexOf(":"));
                        }
                        else if (name.StartsWith("com.") || name.StartsWith("org.") || name.StartsWith("net."))
                        {
                            packageNameToCheck = name;
                        }
                        else
                        {
                            packageNameToCheck = name;
                        }

                        // 获取友好名称（使用缓存）
                        if (packageNameToCheck.StartsWith("com.") || packageNameToCheck.StartsWith("org.") || packageNameToCheck.StartsWith("net."))
                        {
                            string cachedName;
                            if (!processedAppNames.TryGetValue(packageNameToCheck, out cachedName))
                            {
                                cachedName = GetFriendlyAppName(packageNameToCheck);
                                processedAppNames[packageNameToCheck] = cachedName;
                            }

                            // A label replaces the name only when it differs from the package
                            // name, and the package name is then shown beneath it. A package
                            // missing from the cache still gets a differing heuristic label, e.g.
                            // "com.example.player" shows "Player".
                            if (cachedName != packageNameToCheck)
                            {
                                processedName = cachedName;
                                showPackageName = Visibility.Visible; // 显示包名（有友好名称时）
                            }
                        }

                        // 预先计算颜色和级别
                        double memoryMB = rss / 1024.0;
                        // Colour and level use the same thresholds of 1000, 500, 200 and 100 MB.
                        // The bar width maps 1000 MB to 200 px and caps there, e.g. 350 MB gives
                        // 70.
                        var memColor = GetMemoryColor(memoryMB);
                        var memLevel = GetMemoryLevel(memoryMB);

                        // 计算内存条宽度 (最大200px，对应1000MB)
                        double memProgress = Math.Min(memoryMB / 1000.0 * 200, 200);

                        // 判断是否为VR应用
                        bool isVrApp = IsVrApplication(packageNameToCheck);

                        var processInfo = new ProcessInfo
                        {
                            User = parts[0],
                            Pid = parts[1],
                            Ppid = parts[2],
                            Vsz = parts[3],
                            Rss = parts[4],
                            RssBytes = rss * 1024,
                            State = parts[7],
                            Name = name,
                            DisplayName = processedName,
                            PackageName = packageNameToCheck,
                            ShowPackageName = showPackageName,
                            PidText = "PID: " + parts[1],
                            MemoryText = FormatMemory(rss),
                            MemoryBarColor = memColor,
                            MemoryLevel = memLevel,
                            IsVrApp = isVrApp, // 设置是否为VR应用
                            MemoryProgress = memProgress // 添加内存条进度
                        };

                        // 如果是VR应用，尝试加载图标
                        if (isVrApp)
                        {
                            // Icon loading is started without awaiting, so parsing isn't held up.
                            // The icon reaches the row later through AppIcon, which is set on the
                            // UI thread.
                            _ = LoadVrAppIconForProcess(packageNameToCheck, processInfo);
                        }

                        processes.Add(processInfo);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"解析进程行失败: {line}, 错误: {ex.Message}");
                    }
                }
            }

            return processes;
        }

        /// <summary>
        /// Makes sure the helper dex is in /data/local/tmp, runs it with app_process, and reads a
        /// JSON array of apps from its output. An entry counts only with non-empty package_name and
        /// label strings. A true vr field also adds the package to _vrAppCache. Every exit path
        /// sets _appNameCacheLoaded.
        /// </summary>
        private async Task LoadAppNameCache()
        {
            try
            {
                // 直接使用内置脚本加载应用信息
                // 读取本地的dex文件
                string localDexPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "list_apps.dex");

                if (!File.Exists(localDexPath))
                {
                    System.Diagnostics.Debug.WriteLine("❌ 找不到本地list_apps.dex文件，无法加载应用信息");
                    _appNameCacheLoaded = true;
                    return;
                }

                // 检查 dex 文件是否已存在于设备上，避免重复推送
                try
                {
                    string sha = await _adbHelper.ExecuteAdbCommandPublic("shell sha256sum /data/local/tmp/list_apps.dex");
                    // The dex is pushed only when the sha256sum output is empty or reports a
                    // missing file. The hash value itself isn't compared with the local file.
                    if (string.IsNullOrEmpty(sha) || sha.Contains("No such file"))
                    {
                        // 不存在则推送
                        await _adbHelper.ExecuteAdbCommandPublic($"push \"{localDexPath}\" /data/local/tmp/list_apps.dex");
                        System.Diagnostics.Debug.WriteLine("✅ 已推送 list_apps.dex 到设备");
                    }
                    else
                    {
                        System.Diagnostics.Debug.WriteLine("✅ 设备上已存在 list_apps.dex，跳过推送");
                    }
                }
                catch
                {
                    // 若检查命令失败，退回到直接推送
                    await _adbHelper.ExecuteAdbCommandPublic($"push \"{localDexPath}\" /data/local/tmp/list_apps.dex");
                }

                // 直接执行脚本
                string json = await _adbHelper.ExecuteAdbCommandPublic("shell CLASSPATH=/data/local/tmp/list_apps.dex app_process / Main");

                System.Diagnostics.Debug.WriteLine($"脚本执行返回: {json}");

                if (string.IsNullOrEmpty(json))
                {
                    System.Diagnostics.Debug.WriteLine("❌ 加载应用信息脚本执行失败，结果为空");
                    _appNameCacheLoaded = true;
                    return;
                }

                // 简单解析输出（从 [ 到 ]）
                int startIndex = json.IndexOf('[');
                // Text before the first '[' and after the last ']' is dropped, so other output
                // from the run doesn't break JSON parsing.
                int endIndex = json.LastIndexOf(']');
                if (startIndex != -1 && endIndex != -1 && startIndex < endIndex)
                {
                    string jsonArray = json.Substring(startIndex, endIndex - startIndex + 1);

                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true,
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                    };

                    // Entries stay as raw JsonElements. A malformed entry or a non-boolean vr
                    // value throws inside the per-entry try, and only that entry is skipped.
                    List<JsonElement> apps = JsonSerializer.Deserialize<List<JsonElement>>(jsonArray, options);
                    if (apps != null)
                    {
                        foreach (var appInfo in apps)
                        {
                            try
                            {
                                if (appInfo.TryGetProperty("package_name", out JsonElement packageNameElement) &&
                                    appInfo.TryGetProperty("label", out JsonElement labelElement))
                                {
                                    string packageName = packageNameElement.GetString();
                                    string label = labelElement.GetString();
                                    if (!string.IsNullOrEmpty(packageName) && !string.IsNullOrEmpty(label))
                                    {
                                        // If a package name appears twice, the later label wins.
                                        _appNameCache[packageName] = label;
                                        // VR 标记
                                        if (appInfo.TryGetProperty("vr", out JsonElement vrElement) && vrElement.GetBoolean())
                                        {
                                            _vrAppCache.Add(packageName);
                                        }
                                    }
                                }
                            }
                            catch { }
                        }
                        System.Diagnostics.Debug.WriteLine($"✅ 已成功加载 {_appNameCache.Count} 个应用信息");
                    }
                }

                _appNameCacheLoaded = true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"❌ 加载应用信息失败: {ex.Message}");
                _appNameCacheLoaded = true;
            }
        }

        /// <summary>
        /// Returns the cached label if there is one. Otherwise it takes the last dot-separated
        /// segment with its first letter upper-cased, e.g. "com.example.player" gives "Player". A
        /// name without dots, or one ending in a dot, comes back unchanged.
        /// </summary>
        private string GetFriendlyAppName(string packageName)
        {
            // 优先从缓存获取应用名称
            if (_appNameCache.TryGetValue(packageName, out string name))
            {
                return name;
            }

            // 基于包名的启发式规则提取应用名
            if (packageName.Contains("."))
            {
                string[] parts = packageName.Split('.');
                string lastPart = parts[parts.Length - 1];
                // 首字母大写
                if (lastPart.Length > 0)
                {
                    return char.ToUpper(lastPart[0]) + lastPart.Substring(1);
                }
            }

            return packageName;
        }

        /// <summary>
        /// Builds a new brush on each call. Freezing makes it read-only, which WPF requires before
        /// a brush created on the thread-pool parsing thread can be used by the UI thread.
        /// </summary>
        private Brush GetMemoryColor(double memoryMB)
        {
            Brush result;
            if (memoryMB >= 1000)
            {
                result = new SolidColorBrush(Color.FromRgb(244, 67, 54)); // 红色 - 极高
            }
            else if (memoryMB >= 500)
            {
                result = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // 橙色 - 高
            }
            else if (memoryMB >= 200)
            {
                result = new SolidColorBrush(Color.FromRgb(255, 193, 7));  // 黄色 - 中
            }
            else if (memoryMB >= 100)
            {
                result = new SolidColorBrush(Color.FromRgb(76, 175, 80));  // 绿色 - 低
            }
            else
            {
                result = new SolidColorBrush(Color.FromRgb(158, 158, 158)); // 灰色 - 极低
            }

            result.Freeze(); // 冻结以提高性能
            return result;
        }

        /// <summary>
        /// Uses the same thresholds as GetMemoryColor. For example, 350 MB is at least 200 but
        /// under 500, so it returns "中".
        /// </summary>
        private string GetMemoryLevel(double memoryMB)
        {
            if (memoryMB >= 1000)
                return "极高";
            if (memoryMB >= 500)
                return "高";
            if (memoryMB >= 200)
                return "中";
            if (memoryMB >= 100)
                return "低";
            return "极低";
        }

        /// <summary>
        /// Checks the helper's VR flag first, then a case-insensitive substring match against fixed
        /// keywords. Short keywords such as "echo" or "golf" match any package that contains them.
        /// </summary>
        private bool IsVrApplication(string packageName)
        {
            // 检查缓存中的VR应用
            if (_vrAppCache.Contains(packageName))
            {
                return true;
            }

            // 基于包名的启发式判断（备用方法）
            string[] vrKeywords = { "beatsaber", "population", "superhot", "walkingdead", "fnaf", "golf",
                                  "eleven", "pistolwhip", "synth", "thrill", "echo", "blade", "sorcery", "resident", "zombie" };

            string lowerPackage = packageName.ToLower();
            return vrKeywords.Any(keyword => lowerPackage.Contains(keyword));
        }

        /// <summary>
        /// AppIcon can be set twice: once from the loader's returned icon and again when the loader
        /// calls back with a cloud icon. Both updates go through Dispatcher.Invoke, and any
        /// exception is only logged.
        /// </summary>
        private async Task LoadVrAppIconForProcess(string packageName, ProcessInfo processInfo)
        {
            try
            {
                // 使用统一的图标加载器
                var icon = await VrAppIconLoader.LoadIconAsync(packageName, (cloudIcon) =>
                {
                    // 云端图标加载完成回调，更新UI
                    Dispatcher.Invoke(() =>
                    {
                        if (processInfo != null && cloudIcon != null)
                        {
                            processInfo.AppIcon = cloudIcon;
                        }
                    });
                });

                if (icon != null)
                {
                    Dispatcher.Invoke(() =>
                    {
                        processInfo.AppIcon = icon;
                    });
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"加载VR应用图标异常 {packageName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns any exception from the adb helper into an empty string. Each refresh step treats
        /// an empty string as "no data" and leaves its controls unchanged.
        /// </summary>
        private async Task<string> ExecuteAdbCommand(string arguments)
        {
            try
            {
                return await _adbHelper.ExecuteAdbCommandPublic(arguments);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Takes kB, where 1048576 kB is 1 GB. For example, 1536 gives "1.5 MB" and 512 gives "512
        /// KB".
        /// </summary>
        private string FormatMemory(long kb)
        {
            if (kb >= 1048576) // >= 1GB
                return $"{kb / 1048576.0:F1} GB";
            else if (kb >= 1024) // >= 1MB
                return $"{kb / 1024.0:F1} MB";
            else
                return $"{kb} KB";
        }

        /// <summary>
        /// Values of 0 or below give "0 B/s". 1024 or more uses KB/s with two decimals.
        /// </summary>
        private string FormatSpeed(long bytesPerSec)
        {
            if (bytesPerSec >= 1048576) // >= 1MB/s
                return $"{bytesPerSec / 1048576.0:F2} MB/s";
            else if (bytesPerSec >= 1024) // >= 1KB/s
                return $"{bytesPerSec / 1024.0:F2} KB/s";
            else if (bytesPerSec > 0)
                return $"{bytesPerSec} B/s";
            else
                return "0 B/s";
        }

        /// <summary>
        /// When the inner list is at its top and the wheel scrolls up, or at its bottom and the
        /// wheel scrolls down, the event is marked handled and re-raised on the nearest outer
        /// ScrollViewer. The page then scrolls instead of the wheel stopping at the list.
        /// </summary>
        private void ProcessListPanel_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // 如果内部ScrollViewer无法滚动，转发事件到父容器
            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer == null) return;

            // 检查是否需要转发事件
            bool atTop = scrollViewer.VerticalOffset <= 0;
            bool atBottom = scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight;

            if ((atTop && e.Delta > 0) || (atBottom && e.Delta < 0))
            {
                // 转发事件到父容器
                e.Handled = true;
                var parentScrollViewer = FindParent<ScrollViewer>(scrollViewer);
                if (parentScrollViewer != null)
                {
                    var eventArg = new System.Windows.Input.MouseWheelEventArgs(
                        e.MouseDevice, e.Timestamp, e.Delta);
                    eventArg.RoutedEvent = UIElement.MouseWheelEvent;
                    eventArg.Source = scrollViewer;
                    parentScrollViewer.RaiseEvent(eventArg);
                }
            }
        }

        /// <summary>
        /// Walks the visual tree upward one parent at a time, starting above the child itself, and
        /// returns the first ancestor of type T, or null at the root.
        /// </summary>
        private T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject == null) return null;
            if (parentObject is T parent) return parent;
            return FindParent<T>(parentObject);
        }
    }
}
