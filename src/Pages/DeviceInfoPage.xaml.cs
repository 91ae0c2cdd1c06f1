/*
 * Shows details of the device the main window currently holds by querying it over adb, and lets
 * the user switch a USB connection to wireless adb or launch a bundled casting program.
 * Page_Loaded, the main window's DeviceStatusChanged event, a five-second timer and the refresh
 * button all lead to RefreshDeviceInfo, which takes MainWindow.CurrentDevice and hands it to
 * UpdateDeviceUI. UpdateDeviceUI fills each card from DeviceInfo fields and from a chain of
 * awaited shell commands sent through ExecuteAdbCommand. That wrapper turns most failures into
 * null but lets disconnect and timeout exceptions climb back to RefreshDeviceInfo, which then
 * shows the error card. The device and WiFi address cached by a refresh are what the wireless
 * switch and the casting launch later read.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace QuestCastingTool.Pages
{
    public partial class DeviceInfoPage : Page
    {
        /// <summary>
        /// Reached only through ExecuteAdbCommand, which sets the exception rules that every adb
        /// call on this page follows.
        /// </summary>
        private readonly AdbHelper _adbHelper;
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Set by each refresh from the main window and cleared on disconnect or timeout;
        /// StartCastingButton_Click refuses to launch while it is null, and otherwise reads its
        /// serial and connection type.
        /// </summary>
        private DeviceInfo? _currentDevice;
        private System.Windows.Threading.DispatcherTimer? _refreshTimer;
        /// <summary>
        /// Filled only when a USB-connected refresh finds an IPv4 address on wlan0, and never
        /// cleared here, so it can hold an address from an earlier refresh; SwitchWireless_Click
        /// needs it to be non-empty.
        /// </summary>
        private string? _wifiIpAddress;

        /// <summary>
        /// Takes the shared adb helper and the main window, which supplies the current device, the
        /// status-change event and the login window.
        /// </summary>
        public DeviceInfoPage(AdbHelper adbHelper, MainWindow mainWindow)
        {
            InitializeComponent();
            _adbHelper = adbHelper;
            _mainWindow = mainWindow;
        }

        /// <summary>
        /// Subscribes before the first refresh, so a status change during that refresh also
        /// triggers one. Page_Unloaded undoes both the subscription and the timer, which keeps
        /// repeated Loaded and Unloaded pairs from stacking handlers or timers.
        /// </summary>
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _mainWindow.DeviceStatusChanged += OnDeviceStatusChanged;
            await RefreshDeviceInfo();

            // The timer starts only after the first refresh has finished, and only if the page is
            // still shown then. It then refreshes every 5 s until Unloaded stops it.
            if (!IsLoaded) return;
            _refreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _refreshTimer.Tick += async (s, args) => await RefreshDeviceInfo();
            _refreshTimer.Start();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _mainWindow.DeviceStatusChanged -= OnDeviceStatusChanged;
            if (_refreshTimer != null)
            {
                _refreshTimer.Stop();
                _refreshTimer = null;
            }
        }

        /// <summary>
        /// Raised by the main window; the page ignores the event data and simply re-reads the
        /// device through a full refresh.
        /// </summary>
        private async void OnDeviceStatusChanged(object? sender, EventArgs e)
        {
            await RefreshDeviceInfo();
        }

        /// <summary>
        /// Every refresh source ends here. A null device from the main window shows the error card.
        /// Otherwise UpdateDeviceUI runs, and the content card replaces the loading and error cards
        /// only if it finishes without throwing.
        /// </summary>
        private async Task RefreshDeviceInfo()
        {
            try
            {
                _currentDevice = _mainWindow.CurrentDevice;
                if (_currentDevice == null)
                {
                    ShowError("未检测到设备", "请确保设备已连接并启用了 USB 调试");
                    return;
                }

                await UpdateDeviceUI(_currentDevice);
                LoadingCard.Visibility = Visibility.Collapsed;
                DeviceContent.Visibility = Visibility.Visible;
                ErrorCard.Visibility = Visibility.Collapsed;
            }
            catch (DeviceDisconnectedException)
            {
                // Clearing the device makes the casting button report that no device is connected
                // until a later refresh finds one again.
                _currentDevice = null;
                ShowError("设备已断开", "设备连接已断开，请重新连接设备");
            }
            catch (TimeoutException)
            {
                _currentDevice = null;
                ShowError("连接超时", "与设备通信超时，请检查连接状态");
            }
            catch (Exception ex)
            {
                // Other failures show their message but keep _currentDevice as it was.
                ShowError("发生错误", ex.Message);
            }
        }

        /// <summary>
        /// Fills the cards in a fixed order, awaiting one adb command at a time. A disconnect or
        /// timeout thrown by any of them stops the method part-way and leaves the fields set before
        /// it updated. Optional rows (storage use, free memory, temperature, RSSI) become visible
        /// only when their output parses.
        /// </summary>
        private async Task UpdateDeviceUI(DeviceInfo device)
        {
            // Model matching decides whether the family-specific title, image, firmware row and
            // fixed resolution text are used.
            var questInfo = GetQuestDeviceInfo(device.Model);
            if (questInfo.IsQuestDevice)
            {
                // The title uses the whole-GB total. The storage row
                // shows one decimal instead.
                DeviceTitle.Text = $"{questInfo.DisplayName} {device.StorageTotalGB}GB";
                DeviceImageCard.Visibility = Visibility.Visible;
                try
                {
                    // The pack URI names a resource built into the application; a failure creating
                    // the image hides the whole image card instead.
                    DeviceImage.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri($"pack://application:,,,/assets/drawable/{questInfo.ImageFileName}"));
                }
                catch
                {
                    DeviceImageCard.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Other devices get a generic title and no firmware row, since the firmware
                // parsing below runs only for matched models.
                DeviceTitle.Text = "设备信息与投屏";
                DeviceImageCard.Visibility = Visibility.Collapsed;
                FirmwareRow.Visibility = Visibility.Collapsed;
                FirmwareSeparator.Visibility = Visibility.Collapsed;
            }

            // Wireless mode does not query the address itself; the subtext shows the value cached
            // by an earlier USB refresh, or the placeholder when there is none.
            if (device.IsWireless)
            {
                ConnectionIcon.Text = "📡";
                ConnectionType.Text = "WIFI 无线连接";
                ConnectionSubtext.Text = "无线连接 - " + (_wifiIpAddress ?? "获取IP中...");
            }
            else
            {
                ConnectionIcon.Text = "🔌";
                ConnectionType.Text = "USB 数据线连接";
                ConnectionSubtext.Text = "稳定连接";
                // On USB, the switch buttons are offered only when the device has a WiFi address,
                // and that address is what SwitchWireless_Click later connects to.
                var wifiIp = await GetWifiIpAddress();
                if (!string.IsNullOrEmpty(wifiIp))
                {
                    _wifiIpAddress = wifiIp;
                    // This continuation already runs on the UI thread, so Invoke runs the lambda
                    // straight away.
                    Dispatcher.Invoke(() =>
                    {
                        SwitchWirelessButton.Visibility = Visibility.Visible;
                        SwitchWirelessTopButton.Visibility = Visibility.Visible;
                    });
                }
                else
                {
                    Dispatcher.Invoke(() =>
                    {
                        SwitchWirelessButton.Visibility = Visibility.Collapsed;
                        SwitchWirelessTopButton.Visibility = Visibility.Collapsed;
                    });
                }
            }

            // For unmatched models DisplayName is null, so the raw model string is shown instead.
            DeviceModel.Text = questInfo.DisplayName ?? device.Model;
            // Each getprop result falls back to the unknown text only when ExecuteAdbCommand
            // returns null; an empty string from the device is shown as is.
            Manufacturer.Text = await ExecuteAdbCommand("shell getprop ro.product.manufacturer") ?? "未知";
            Brand.Text = await ExecuteAdbCommand("shell getprop ro.product.brand") ?? "未知";
            Device.Text = await ExecuteAdbCommand("shell getprop ro.product.device") ?? "未知";
            SerialNumber.Text = device.Serial;

            if (questInfo.IsQuestDevice)
            {
                var buildBranch = await ExecuteAdbCommand("shell getprop ro.build.branch") ?? "";
                // Takes the first "v" followed by digits in the branch name, so "abc-v62" gives
                // "v62". The row is hidden when nothing matches.
                var match = Regex.Match(buildBranch, @"v(\d+)");
                if (match.Success)
                {
                    FirmwareVersion.Text = $"v{match.Groups[1].Value}";
                    FirmwareRow.Visibility = Visibility.Visible;
                    FirmwareSeparator.Visibility = Visibility.Visible;
                }
                else
                {
                    FirmwareRow.Visibility = Visibility.Collapsed;
                    FirmwareSeparator.Visibility = Visibility.Collapsed;
                }
            }

            AndroidVersion.Text = "Android " + device.AndroidVersion;
            SdkVersion.Text = await ExecuteAdbCommand("shell getprop ro.build.version.sdk") ?? "未知";
            CpuInfo.Text = await ExecuteAdbCommand("shell getprop ro.product.cpu.abi") ?? "未知";

            if (questInfo.IsQuestDevice)
            {
                // Matched models get fixed per-eye and combined resolution text from
                // GetQuestResolution; other models show the raw wm size output.
                Resolution.Text = GetQuestResolution(device.Model);
            }
            else
            {
                Resolution.Text = await ExecuteAdbCommand("shell wm size") ?? "";
            }

            // The wm density output is shown unparsed, and as an empty string when the command
            // fails.
            ScreenDensity.Text = await ExecuteAdbCommand("shell wm density") ?? "";

            // Total storage and memory come from DeviceInfo with one decimal, for example 119.2
            // GB, while used and free space come from df below.
            TotalStorage.Text = $"{device.StorageTotalGB:F1} GB";
            TotalMemory.Text = $"{device.MemoryGB:F1} GB";

            // df -h prints a header and then one row for /data, which is split on runs of
            // whitespace. A row like "fs 107G 40G 67G 38% /data" gives used 40G and free 67G. Trim
            // also removes a trailing carriage return left by splitting on newline alone.
            var dfOutput = await ExecuteAdbCommand("shell df -h /data");
            if (!string.IsNullOrEmpty(dfOutput))
            {
                var lines = dfOutput.Split('\n');
                if (lines.Length >= 2)
                {
                    var dataLine = lines[1].Trim();
                    var parts = Regex.Split(dataLine, @"\s+");
                    if (parts.Length >= 4)
                    {
                        StorageUsed.Text = parts[2];
                        StorageFree.Text = parts[3];
                        StorageUsedRow.Visibility = Visibility.Visible;
                        StorageUsedSeparator.Visibility = Visibility.Visible;
                        StorageFreeRow.Visibility = Visibility.Visible;
                        StorageFreeSeparator.Visibility = Visibility.Visible;
                    }
                }
            }

            // MemAvailable is read in kB. From 1 GB up it is shown in GB with two decimals,
            // otherwise in whole MB. For example, 3145728 kB is 3072 MB and shows as 3.00 GB,
            // while 524288 kB is 512 MB and shows as 512 MB.
            var meminfo = await ExecuteAdbCommand("shell cat /proc/meminfo");
            if (!string.IsNullOrEmpty(meminfo))
            {
                var availMatch = Regex.Match(meminfo, @"MemAvailable:\s+(\d+)\s+kB");
                if (availMatch.Success)
                {
                    double availableKB = long.Parse(availMatch.Groups[1].Value);
                    double availableMB = availableKB / 1024;
                    double availableGB = availableMB / 1024;
                    MemoryAvailable.Text = availableGB >= 1 ? $"{availableGB:F2} GB" : $"{availableMB:F0} MB";
                    MemoryAvailableRow.Visibility = Visibility.Visible;
                    MemoryAvailableSeparator.Visibility = Visibility.Visible;
                }
            }

            // UpdateBatteryInfo catches every exception itself, so a disconnect during the battery
            // commands shows fallback text there rather than the error card.
            await UpdateBatteryInfo();

            // The address is queried again here, separately from the USB branch, to decide whether
            // the network card appears at all.
            var wifiIpResult = await GetWifiIpAddress();
            if (!string.IsNullOrEmpty(wifiIpResult))
            {
                WifiIp.Text = wifiIpResult;
                NetworkCard.Visibility = Visibility.Visible;
                // The pipe and grep run in the device shell; the RSSI regex takes a signed integer
                // such as -55 from the matching line.
                var wifi = await ExecuteAdbCommand("shell dumpsys wifi | grep 'mWifiInfo SSID'");
                if (!string.IsNullOrEmpty(wifi))
                {
                    var rssiMatch = Regex.Match(wifi, @"RSSI:\s*(-?\d+)");
                    if (rssiMatch.Success)
                    {
                        WifiRssi.Text = rssiMatch.Groups[1].Value + " dBm";
                        WifiRssiRow.Visibility = Visibility.Visible;
                        WifiRssiSeparator.Visibility = Visibility.Visible;
                    }
                }
            }
            else
            {
                NetworkCard.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Parses dumpsys battery with three independent regexes, each taking its first match in
        /// the whole output. The temperature row is filled even when the level line is missing,
        /// while charging status is read only when a level was found.
        /// </summary>
        private async Task UpdateBatteryInfo()
        {
            try
            {
                var batteryInfo = await ExecuteAdbCommand("shell dumpsys battery") ?? "";
                var levelMatch = Regex.Match(batteryInfo, @"level:\s*(\d+)");
                var statusMatch = Regex.Match(batteryInfo, @"status:\s*(\d+)");
                var temperatureMatch = Regex.Match(batteryInfo, @"temperature:\s*(\d+)");

                if (levelMatch.Success)
                {
                    int level = int.Parse(levelMatch.Groups[1].Value);
                    HeadsetBattery.Text = $"{level}%";
                    // The same level feeds the headset bar with its colour and the battery-level
                    // row.
                    UpdateHeadsetBattery(HeadsetProgress, HeadsetBattery, level);
                    BatteryLevel.Text = $"{level}%";
                    if (statusMatch.Success)
                    {
                        int status = int.Parse(statusMatch.Groups[1].Value);
                        // The numbers follow Android's battery status codes. The headset badge
                        // shows text only while charging and is blanked for every other status.
                        string statusText = status switch
                        {
                            2 => "充电中",
                            3 => "放电中",
                            4 => "未充电",
                            5 => "充满",
                            _ => "未知"
                        };
                        HeadsetBatteryStatus.Text = status == 2 ? "充电中" : "";
                        ChargingStatus.Text = statusText;
                    }
                }

                if (temperatureMatch.Success)
                {
                    // dumpsys battery reports tenths of a degree Celsius, so 325 gives 32.5°C. The
                    // pattern accepts digits only.
                    double temp = int.Parse(temperatureMatch.Groups[1].Value) / 10.0;
                    BatteryTemp.Text = $"{temp:F1}°C";
                    BatteryTempRow.Visibility = Visibility.Visible;
                    BatteryTempSeparator.Visibility = Visibility.Visible;
                }

                // UpdateControllerBatteryInfo catches its own errors, so its failures never reach
                // the headset fallback below.
                await UpdateControllerBatteryInfo();
            }
            catch
            {
                HeadsetBattery.Text = "N/A";
                BatteryLevel.Text = "未知";
                ChargingStatus.Text = "未知";
            }
        }

        /// <summary>
        /// Reads the grepped service dump line by line. Because "." stops at a line break, each
        /// match covers one line that has Type, Battery and Status in that order.
        /// </summary>
        private async Task UpdateControllerBatteryInfo()
        {
            try
            {
                var output = await ExecuteAdbCommand("shell dumpsys OVRRemoteService | grep Battery") ?? "";
                var regex = new Regex(@"Type:\s*(\w+).+Battery:\s*(-?\d+)%.+Status:\s*(\w+)");
                var matches = regex.Matches(output);

                foreach (Match m in matches)
                {
                    string type = m.Groups[1].Value;
                    int level = int.Parse(m.Groups[2].Value);
                    string statusText = m.Groups[3].Value;

                    // A negative level is skipped, leaving that controller's fields as the
                    // previous refresh set them.
                    if (level < 0) continue;

                    // Known status words are mapped to display text; any other word is shown
                    // unchanged.
                    string friendlyStatus = statusText switch
                    {
                        "Active" => "已连接",
                        "Disabled" => "已禁用",
                        "Searching" => "搜索中",
                        "Inactive" => "未激活",
                        _ => statusText
                    };

                    // Types other than Left and Right are ignored.
                    if (type == "Left")
                    {
                        LeftControllerBattery.Text = $"{level}%";
                        LeftControllerStatus.Text = friendlyStatus;
                        UpdateControllerBattery(LeftControllerProgress, LeftControllerBattery, LeftControllerIconBorder, level);
                    }
                    else if (type == "Right")
                    {
                        RightControllerBattery.Text = $"{level}%";
                        RightControllerStatus.Text = friendlyStatus;
                        UpdateControllerBattery(RightControllerProgress, RightControllerBattery, RightControllerIconBorder, level);
                    }
                }
            }
            catch
            {
                LeftControllerBattery.Text = "--";
                RightControllerBattery.Text = "--";
                LeftControllerStatus.Text = "未检测到";
                RightControllerStatus.Text = "未检测到";
            }
        }

        /// <summary>
        /// Levels above 50 are green, 21 to 50 are orange, and 20 or below are red, so 50 is orange
        /// and 20 is red.
        /// </summary>
        private System.Windows.Media.Color GetBatteryColor(int level)
        {
            if (level > 50)
                return System.Windows.Media.Color.FromRgb(76, 175, 80);
            if (level > 20)
                return System.Windows.Media.Color.FromRgb(255, 152, 0);
            return System.Windows.Media.Color.FromRgb(244, 67, 54);
        }

        /// <summary>
        /// The track's ActualWidth is 0 until layout has run, so the width is set at Loaded
        /// priority. If the track is still unmeasured, setting the width waits for its first size
        /// change. Example: a 300 px track at 40% gives 120 px.
        /// </summary>
        private void UpdateHeadsetBattery(Border progressBar, TextBlock textBlock, int level)
        {
            var color = GetBatteryColor(level);
            progressBar.Background = new System.Windows.Media.SolidColorBrush(color);
            textBlock.Foreground = new System.Windows.Media.SolidColorBrush(color);

            var parent = progressBar.Parent as Border;
            if (parent != null)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    double parentWidth = parent.ActualWidth;
                    if (parentWidth > 0)
                    {
                        progressBar.Width = parentWidth * level / 100.0;
                    }
                    else
                    {
                        // The track is already loaded but not laid out yet (its card is still
                        // hidden), so the width is set on its first size change; the handler
                        // removes itself.
                        SizeChangedEventHandler onSized = null;
                        onSized = (s, e) =>
                        {
                            parent.SizeChanged -= onSized;
                            progressBar.Width = parent.ActualWidth * level / 100.0;
                        };
                        parent.SizeChanged += onSized;
                    }
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Unlike the headset bar, the controller bar uses a fixed full width of 46 px, so 50%
        /// gives 23 px and no layout pass is needed.
        /// </summary>
        private void UpdateControllerBattery(Border progressBar, TextBlock textBlock, Border iconBorder, int level)
        {
            var color = GetBatteryColor(level);
            progressBar.Background = new System.Windows.Media.SolidColorBrush(color);
            progressBar.Width = 46 * level / 100.0;
            textBlock.Foreground = new System.Windows.Media.SolidColorBrush(color);
            iconBorder.Background = new System.Windows.Media.SolidColorBrush(color);
            iconBorder.Opacity = 0.8;
        }

        /// <summary>
        /// Takes the first IPv4 inet address on wlan0, so "inet a.b.c.d/24" returns a.b.c.d without
        /// the prefix length. Null means there was no output or no IPv4 address.
        /// </summary>
        private async Task<string?> GetWifiIpAddress()
        {
            var route = await ExecuteAdbCommand("shell ip addr show wlan0");
            if (!string.IsNullOrEmpty(route))
            {
                var match = Regex.Match(route, @"inet\s+(\d+\.\d+\.\d+\.\d+)");
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Rethrows disconnect and timeout so they can reach RefreshDeviceInfo and switch the page
        /// to the error card. Any other failure becomes null, which callers treat as unknown or
        /// absent data.
        /// </summary>
        private async Task<string?> ExecuteAdbCommand(string command)
        {
            try
            {
                return await _adbHelper.ExecuteAdbCommandPublic(command);
            }
            catch (DeviceDisconnectedException)
            {
                throw;
            }
            catch (TimeoutException)
            {
                throw;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Order matters because Contains also matches a shorter name inside a longer one, so each
        /// longer model name is tested before the shorter name it contains, and the bare family
        /// name is the last fallback. No match gives IsQuestDevice false, a null display name and
        /// an empty image name.
        /// </summary>
        private (bool IsQuestDevice, string? DisplayName, string ImageFileName) GetQuestDeviceInfo(string model)
        {
            if (model.Contains("Quest 3S", StringComparison.OrdinalIgnoreCase) ||
                model.Contains("Quest 3s", StringComparison.OrdinalIgnoreCase))
            {
                return (true, "Quest 3S", "quest_3s.png");
            }
            if (model.Contains("Quest 3", StringComparison.OrdinalIgnoreCase))
            {
                return (true, "Quest 3", "quest_3.png");
            }
            if (model.Contains("Quest 2", StringComparison.OrdinalIgnoreCase))
            {
                return (true, "Quest 2", "quest_2.png");
            }
            if (model.Contains("Quest Pro", StringComparison.OrdinalIgnoreCase))
            {
                return (true, "Quest Pro", "quest_pro.png");
            }
            if (model.Contains("Quest", StringComparison.OrdinalIgnoreCase))
            {
                return (true, "Quest", "quest_1.png");
            }
            return (false, null, "");
        }

        /// <summary>
        /// Uses the same match order as GetQuestDeviceInfo, so the two lists must change together.
        /// Unmatched models get the unknown text, although UpdateDeviceUI only calls this for
        /// matched ones.
        /// </summary>
        private string GetQuestResolution(string model)
        {
            if (model.Contains("Quest 3S", StringComparison.OrdinalIgnoreCase) ||
                model.Contains("Quest 3s", StringComparison.OrdinalIgnoreCase))
            {
                return "单眼 1832x1920 (双眼 3664x1920)";
            }
            if (model.Contains("Quest 3", StringComparison.OrdinalIgnoreCase))
            {
                return "单眼 2064x2208 (双眼 4128x2208)";
            }
            if (model.Contains("Quest 2", StringComparison.OrdinalIgnoreCase))
            {
                return "单眼 1832x1920 (双眼 3664x1920)";
            }
            if (model.Contains("Quest Pro", StringComparison.OrdinalIgnoreCase))
            {
                return "单眼 1832x1920 (双眼 3664x1920)";
            }
            if (model.Contains("Quest", StringComparison.OrdinalIgnoreCase))
            {
                return "单眼 1440x1600 (双眼 2880x1600)";
            }
            return "未知";
        }

        /// <summary>
        /// Turns a USB connection into wireless adb. adb tcpip 5555 restarts the device's adb
        /// daemon listening on TCP port 5555, and adb connect is retried after the user confirms
        /// and unplugs. Both switch buttons stay disabled for the whole run and are restored in
        /// finally, also on cancel or error.
        /// </summary>
        private async void SwitchWireless_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_wifiIpAddress))
            {
                Windows.ModernMessageBox.ShowError("无法获取设备 WIFI IP 地址", "错误", Window.GetWindow(this));
                return;
            }

            try
            {
                SwitchWirelessButton.IsEnabled = false;
                SwitchWirelessTopButton.IsEnabled = false;
                SwitchWirelessButton.Content = "准备中...";
                SwitchWirelessTopButton.Content = "准备中...";

                await ExecuteAdbCommand("tcpip 5555");
                // The pause gives the daemon time to restart before the user is told to unplug.
                await Task.Delay(1500);

                var result = Windows.ModernMessageBox.Show(
                    $"📱 已启用无线调试模式\n\n" +
                    $"目标IP: {_wifiIpAddress}:5555\n\n" +
                    $"请按照以下步骤操作：\n" +
                    $"1️⃣ 点击【确定】继续\n" +
                    $"2️⃣ 拔掉 USB 数据线\n" +
                    $"3️⃣ 等待约3-5秒自动连接\n\n" +
                    $"确保设备和电脑在同一WIFI网络下",
                    "请拔掉数据线",
                    Windows.ModernMessageBoxButton.OKCancel,
                    Windows.ModernMessageBoxType.Information,
                    Window.GetWindow(this));

                // Cancelling leaves the device listening on TCP after the tcpip command; finally
                // still restores the buttons.
                if (result != Windows.ModernMessageBoxResult.OK)
                {
                    return;
                }

                SwitchWirelessButton.Content = "连接中...";
                SwitchWirelessTopButton.Content = "连接中...";

                // The extra two seconds allow for unplugging before the first connect attempt.
                await Task.Delay(2000);

                bool connected = false;
                // Makes up to 10 attempts one second apart, so together with the delay above the
                // wait is roughly 12 s plus command time before failure is reported. A reply
                // containing "connected" or "already" counts as success, and a null reply counts
                // as a failed attempt.
                for (int i = 0; i < 10; i++)
                {
                    var connectResult = await ExecuteAdbCommand("connect " + _wifiIpAddress + ":5555");
                    if (connectResult?.Contains("connected") == true || connectResult?.Contains("already") == true)
                    {
                        connected = true;
                        break;
                    }
                    await Task.Delay(1000);
                }

                if (connected)
                {
                    Windows.ModernMessageBox.ShowSuccess(
                        $"✅ 无线连接成功！\n\n" +
                        $"IP: {_wifiIpAddress}:5555\n\n" +
                        $"设备已通过WIFI连接，可以开始投屏了。",
                        "连接成功",
                        Window.GetWindow(this));

                    // After the short pause the page refreshes, taking whatever device the main
                    // window reports by then.
                    await Task.Delay(1000);
                    await RefreshDeviceInfo();
                }
                else
                {
                    Windows.ModernMessageBox.ShowError(
                        $"❌ 无线连接失败\n\n" +
                        $"无法连接到 {_wifiIpAddress}:5555\n\n" +
                        $"可能的原因：\n" +
                        $"• 未拔掉USB数据线\n" +
                        $"• 设备和电脑不在同一WIFI网络\n" +
                        $"• 设备WIFI未开启\n\n" +
                        $"请重新插上USB数据线后再试。",
                        "连接失败",
                        Window.GetWindow(this));
                }
            }
            catch (Exception ex)
            {
                Windows.ModernMessageBox.ShowError($"切换失败：{ex.Message}", "错误", Window.GetWindow(this));
            }
            finally
            {
                SwitchWirelessButton.IsEnabled = true;
                SwitchWirelessTopButton.IsEnabled = true;
                SwitchWirelessButton.Content = "切换无线";
                
                // The top button's usual content is an icon plus a label, and the status text
                // above replaced it with a plain string, so it is rebuilt here; the other button
                // only needs its label back.
                var stackPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                var wifiImg = new System.Windows.Controls.Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("pack://application:,,,/assets/drawable/ic_wifi.png")),
                    Width = 20,
                    Height = 20,
                    Margin = new Thickness(0, 0, 8, 0)
                };
                stackPanel.Children.Add(wifiImg);
                stackPanel.Children.Add(new TextBlock
                {
                    Text = "切换无线",
                    FontSize = 14,
                    VerticalAlignment = VerticalAlignment.Center
                });
                SwitchWirelessTopButton.Content = stackPanel;
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDeviceInfo();
        }

        /// <summary>
        /// Checks login and membership first, then that a device is known, then that Casting.exe
        /// sits under the app folder. Only then does it start the program with the bundled adb and
        /// a per-user cache folder.
        /// </summary>
        private void StartCastingButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckVipAccess())
            {
                return;
            }
            if (_currentDevice == null)
            {
                Windows.ModernMessageBox.ShowError("请先连接设备", "错误", Window.GetWindow(this));
                return;
            }
            try
            {
                string castingPath = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "Casting", "Casting.exe");
                if (!System.IO.File.Exists(castingPath))
                {
                    Windows.ModernMessageBox.ShowError(
                        $"找不到投屏工具\n路径: {castingPath}\n\n请确保 Casting 文件夹存在。",
                        "错误",
                        Window.GetWindow(this));
                    return;
                }

                string adbPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb", "adb.exe");
                string appsCacheDir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "odh", "casting");
                // CreateDirectory does nothing when the folder already exists, so every launch can
                // call it.
                System.IO.Directory.CreateDirectory(appsCacheDir);

                string deviceSerial = _currentDevice.Serial;

                // The two feature lists differ only in their last flag: wireless_casting for
                // wireless connections and panel_streaming for USB.
                string features = _currentDevice.IsWireless
                    ? "input_forwarding input_forwarding_gaze_click input_forwarding_text_input_forwarding image_stabilization update_device_fov_via_openxr_api wireless_casting"
                    : "input_forwarding input_forwarding_gaze_click input_forwarding_text_input_forwarding image_stabilization update_device_fov_via_openxr_api panel_streaming";

                // The target device is passed as JSON inside a quoted argument with escaped
                // quotes, so serial ABC123 becomes "{\"id\":\"ABC123\"}" on the command line.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = castingPath,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(castingPath),
                    Arguments = $"--adb \"{adbPath}\" " +
                        $"--application-caches-dir \"{appsCacheDir}\" " +
                        $"--exit-on-close " +
                        $"--launch-surface MQDH " +
                        $"--target-device \"{{\\\"id\\\":\\\"{deviceSerial}\\\"}}\" " +
                        $"--features {features}",
                    UseShellExecute = true
                };

                // Success here means only that the process started; the message that follows does
                // not wait for the casting window.
                System.Diagnostics.Process.Start(startInfo);

                Windows.ModernMessageBox.ShowSuccess(
                    "投屏工具已启动！\n\n连接方式: " + (_currentDevice.IsWireless ? "无线" : "有线") +
                    "\n投屏窗口将在数秒后出现。",
                    "投屏启动",
                    Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                Windows.ModernMessageBox.ShowError("无法启动投屏工具:\n" + ex.Message, "启动失败", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Returns true only for a logged-in user whose VIP level has a name that is neither empty
        /// nor the plain-user name. Both refusal paths return false whatever the user answers, so
        /// after logging in or paying the user has to click the button again.
        /// </summary>
        private bool CheckVipAccess()
        {
            var user = UserStateManager.LoadUserState();
            if (user == null || !user.IsLoggedIn)
            {
                if (Windows.ModernMessageBox.ShowQuestion(
                    "访问【投屏功能】需要登录魔趣账号。\n\n是否现在登录？",
                    "需要登录",
                    Window.GetWindow(this)))
                {
                    _mainWindow?.ShowLoginWindow();
                }
                return false;
            }

            var vip = user.LoginData?.Level?.Vip;
            if (vip == null || string.IsNullOrEmpty(vip.Name) || vip.Name == "普通用户")
            {
                if (Windows.ModernMessageBox.ShowQuestion(
                    "投屏功能为VIP专属功能\n\n您当前是：" + (vip?.Name ?? "普通用户") + "\n\n是否立即开通VIP会员？",
                    "需要VIP会员",
                    Window.GetWindow(this)))
                {
                    try
                    {
                        // The page address is built from the domain stored in the user state and
                        // opened through the shell, which hands it to the default browser.
                        string url = "https://www." + user.CurrentDomain + "/vips";
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = url,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        Windows.ModernMessageBox.ShowError(
                            "无法打开VIP页面:\n" + ex.Message,
                            "错误",
                            Window.GetWindow(this));
                    }
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hides the loading and content cards and shows the title and message on two lines of the
        /// error card.
        /// </summary>
        private void ShowError(string title, string message)
        {
            LoadingCard.Visibility = Visibility.Collapsed;
            DeviceContent.Visibility = Visibility.Collapsed;
            ErrorCard.Visibility = Visibility.Visible;
            ErrorMessage.Text = title + "\n" + message;
        }
    }
}
