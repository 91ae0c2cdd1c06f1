/*
 * Code-behind for a WPF page that turns the user's control choices into adb commands for a
 * connected headset, and also offers a free-form command box. Each setting handler reads its radio
 * button's Tag or the slider value and maps it to a property value. It sends that value through
 * ExecuteAdbCommand, which checks the connection and turns errors into an output line and a false
 * result. On success the handler logs a line with AppendOutput and shows a short-lived card with
 * ShowMessage. Setting handlers do nothing until _isPageLoaded is set, 500 ms after the page
 * loads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuestCastingTool.Windows;

namespace QuestCastingTool.Pages
{
    public partial class AdbCommandPage : Page
    {
        /// <summary>
        /// Supplied by the caller and shared by both command paths: the device check and the
        /// command call both go through it.
        /// </summary>
        private readonly AdbHelper _adbHelper;
        /// <summary>
        /// Numbers the commands typed into the terminal, shown as "[n] $ adb ...". Only
        /// ExecuteCustomCommand advances it, and the clear button sets it back to 0, so the next
        /// command shows as [1].
        /// </summary>
        private int _commandCounter = 0;
        /// <summary>
        /// Holds the single pending auto-hide timer, so a new message can stop the previous one
        /// before it hides the newer card early.
        /// </summary>
        private DispatcherTimer _messageTimer;

        public AdbCommandPage(AdbHelper adbHelper)
        {
            InitializeComponent();
            _adbHelper = adbHelper;

            // The flag turns on 500 ms after Loaded rather than at once. Any Checked,
            // drag-completed or mouse-up event raised before then returns without sending a
            // command. The set is posted back to the UI thread because the continuation runs
            // elsewhere.
            this.Loaded += (s, e) =>
            {
                Task.Delay(500).ContinueWith(_ =>
                {
                    Dispatcher.Invoke(() => _isPageLoaded = true);
                });
            };

            // Clearing the flag on Unloaded means each new load waits the same 500 ms again before
            // handlers act.
            this.Unloaded += (s, e) => _isPageLoaded = false;
        }
        
        /// <summary>
        /// Gate read at the top of every setting handler. The button handlers (screen off, restart,
        /// reboot, shutdown, reset, terminal) do not check it.
        /// </summary>
        private bool _isPageLoaded = false;

        /// <summary>
        /// Keys are slider values formatted with one decimal, as "0.0" gives them. Each value is
        /// "width×height" split on the '×' character, for example "1.0" gives 1760×1680, the same
        /// pair the reset button sends.
        /// </summary>
        private readonly Dictionary<string, string> _resolutionMap = new Dictionary<string, string>
        {
            { "0.5", "845×768" },
            { "0.6", "1127×1024" },
            { "0.7", "1408×1280" },
            { "0.8", "1584×1440" },
            { "0.9", "1690×1536" },
            { "1.0", "1760×1680" },
            { "1.1", "1920×1800" },
            { "1.2", "1971×1792" },
            { "1.3", "2253×2048" },
            { "1.4", "2816×2560" },
            { "1.5", "3097×2816" },
            { "1.6", "3380×3072" },
            { "1.7", "3661×3328" },
            { "1.8", "3942×3584" },
            { "1.9", "4224×3840" },
            { "2.0", "4506×4096" }
        };

        /// <summary>
        /// Can be called from any thread, because the work is queued on the dispatcher. Each call
        /// restarts the three-second countdown, so quick repeated calls keep the card visible until
        /// three seconds after the last one.
        /// </summary>
        private void ShowMessage(string message)
        {
            Dispatcher.InvokeAsync(() =>
            {
                _messageTimer?.Stop();

                MessageText.Text = $"✅ {message}";
                MessageCard.Visibility = Visibility.Visible;

                // FindResource throws if the storyboard key is not found in the page's resource
                // lookup.
                var showAnim = (System.Windows.Media.Animation.Storyboard)FindResource("ShowMessageAnimation");
                showAnim.Begin(this.MessageCard);

                _messageTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(3)
                };
                _messageTimer.Tick += (s, e) =>
                {
                    // The timer is stopped first so it fires only once, then the card fades out.
                    _messageTimer.Stop();
                    HideMessage();
                };
                _messageTimer.Start();
            });
        }

        private void HideMessage()
        {
            var hideAnim = (System.Windows.Media.Animation.Storyboard)FindResource("HideMessageAnimation");
            // The card is collapsed after fading out because a transparent element above
            // everything would still catch clicks. The storyboard is shared, so the handler
            // removes itself and handlers do not pile up.
            EventHandler onHidden = null;
            onHidden = (s, e) => { hideAnim.Completed -= onHidden; MessageCard.Visibility = Visibility.Collapsed; };
            hideAnim.Completed += onHidden;
            hideAnim.Begin(this.MessageCard);
        }

        private void TextureScaleSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The check skips a call made before the named text block exists, when there is
            // nothing to write to.
            if (TextureScaleValue == null) return;

            // The slider value is rounded to one decimal to match the map keys, for example 1.04
            // becomes "1.0" and shows "1.0 (1760×1680)". A value with no map entry, such as "2.5",
            // shows as "2.5 (2.5)".
            var value = Math.Round(e.NewValue, 1);
            var valueStr = value.ToString("0.0");
            var resolution = _resolutionMap.ContainsKey(valueStr) ? _resolutionMap[valueStr] : valueStr;
            TextureScaleValue.Text = $"{valueStr} ({resolution})";
        }

        /// <summary>
        /// Sends the setting when a thumb drag ends. The label is already current from
        /// ValueChanged.
        /// </summary>
        private async void TextureScaleSlider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (!_isPageLoaded) return;
            await ApplyTextureResolution();
        }

        /// <summary>
        /// Covers clicks on the slider that are not thumb drags. This is a Preview (tunnelling)
        /// event, so it runs before the slider handles the click. The 100 ms wait lets the slider's
        /// value change first, so ApplyTextureResolution reads the new value.
        /// </summary>
        private async void TextureScaleSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isPageLoaded) return;

            await Task.Delay(100);
            await ApplyTextureResolution();
        }

        /// <summary>
        /// Reads the slider directly instead of taking a value, so it works the same for both
        /// callers.
        /// </summary>
        private async Task ApplyTextureResolution()
        {
            var value = Math.Round(TextureScaleSlider.Value, 1);
            var valueStr = value.ToString("0.0");
            var resolution = _resolutionMap.ContainsKey(valueStr) ? _resolutionMap[valueStr] : valueStr;

            // A value not in the map falls through as the bare number. For example "2.5" splits
            // into one part, fails the length check and takes the error branch, so nothing is
            // sent.
            var parts = resolution.Split('×');
            if (parts.Length == 2 && int.TryParse(parts[0], out int width) && int.TryParse(parts[1], out int height))
            {
                // Width and height are separate setprops. A failure on the first stops before the
                // second and before the success line.
                if (!await ExecuteAdbCommand($"shell setprop debug.oculus.textureWidth {width}")) return;
                if (!await ExecuteAdbCommand($"shell setprop debug.oculus.textureHeight {height}")) return;
                AppendOutput($"✅ 纹理分辨率已设置: {valueStr} ({resolution}) - 宽:{width} 高:{height}\n\n");
                ShowMessage($"纹理分辨率: {resolution}");
            }
            else
            {
                AppendOutput($"❌ 分辨率格式错误: {resolution}\n\n");
            }
        }

        private async void CpuLevel_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string level) return;

            // Tags map to the strings sent to the device. Any tag not listed falls back to "3",
            // the same as "Normal".
            var level_val = level switch
            {
                "Adaptive" => "-1",
                "PowerSave" => "0",
                "Low" => "1",
                "Medium" => "2",
                "Normal" => "3",
                "High" => "4",
                "VeryHigh" => "4",
                "Extreme" => "5",
                _ => "3"
            };
            // rb.Content in the log and message is the button's displayed content, not the Tag
            // that chose the value.
            if (!await ExecuteAdbCommand($"shell setprop debug.oculus.cpuLevel {level_val}")) return;
            AppendOutput($"✅ CPU级别已设置: {rb.Content}\n\n");
            ShowMessage($"CPU级别: {rb.Content}");
        }

        private async void GpuLevel_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string level) return;

            // Same table as the CPU handler, and unknown tags again fall back to "3".
            var level_val = level switch
            {
                "Adaptive" => "-1",
                "PowerSave" => "0",
                "Low" => "1",
                "Medium" => "2",
                "Normal" => "3",
                "High" => "4",
                "VeryHigh" => "4",
                "Extreme" => "5",
                _ => "3"
            };
            if (!await ExecuteAdbCommand($"shell setprop debug.oculus.gpuLevel {level_val}")) return;
            AppendOutput($"✅ GPU级别已设置: {rb.Content}\n\n");
            ShowMessage($"GPU级别: {rb.Content}");
        }

        private async void FfrLevel_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string level) return;

            // Unlike the CPU and GPU tables, an unknown tag here falls back to "-1", the same as
            // "Adaptive".
            var level_val = level switch
            {
                "Adaptive" => "-1",
                "Off" => "0",
                "Low" => "1",
                "Medium" => "2",
                "High" => "3",
                _ => "-1"
            };
            if (!await ExecuteAdbCommand($"shell setprop debug.oculus.foveation.level {level_val}")) return;
            AppendOutput($"✅ FFR级别已设置: {rb.Content}\n\n");
            ShowMessage($"FFR级别: {rb.Content}");
        }

        private async void RefreshRate_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string rate) return;

            // Only "Adaptive" is translated. Any other Tag is sent verbatim as the rate, so the
            // Tag text must be the number itself.
            if (rate == "Adaptive")
            {
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.refreshRate -1")) return;
            }
            else
            {
                if (!await ExecuteAdbCommand($"shell setprop debug.oculus.refreshRate {rate}")) return;
            }
            AppendOutput($"✅ 刷新率已设置: {rb.Content}\n\n");
            ShowMessage($"刷新率: {rb.Content}");
        }

        private async void AppSw_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string state) return;

            // Tags "On" and "Off" map to 1 and 0. Anything else, including "Adaptive", sends -1.
            var state_val = state switch
            {
                "Adaptive" => "-1",
                "On" => "1",
                "Off" => "0",
                _ => "-1"
            };
            if (!await ExecuteAdbCommand($"shell setprop debug.oculus.appSW {state_val}")) return;
            AppendOutput($"✅ 插帧(AppSW)已设置: {rb.Content}\n\n");
            ShowMessage($"插帧: {rb.Content}");
        }

        private async void Drs_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string state) return;

            // Same three-way table as the AppSW handler, applied to the dynamic-resolution
            // property.
            var state_val = state switch
            {
                "Adaptive" => "-1",
                "On" => "1",
                "Off" => "0",
                _ => "-1"
            };
            if (!await ExecuteAdbCommand($"shell setprop debug.oculus.dynamicRes {state_val}")) return;
            AppendOutput($"✅ 动态分辨率(DRS)已设置: {rb.Content}\n\n");
            ShowMessage($"动态分辨率: {rb.Content}");
        }

        private async void RecordResolution_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string value) return;

            // "Default" writes 0 to both width and height.
            if (value == "Default")
            {
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.capture.width 0")) return;
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.capture.height 0")) return;
            }
            else
            {
                // Tags are the vertical line count, and each one expands to a 16:9 pair, for
                // example "1080" gives 1920×1080. An unknown tag gives (0, 0), which is the same
                // as "Default".
                var (width, height) = value switch
                {
                    "720" => (1280, 720),
                    "1080" => (1920, 1080),
                    "1440" => (2560, 1440),
                    "2160" => (3840, 2160),
                    _ => (0, 0)
                };
                // Width is sent before height. If the width command fails, height is left
                // unchanged and no success line appears.
                if (!await ExecuteAdbCommand($"shell setprop debug.oculus.capture.width {width}")) return;
                if (!await ExecuteAdbCommand($"shell setprop debug.oculus.capture.height {height}")) return;
            }
            AppendOutput($"✅ 录制分辨率已设置: {rb.Content}\n\n");
            ShowMessage($"录制分辨率: {rb.Content}");
        }

        private async void RecordFramerate_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string value) return;

            // Any tag except "Default" is passed through as the frame rate, so it must be the
            // number itself.
            if (value == "Default")
            {
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.capture.fps 0")) return;
            }
            else
            {
                if (!await ExecuteAdbCommand($"shell setprop debug.oculus.capture.fps {value}")) return;
            }
            AppendOutput($"✅ 录制帧率已设置: {rb.Content}\n\n");
            ShowMessage($"录制帧率: {rb.Content}");
        }

        private async void RecordBitrate_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string value) return;

            if (value == "Default")
            {
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.capture.bitrate 0")) return;
            }
            else
            {
                // The Tag is in megabits per second and is scaled to bits, for example "20" gives
                // 20000000.
                var bitrate = int.Parse(value) * 1000000;
                if (!await ExecuteAdbCommand($"shell setprop debug.oculus.capture.bitrate {bitrate}")) return;
            }
            AppendOutput($"✅ 录制码率已设置: {rb.Content}\n\n");
            ShowMessage($"录制码率: {rb.Content}");
        }

        private async void RecordContent_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string value) return;

            // An unknown tag sends "0", the same as "Default".
            var eyeValue = value switch
            {
                "Default" => "0",
                "Left" => "1",
                "Right" => "2",
                "3D" => "3",
                _ => "0"
            };
            if (!await ExecuteAdbCommand($"shell setprop debug.oculus.capture.eye {eyeValue}")) return;
            AppendOutput($"✅ 录制画面内容已设置: {rb.Content}\n\n");
            ShowMessage($"录制画面: {rb.Content}");
        }

        private async void CastResolution_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string value) return;

            if (value == "Default")
            {
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.screencast.width 0")) return;
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.screencast.height 0")) return;
            }
            else
            {
                // Same 16:9 expansion and (0, 0) fallback as the recording resolution, applied to
                // the screencast properties.
                var (width, height) = value switch
                {
                    "720" => (1280, 720),
                    "1080" => (1920, 1080),
                    "1440" => (2560, 1440),
                    "2160" => (3840, 2160),
                    _ => (0, 0)
                };
                if (!await ExecuteAdbCommand($"shell setprop debug.oculus.screencast.width {width}")) return;
                if (!await ExecuteAdbCommand($"shell setprop debug.oculus.screencast.height {height}")) return;
            }
            AppendOutput($"✅ 投屏分辨率已设置: {rb.Content}\n\n");
            ShowMessage($"投屏分辨率: {rb.Content}");
        }

        private async void CastBitrate_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string value) return;

            if (value == "Default")
            {
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.screencast.bitrate 0")) return;
            }
            else
            {
                // Same scaling as the recording bitrate, for example "10" gives 10000000.
                var bitrate = int.Parse(value) * 1000000;
                if (!await ExecuteAdbCommand($"shell setprop debug.oculus.screencast.bitrate {bitrate}")) return;
            }
            AppendOutput($"✅ 投屏码率已设置: {rb.Content}\n\n");
            ShowMessage($"投屏码率: {rb.Content}");
        }

        private async void Guardian_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string state) return;

            // Only the exact tag "On" sends 1. Every other tag sends 0.
            var value = state == "On" ? "1" : "0";
            if (!await ExecuteAdbCommand($"shell setprop debug.oculus.guardian_pause {value}")) return;
            AppendOutput($"✅ 守护边界已设置: {rb.Content}\n\n");
            ShowMessage($"守护边界: {rb.Content}");
        }

        private async void SystemUpdate_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isPageLoaded) return;
            var rb = sender as RadioButton;
            if (rb?.Tag is not string state) return;

            // Only "Enable" enables the package. Any other tag disables it for the user.
            if (state == "Enable")
            {
                if (!await ExecuteAdbCommand("shell pm enable com.android.vending")) return;
                AppendOutput("✅ 系统更新已启用\n\n");
                ShowMessage("系统更新已启用");
            }
            else
            {
                if (!await ExecuteAdbCommand("shell pm disable-user com.android.vending")) return;
                AppendOutput("✅ 系统更新已禁用\n\n");
                ShowMessage("系统更新已禁用");
            }
        }

        private async void ScreenOff_Click(object sender, RoutedEventArgs e)
        {
            // Sends a power key event. It is not guarded by the load flag, but it only runs on a
            // click.
            if (!await ExecuteAdbCommand("shell input keyevent KEYCODE_POWER")) return;
            AppendOutput("✅ 头显息屏命令已执行\n\n");
            ShowMessage("头显已息屏");
        }

        private async void RestartVrShell_Click(object sender, RoutedEventArgs e)
        {
            // The dialog's result decides whether anything is sent. Cancelling leaves the device
            // untouched and logs nothing.
            if (ModernConfirmDialog.Show(
                "确认重启主控室",
                "确定要重启 Quest 主控室吗？\n\n这将返回到主界面，当前运行的应用将被关闭。",
                Window.GetWindow(this),
                "重启",
                "取消",
                "🏠"))
            {
                // The stop must come first so that the start relaunches the activity instead of
                // reusing the running one. If the stop fails, the start is skipped.
                if (!await ExecuteAdbCommand("shell am force-stop com.oculus.vrshell")) return;
                if (!await ExecuteAdbCommand("shell am start -n com.oculus.vrshell/.MainActivity")) return;
                AppendOutput("✅ 主控室已重启\n\n");
                ShowMessage("主控室已重启");
            }
        }

        private async void RebootDevice_Click(object sender, RoutedEventArgs e)
        {
            if (ModernConfirmDialog.Show(
                "确认重启设备",
                "确定要重启 Quest 设备吗？\n\n设备将在几秒钟后重启。",
                Window.GetWindow(this),
                "重启",
                "取消",
                "🔄"))
            {
                // Sent as a top-level adb command, not through "shell".
                if (!await ExecuteAdbCommand("reboot")) return;
                AppendOutput("✅ 设备重启命令已执行\n\n");
                ShowMessage("设备正在重启");
            }
        }

        private async void ShutdownDevice_Click(object sender, RoutedEventArgs e)
        {
            if (ModernConfirmDialog.Show(
                "确认关机",
                "确定要关闭 Quest 设备吗？\n\n设备将完全关机，需要手动开机才能重新连接。",
                Window.GetWindow(this),
                "关机",
                "取消",
                "⚠️"))
            {
                // The "-p" flag on reboot is sent through the shell here, unlike the plain reboot
                // above.
                if (!await ExecuteAdbCommand("shell reboot -p")) return;
                AppendOutput("✅ 设备关机命令已执行\n\n");
                ShowMessage("设备正在关机");
            }
        }

        private async void ExecuteButton_Click(object sender, RoutedEventArgs e)
        {
            await ExecuteCustomCommand();
        }

        private async void CommandBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter runs the command. Other keys pass through to normal text entry.
            if (e.Key == Key.Enter)
            {
                await ExecuteCustomCommand();
            }
        }

        private async Task ExecuteCustomCommand()
        {
            // Whitespace-only input counts as empty and returns before the try block, so the
            // button state and the counter are untouched.
            var command = CommandBox.Text.Trim();
            if (string.IsNullOrEmpty(command)) return;

            try
            {
                // The button is disabled while the command runs so it cannot start a second run.
                // Pressing Enter in the box is not blocked by this.
                ExecuteButton.IsEnabled = false;
                _commandCounter++;

                // The command is echoed before the connection check, so even a failed attempt uses
                // up a number.
                AppendOutput($"[{_commandCounter}] $ adb {command}\n");

                if (!await _adbHelper.IsDeviceConnected())
                {
                    AppendOutput("❌ 错误: 设备未连接\n\n");
                    return;
                }

                // Unlike the setting path, the command's output is kept and printed. An empty
                // result is reported as success with no output.
                var result = await _adbHelper.ExecuteAdbCommandPublic(command);

                if (string.IsNullOrEmpty(result))
                {
                    AppendOutput("✓ 命令执行成功（无输出）\n\n");
                }
                else
                {
                    AppendOutput($"{result}\n\n");
                }

                // The box is cleared only after a command completes. A missing device or an
                // exception leaves the text in place so it can be retried.
                CommandBox.Clear();
            }
            catch (Exception ex)
            {
                AppendOutput($"❌ 错误: {ex.Message}\n\n");
            }
            finally
            {
                // The finally block runs on every exit, including the early return for a missing
                // device, so the button always comes back on.
                ExecuteButton.IsEnabled = true;
                CommandBox.Focus();
            }
        }

        /// <summary>
        /// Sends one command for the setting handlers. No device, or an exception, becomes a
        /// single output line instead of propagating, and false, so callers stop before their
        /// success messages and next steps.
        /// </summary>
        private async Task<bool> ExecuteAdbCommand(string command)
        {
            try
            {
                if (!await _adbHelper.IsDeviceConnected())
                {
                    AppendOutput("❌ 错误: 设备未连接\n\n");
                    return false;
                }
                // The command's output is discarded. Only the absence of an exception counts as
                // success here.
                await _adbHelper.ExecuteAdbCommandPublic(command);
                return true;
            }
            catch (Exception ex)
            {
                // This line ends with a single newline, while the other error lines add a blank
                // line after.
                AppendOutput($"❌ 命令执行失败: {ex.Message}\n");
                return false;
            }
        }

        private void AppendOutput(string text)
        {
            // Appends are queued on the dispatcher, so callers on any thread add text in call
            // order without touching the box directly.
            Dispatcher.InvokeAsync(() =>
            {
                OutputBox.AppendText(text);
                OutputBox.ScrollToEnd();
            });
        }

        private void ClearOutputButton_Click(object sender, RoutedEventArgs e)
        {
            // The whole log is replaced by the header text, not just emptied.
            OutputBox.Text = "=== Quest ADB 命令终端 ===\n" +
                             "输入 ADB 命令并按回车或点击执行按钮\n" +
                             "注意：不需要输入 'adb' 前缀\n" +
                             "=====================================\n\n";
            // Resetting here means the next terminal command is numbered [1].
            _commandCounter = 0;
            ShowMessage("输出已清空");
        }

        private async void ResetDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            if (!ModernConfirmDialog.Show(
                "确认恢复默认",
                "确定要恢复所有性能参数到默认值吗？\n\n这将重置：\n• 纹理分辨率\n• CPU/GPU级别\n• FFR级别\n• 刷新率\n• 插帧和动态分辨率\n• 录屏和投屏设置",
                Window.GetWindow(this),
                "恢复",
                "取消",
                "🔄"))
            {
                return;
            }

            try
            {
                // Setting the slider value updates its label through ValueChanged. It raises no
                // drag or mouse-up event, so the texture commands below are sent explicitly. They
                // use 1760×1680, the map's "1.0" entry.
                TextureScaleSlider.Value = 1.0;

                if (!await ExecuteAdbCommand("shell setprop debug.oculus.textureWidth 1760")) return;
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.textureHeight 1680")) return;

                // Properties are reset one at a time, in this order. The first failure stops the
                // rest, and the only output is that command's error line.
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.cpuLevel -1")) return;

                if (!await ExecuteAdbCommand("shell setprop debug.oculus.gpuLevel -1")) return;

                if (!await ExecuteAdbCommand("shell setprop debug.oculus.foveation.level -1")) return;

                if (!await ExecuteAdbCommand("shell setprop debug.oculus.refreshRate -1")) return;

                if (!await ExecuteAdbCommand("shell setprop debug.oculus.appSW -1")) return;

                if (!await ExecuteAdbCommand("shell setprop debug.oculus.dynamicRes -1")) return;

                if (!await ExecuteAdbCommand("shell setprop debug.oculus.capture.width 0")) return;
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.capture.height 0")) return;
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.capture.fps 0")) return;
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.capture.bitrate 0")) return;
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.capture.eye 0")) return;

                if (!await ExecuteAdbCommand("shell setprop debug.oculus.screencast.width 0")) return;
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.screencast.height 0")) return;
                if (!await ExecuteAdbCommand("shell setprop debug.oculus.screencast.bitrate 0")) return;

                AppendOutput("✅ 已恢复所有默认设置\n\n");
                ShowMessage("已恢复默认设置");

                // The short pause lets the toast appear before the modal box opens.
                await Task.Delay(500);

                // The radio buttons are not changed here, which is why the message asks the user
                // to select the options again to match the device.
                ModernMessageBox.ShowSuccess(
                    "所有性能参数已恢复到默认值！\n\n请手动重新选择界面上的选项以同步显示状态。",
                    "恢复成功",
                    Window.GetWindow(this));
            }
            catch (Exception ex)
            {
                // ExecuteAdbCommand already handles its own errors, so this catch reports failures
                // from the rest of the block instead.
                ModernMessageBox.ShowError(
                    $"恢复默认设置失败：\n{ex.Message}",
                    "错误",
                    Window.GetWindow(this));
            }
        }
    }
}
