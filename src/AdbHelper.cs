/*
 * Runs the adb.exe bundled in the app's "adb" folder as a child process and turns its text output
 * into device lists and a DeviceInfo snapshot. ExecuteAdbCommandRaw is the single place that
 * starts processes, applies the timeout and maps stderr to exceptions. ExecuteAdbCommand adds "-s
 * <serial>" once GetDeviceInfo has picked a device, so GetDeviceInfo should run before other
 * device commands. Until then those commands carry no serial and fail with a multiple-device error
 * when several devices are attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace QuestCastingTool
{
    /// <summary>
    /// ADB 工具类
    /// </summary>
    public class AdbHelper
    {
        /// <summary>
        /// Fixed at construction; every process start uses this path.
        /// </summary>
        private readonly string _adbPath;
        /// <summary>
        /// Null until GetDeviceInfo finds a usable device; nothing in this class clears it. A later
        /// GetDeviceInfo that finds no device returns early and leaves the old serial in place.
        /// </summary>
        private string? _selectedDeviceSerial;
        
        public AdbHelper()
        {
            // ADB 路径
            _adbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adb", "adb.exe");
            
            // Fails construction at once, so no instance exists without an adb executable.
            if (!File.Exists(_adbPath))
            {
                throw new FileNotFoundException($"ADB not found at: {_adbPath}");
            }
        }
        
        /// <summary>
        /// 检查设备是否连接
        /// </summary>
        public async Task<bool> IsDeviceConnected()
        {
            try
            {
                var result = await ExecuteAdbCommandRaw("devices");
                var lines = result.Split('\n').Skip(1);
                // Skip(1) drops the "List of devices attached" header, and the "List" check
                // excludes it again. A line counts only if it contains "device", as the state
                // column of a ready device does. Offline or unauthorized lines lack it unless the
                // serial itself contains it. The blank-line check also drops the bare "\r" left by
                // splitting Windows output on '\n'.
                var devices = lines.Where(l => !string.IsNullOrWhiteSpace(l) && l.Contains("device") && !l.Contains("List")).ToList();
                return devices.Count > 0;
            }
            catch
            {
                // Any failure, including a missing device or a timeout, reads as "not connected".
                return false;
            }
        }
        
        /// <summary>
        /// 获取所有已连接的设备列表
        /// </summary>
        public async Task<List<string>> GetConnectedDevices()
        {
            try
            {
                var result = await ExecuteAdbCommandRaw("devices");
                var lines = result.Split('\n').Skip(1);
                return lines
                    .Where(l => !string.IsNullOrWhiteSpace(l) && l.Contains("device") && !l.Contains("List"))
                    .Select(l =>
                    {
                        // The first whitespace-separated token is the serial; the state and any
                        // trailing "\r" stay in later tokens.
                        var parts = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        return parts.Length > 0 ? parts[0] : null;
                    })
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList()!;
            }
            catch
            {
                return new List<string>();
            }
        }
        
        /// <summary>
        /// 获取设备信息
        /// </summary>
        public async Task<DeviceInfo?> GetDeviceInfo()
        {
            try
            {
                var info = new DeviceInfo();
                
                // 获取设备列表
                var devicesOutput = await ExecuteAdbCommandRaw("devices");
                // Unlike the methods above, offline and unauthorized entries are excluded
                // explicitly, so only usable devices can be selected.
                var deviceLines = devicesOutput.Split('\n').Skip(1).Where(l => l.Contains("device") && !l.Contains("List") && !l.Contains("offline") && !l.Contains("unauthorized")).ToList();
                
                if (deviceLines.Count == 0)
                {
                    // 没有可用设备
                    return null;
                }
                
                // 优先选择 USB 设备
                var selectedDevice = deviceLines
                    .Select(l => l.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)[0])
                    .OrderBy(s => s.Contains(":") ? 1 : 0)
                    .First();
                
                // 存储选中的设备序列号
                _selectedDeviceSerial = selectedDevice;
                info.Serial = selectedDevice;
                
                // A colon marks a host:port serial, which is how network-connected devices are
                // listed.
                info.IsWireless = info.Serial.Contains(":");
                
                // 获取设备型号
                var model = await GetProp("ro.product.model");
                // getprop output ends with a line break, hence the Trim on each property.
                info.Model = model.Trim();
                
                // 获取 Android 版本
                var androidVersion = await GetProp("ro.build.version.release");
                info.AndroidVersion = androidVersion.Trim();
                
                // 获取显示 ID（固件版本）
                var displayId = await GetProp("ro.build.display.id");
                info.DisplayId = displayId.Trim();
                
                // 获取固件版本（从 ro.build.branch）
                var buildBranch = await GetProp("ro.build.branch");
                var firmwareVersion = buildBranch.Trim();
                
                // 提取 "v" 后的数字部分
                var match = Regex.Match(firmwareVersion, @"v(\d+)");
                if (match.Success)
                {
                    info.FirmwareVersion = "v" + match.Groups[1].Value;
                }
                else
                {
                    // 如果没有匹配到，直接使用原始值
                    info.FirmwareVersion = firmwareVersion;
                }
                
                // 获取内存信息
                var memInfo = await ExecuteAdbCommand("shell cat /proc/meminfo");
                var memMatch = Regex.Match(memInfo, @"MemTotal:\s+(\d+)\s+kB");
                if (memMatch.Success)
                {
                    long totalKb = long.Parse(memMatch.Groups[1].Value);
                    // Integer division truncates. 7,800,000 kB / 1024 = 7617, then / 1024 = 7, so
                    // a device just under 8 GB reports 7. If the line is missing, MemoryGB stays
                    // 0.
                    info.MemoryGB = (int)(totalKb / 1024 / 1024);
                }
                
                // 获取电池信息
                var batteryInfo = await ExecuteAdbCommand("shell dumpsys battery");
                // Uses the first "level:" in the dumpsys output; the value stays 0 if none is
                // found.
                var batteryMatch = Regex.Match(batteryInfo, @"level:\s*(\d+)");
                if (batteryMatch.Success)
                {
                    info.BatteryLevel = int.Parse(batteryMatch.Groups[1].Value);
                }
                
                // 获取存储信息
                var storageInfo = await ExecuteAdbCommand("shell df -k /sdcard");
                // Only lines naming a storage path are parsed below, so the df header line is
                // never read as numbers.
                var lines = storageInfo.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                
                // 尝试找 /sdcard 或 /storage/emulated 的行
                foreach (var line in lines)
                {
                    if (line.Contains("/storage/") || line.Contains("/sdcard") || line.Contains("/mnt/"))
                    {
                        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 4)
                        {
                            try
                            {
                                // df -k 返回 KB 格式
                                // parts[1] = Size (KB), parts[2] = Used (KB), parts[3] = Available (KB)
                                if (long.TryParse(parts[1], out var totalKb))
                                {
                                    // Uses the same truncating kB-to-GB conversion as memory.
                                    info.StorageTotalGB = (int)(totalKb / 1024 / 1024);
                                }
                                if (long.TryParse(parts[2], out var usedKb))
                                {
                                    info.StorageUsedGB = (int)(usedKb / 1024 / 1024);
                                }
                                if (long.TryParse(parts[3], out var availKb))
                                {
                                    info.StorageAvailableGB = (int)(availKb / 1024 / 1024);
                                }
                                
                                // 成功读取后退出
                                if (info.StorageTotalGB > 0)
                                    break;
                            }
                            catch
                            {
                                // 继续尝试下一行
                            }
                        }
                    }
                }
                
                // Fields whose command output did not match keep their defaults: "Unknown" or ""
                // for text, 0 for numbers.
                return info;
            }
            catch (DeviceDisconnectedException)
            {
                // Device disconnected - rethrow
                throw;
            }
            catch (TimeoutException)
            {
                // ADB timeout - rethrow
                throw;
            }
            catch (Exception)
            {
                // For other errors, return null
                return null;
            }
        }
        
        /// <summary>
        /// 获取属性值
        /// </summary>
        private async Task<string> GetProp(string propName)
        {
            // The serial is added by ExecuteAdbCommand, so the property is read from the selected
            // device.
            return await ExecuteAdbCommand($"shell getprop {propName}");
        }
        
        /// <summary>
        /// 执行 ADB 命令（带自动设备选择）
        /// </summary>
        private async Task<string> ExecuteAdbCommand(string arguments)
        {
            // 如果已选择设备，自动添加 -s 参数
            string fullArguments = arguments;
            // Only GetDeviceInfo sets the serial; before that, the command runs against whichever
            // device adb chooses.
            if (!string.IsNullOrEmpty(_selectedDeviceSerial))
            {
                fullArguments = $"-s {_selectedDeviceSerial} {arguments}";
            }
            
            return await ExecuteAdbCommandRaw(fullArguments);
        }
        
        /// <summary>
        /// 执行原始 ADB 命令（不自动添加设备选择）
        /// </summary>
        private async Task<string> ExecuteAdbCommandRaw(string arguments)
        {
            // WaitForExit blocks, so the process work runs on a pool thread instead of the
            // caller's.
            return await Task.Run(() =>
            {
                try
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = _adbPath,
                        Arguments = arguments,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8
                    };
                    
                    using var process = new Process { StartInfo = startInfo };
                    process.Start();
                    
                    // Both streams are read in the background, so a command that never ends
                    // still reaches the timeout below.
                    var outputTask = process.StandardOutput.ReadToEndAsync();
                    // Draining both pipes at once also keeps the child from stalling on a full
                    // stderr buffer while stdout is being read.
                    var errorTask = process.StandardError.ReadToEndAsync();
                    
                    // 添加 10 秒超时（安装和传输文件的耗时随文件大小增长，不限时）
                    bool isTransfer = Regex.IsMatch(arguments, @"^(-s \S+ )?(install|push|pull) ");
                    if (!process.WaitForExit(isTransfer ? System.Threading.Timeout.Infinite : 10000))
                    {
                        // Kill can throw if the process exits in the meantime; the timeout is
                        // reported either way.
                        try { process.Kill(); } catch { }
                        throw new TimeoutException($"ADB command timed out: {arguments}");
                    }
                    // The process has exited, so the read tasks finish and .Result does not wait
                    // on a live pipe.
                    var output = outputTask.Result;
                    var error = errorTask.Result;

                    // Both conditions are needed. Stderr text with exit code 0 is ignored, and a
                    // nonzero exit with empty stderr still returns stdout as success.
                    if (!string.IsNullOrEmpty(error) && process.ExitCode != 0)
                    {
                        // 检查是否是设备选择错误
                        if (error.Contains("more than one") || error.Contains("多个设备"))
                        {
                            throw new AdbCommandException("检测到多个设备，请使用设备选择器");
                        }
                        // 检查是否是设备断开错误
                        else if (error.Contains("no devices") || error.Contains("device not found") || 
                            error.Contains("offline") || error.Contains("device offline"))
                        {
                            // GetDeviceInfo rethrows this type instead of turning it into null.
                            throw new DeviceDisconnectedException($"Device disconnected: {error}");
                        }
                        else
                        {
                            throw new AdbCommandException($"ADB Error: {error}");
                        }
                    }
                    
                    return output;
                }
                catch (DeviceDisconnectedException)
                {
                    // 重新抛出设备断开异常
                    throw;
                }
                catch (TimeoutException)
                {
                    // Re-throw timeouts
                    throw;
                }
                catch (AdbCommandException)
                {
                    // 重新抛出自定义异常
                    throw;
                }
                catch (Exception ex)
                {
                    // Covers process start failures, for example when adb.exe cannot be launched.
                    throw new AdbCommandException($"Failed to execute ADB command: {arguments}", ex);
                }
            });
        }
        
        /// <summary>
        /// 公开方法：执行 ADB 命令（供其他类使用）
        /// </summary>
        public async Task<string> ExecuteAdbCommandPublic(string arguments)
        {
            // Goes through serial selection, so other classes reach the device chosen by
            // GetDeviceInfo.
            return await ExecuteAdbCommand(arguments);
        }
    }
    
    /// <summary>
    /// 设备信息类
    /// </summary>
    public class DeviceInfo
    {
        public string Serial { get; set; } = "";
        public string Model { get; set; } = "Unknown";
        public string AndroidVersion { get; set; } = "Unknown";
        public string FirmwareVersion { get; set; } = "Unknown";
        public string DisplayId { get; set; } = "";
        /// <summary>
        /// These numeric fields stay 0 when their command output does not parse, so 0 can mean
        /// either unknown or below 1 GB after truncation.
        /// </summary>
        public int MemoryGB { get; set; }
        public int BatteryLevel { get; set; }
        public int StorageTotalGB { get; set; }
        public int StorageUsedGB { get; set; }
        public int StorageAvailableGB { get; set; }
        /// <summary>
        /// Derived from the serial containing ':' rather than reported by adb.
        /// </summary>
        public bool IsWireless { get; set; }
    }
}
