/*
 * Browses and manages files on a connected Android device by running adb commands and showing the
 * parsed results in a WPF list. LoadDirectory is the hub: it checks the connection, lists the
 * folder with `ls -lh`, parses and sorts the lines into FileEntry objects, keeps them all in
 * _allEntries and shows the search-filtered subset in the bound _fileEntries collection.
 * Navigation pushes the path being left onto _pathHistory before loading, so Back can pop it.
 * Upload, delete, rename, new folder and sort reload the current path when they finish.
 * Multi-select state lives in _isMultiSelectMode and each entry's IsSelected, and any load that
 * passes the connection check turns that mode off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using QuestCastingTool.Windows;
using System.Text.RegularExpressions;

namespace QuestCastingTool.Pages
{
    public partial class FileManagePage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Supplied by the caller. Every device command on this page goes through its
        /// ExecuteAdbCommandPublic, and LoadDirectory also asks it whether a device is connected.
        /// </summary>
        private readonly AdbHelper _adbHelper;
        /// <summary>
        /// Device folder currently shown, starting at the shared storage root that
        /// ConvertPathToDisplay shows as /sdcard. It is assigned only after LoadDirectory passes
        /// the connection check, so after that check fails it still names the last folder reached.
        /// </summary>
        private string _currentPath = "/storage/emulated/0";
        /// <summary>
        /// NavigateToDirectory and OpenButton_Click push the path being left, BackButton_Click pops
        /// it and HomeButton_Click clears the stack. Back pops without pushing anything, so there
        /// is no forward history.
        /// </summary>
        private readonly Stack<string> _pathHistory = new Stack<string>();
        /// <summary>
        /// Bound to the list view in the Loaded handler. It holds only the entries that pass the
        /// current search, so select-all and the batch operations act only on visible items.
        /// </summary>
        private ObservableCollection<FileEntry> _fileEntries = new ObservableCollection<FileEntry>();
        /// <summary>
        /// Replaced as a whole by each successful listing and never edited in place;
        /// DisplayFileList filters a copy.
        /// </summary>
        private List<FileEntry> _allEntries = new List<FileEntry>(); // 当前目录的全部条目，搜索从这里过滤
        /// <summary>
        /// Read by SortEntries: "name", "size" or "time", and any other value falls back to name
        /// order. It is set only by the sort menu and is kept across folder changes.
        /// </summary>
        private string _sortBy = "name";
        /// <summary>
        /// Trimmed search box text. It is kept across navigation, so a newly opened folder is
        /// filtered by the old query until the box is cleared.
        /// </summary>
        private string _searchQuery = "";
        /// <summary>
        /// While true, double-clicking an item toggles its selection instead of opening or
        /// downloading it.
        /// </summary>
        private bool _isMultiSelectMode = false;
        /// <summary>
        /// Settings key that DownloadFile reads to find the user's chosen download folder.
        /// </summary>
        private const string DownloadPathKey = "DownloadPath";

        /// <summary>
        /// The page attaches two Loaded handlers: one binds the list to _fileEntries and the other
        /// loads _currentPath. Local files dropped onto the page are uploaded to the current device
        /// folder.
        /// </summary>
        public FileManagePage(AdbHelper adbHelper)
        {
            InitializeComponent();
            _adbHelper = adbHelper;
            this.Loaded += (s, e) =>
            {
                FileListView.ItemsSource = _fileEntries;
            };
            
            // 设置拖拽支持
            this.AllowDrop = true;
            this.DragEnter += FileManagePage_DragEnter;
            this.Drop += FileManagePage_Drop;
            
            // Loaded can fire again when the page is shown again, and each time it reloads the
            // current folder.
            this.Loaded += FileManagePage_Loaded;
        }
        
        /// <summary>
        /// Async void because it is an event handler. LoadDirectory catches its own exceptions and
        /// shows them in the error panel.
        /// </summary>
        private async void FileManagePage_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDirectory(_currentPath);
        }
        
        /// <summary>
        /// Only a file-drop payload gets the copy effect. Anything else gets None, so the Drop
        /// handler receives only file lists.
        /// </summary>
        private void FileManagePage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }
        
        private async void FileManagePage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The payload is an array of full local paths, possibly including folders. They
                // are passed to UploadFiles as they are.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                await UploadFiles(files);
            }
        }

        /// <summary>
        /// Shows the loading panel, checks the connection, updates the path state, lists the
        /// folder, then parses, filters and displays the result. Any exception from adb or from
        /// parsing ends in the error panel with its message. The history stack is left alone;
        /// callers push onto it before calling.
        /// </summary>
        private async Task LoadDirectory(string path)
        {
            try
            {
                ShowLoadingState();
                
                // 确保设备连接
                if (!await _adbHelper.IsDeviceConnected())
                {
                    ShowErrorState("设备未连接，请先连接设备");
                    return;
                }

                // The path and the path box are updated before the listing runs. If `ls` throws,
                // the box shows the folder that failed while the error panel is visible.
                _currentPath = path;
                PathBox.Text = ConvertPathToDisplay(path);
                
                // 重置多选模式
                _isMultiSelectMode = false;
                // Because the mode is cleared on every load, newly created entries never need
                // their checkboxes shown.
                UpdateMultiSelectUI();

                // 添加 / 确保能列出目录内容
                var escapedPath = EscapeShellPath(path + "/");
                // The trailing slash makes `ls` list the contents of a symbolic link to a folder
                // rather than the link itself. Quoting keeps spaces intact:
                // "/storage/emulated/0/My Files" is sent as '/storage/emulated/0/My Files/'.
                var lsOutput = await _adbHelper.ExecuteAdbCommandPublic($"shell ls -lh {escapedPath}");
                
                // ParseLsOutput returns the entries already sorted by _sortBy. DisplayFileList
                // then applies the search query.
                var entries = ParseLsOutput(lsOutput, path);
                _allEntries = entries;
                DisplayFileList(entries);
                
                // 更新返回按钮状态
                BackButton.IsEnabled = _pathHistory.Count > 0;
                
                // Leaves EmptyPanel as DisplayFileList set it.
                ShowFileList();
            }
            catch (Exception ex)
            {
                ShowErrorState($"加载失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Turns raw `ls -lh` output into entries, one per usable line. Lines are split on '\n',
        /// and Trim removes any trailing '\r'. A line that throws while being parsed is skipped, so
        /// a bad line never stops the listing.
        /// </summary>
        private List<FileEntry> ParseLsOutput(string output, string currentPath)
        {
            var entries = new List<FileEntry>();
            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                // Drops the "total" summary line that `ls -l` prints first, and the error lines
                // for unreadable or missing paths, so error text is never turned into an entry.
                if (string.IsNullOrEmpty(trimmedLine) || 
                    trimmedLine.StartsWith("total") || 
                    trimmedLine.Contains("Permission denied") ||
                    trimmedLine.Contains("No such file"))
                    continue;

                try
                {
                    // Android ls -lh 输出格式示例：
                    // -rw-rw---- 1 root sdcard_rw 20M 2025-08-20 22:14 test.text
                    // drwxrwx--- 1 root sdcard_rw 0B 2025-09-25 22:53 test
                    // 格式: 权限 链接数 用户 组 大小 日期 时间 文件名
                    
                    var parts = trimmedLine.Split(new[] { ' ', '\t' }, 7, StringSplitOptions.RemoveEmptyEntries);
                    // Lines with fewer than seven fields, such as short messages, are dropped
                    // without notice.
                    if (parts.Length < 7) continue;
                    
                    var permissions = parts[0];
                    var dateStr = parts[5];  // 日期
                    var timeStr = parts[6];  // 时间和文件名
                    
                    // 解析时间和文件名（时间和文件名被空格分隔）
                    var timeAndName = timeStr.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    // Continuing the example, "22:14 my file.txt" splits into the time "22:14" and
                    // the name "my file.txt". A last field with no name after the time is skipped.
                    if (timeAndName.Length < 2) continue;
                    
                    var time = timeAndName[0];
                    var name = timeAndName[1].Trim();
                    
                    // 跳过 . 和 ..
                    if (name == "." || name == "..") continue;
                    
                    // Links are stored as directories, so double-clicking a link navigates into it
                    // and deleting it uses the recursive command.
                    var isDirectory = permissions.StartsWith("d");
                    var isLink = permissions.StartsWith("l");
                    
                    // 将human-readable大小转换为字节数
                    long size = ParseHumanSize(parts[4]);
                    
                    // Kept as text. The time sort compares these strings, which matches
                    // chronological order for the year-month-day hour:minute form `ls` prints
                    // here.
                    var modifiedTime = $"{dateStr} {time}";

                    var entry = new FileEntry
                    {
                        Name = name,
                        IsDirectory = isDirectory || isLink,
                        Size = size,
                        SizeString = parts[4],
                        Permissions = permissions,
                        ModifiedTime = modifiedTime,
                        FullPath = $"{currentPath}/{name}".Replace("//", "/"),
                        FileType = GetFileType(name, isDirectory || isLink)
                    };
                    
                    // 设置图标路径（在 FileType 设置后）
                    entry.IconSource = GetFileIcon(entry);

                    entries.Add(entry);
                }
                catch (Exception)
                {
                    // 忽略解析失败的行，继续处理下一行
                }
            }

            return SortEntries(entries);
        }
        
        /// <summary>
        /// K, M and G are powers of 1024: "20M" gives 20 × 1048576 = 20971520, "1.5K" gives 1536,
        /// "0B" gives 0, and a bare number is taken as bytes. Any unparsable text, such as an
        /// unknown suffix, returns 0 instead of throwing, so an odd size only affects the size
        /// sort.
        /// </summary>
        private long ParseHumanSize(string sizeStr)
        {
            try
            {
                if (string.IsNullOrEmpty(sizeStr)) return 0;
                
                // Upper-casing lets lower-case suffixes such as "4k" match the checks below.
                sizeStr = sizeStr.Trim().ToUpper();
                
                if (sizeStr.EndsWith("K"))
                {
                    var num = double.Parse(sizeStr.TrimEnd('K'));
                    return (long)(num * 1024);
                }
                else if (sizeStr.EndsWith("M"))
                {
                    var num = double.Parse(sizeStr.TrimEnd('M'));
                    return (long)(num * 1024 * 1024);
                }
                else if (sizeStr.EndsWith("G"))
                {
                    var num = double.Parse(sizeStr.TrimEnd('G'));
                    return (long)(num * 1024 * 1024 * 1024);
                }
                else if (sizeStr.EndsWith("B"))
                {
                    // A "B" suffix must carry a whole number, because long.Parse rejects a
                    // fraction and the catch then returns 0.
                    return long.Parse(sizeStr.TrimEnd('B'));
                }
                else
                {
                    return long.Parse(sizeStr);
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Folders always come before files, and folders are always in ascending name order
        /// whatever the key. Files are sorted largest first for "size", newest first for "time",
        /// and by ascending name otherwise. It returns a new list and leaves the input's order
        /// untouched.
        /// </summary>
        private List<FileEntry> SortEntries(List<FileEntry> entries)
        {
            var directories = entries.Where(e => e.IsDirectory).ToList();
            var files = entries.Where(e => !e.IsDirectory).ToList();

            switch (_sortBy)
            {
                case "size":
                    directories = directories.OrderBy(e => e.Name).ToList();
                    files = files.OrderByDescending(e => e.Size).ToList();
                    break;
                case "time":
                    directories = directories.OrderBy(e => e.Name).ToList();
                    files = files.OrderByDescending(e => e.ModifiedTime).ToList();
                    break;
                default: // name
                    directories = directories.OrderBy(e => e.Name).ToList();
                    files = files.OrderBy(e => e.Name).ToList();
                    break;
            }

            return directories.Concat(files).ToList();
        }

        /// <summary>
        /// Compares the lower-cased extension, so "PHOTO.JPG" is "image". Names without an
        /// extension give "" and fall to "file". Only the last extension counts, so "a.tar.gz" is
        /// "archive" through ".gz". Folders return "folder" without looking at the name.
        /// </summary>
        private string GetFileType(string name, bool isDirectory)
        {
            if (isDirectory) return "folder";

            var ext = Path.GetExtension(name).ToLower();
            return ext switch
            {
                ".txt" => "text",
                ".pdf" => "pdf",
                ".xml" => "xml",
                ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp" => "image",
                ".mp4" or ".mov" or ".mkv" or ".avi" or ".flv" or ".wmv" => "video",
                ".mp3" or ".m4a" or ".aac" or ".wav" or ".ogg" or ".flac" => "audio",
                ".doc" or ".docx" => "word",
                ".xls" or ".xlsx" => "excel",
                ".ppt" or ".pptx" => "ppt",
                ".apk" => "apk",
                ".tar" or ".zip" or ".rar" or ".7z" or ".gz" => "archive",
                _ => "file"
            };
        }

        /// <summary>
        /// Maps the type from GetFileType to an icon image in the application's resources. xml,
        /// word, excel and ppt share the generic file icon.
        /// </summary>
        private ImageSource GetFileIcon(FileEntry entry)
        {
            // 根据文件类型获取对应的图标文件名
            string iconFileName = entry.FileType switch
            {
                "folder" => "folder.png",
                "text" => "text.png",
                "pdf" => "pdf.png",
                "xml" => "file.png",
                "image" => "image.png",
                "video" => "video.png",
                "audio" => "audio.png",
                "word" => "file.png",
                "excel" => "file.png",
                "ppt" => "file.png",
                "apk" => "apk.png",
                "archive" => "archive.png",
                _ => "file.png"
            };
            
            // 尝试使用 pack URI 加载图标
            try
            {
                // A new BitmapImage is created for each entry, so entries do not share image
                // objects.
                return new BitmapImage(new Uri($"pack://application:,,,/assets/drawable/{iconFileName}"));
            }
            catch
            {
                return null;  // 如果加载失败，返回 null（将显示文字 icon）
            }
        }

        /// <summary>
        /// Rebuilds the bound collection from the given list. _fileEntries is cleared first, so the
        /// previous items disappear even when nothing matches. With no matches it shows EmptyPanel
        /// and returns before UpdateMultiSelectUI.
        /// </summary>
        private void DisplayFileList(List<FileEntry> entries)
        {
            _fileEntries.Clear();
            
            // 应用搜索过滤
            if (!string.IsNullOrWhiteSpace(_searchQuery))
            {
                // Case-insensitive substring match on the name: the query "IMG" matches
                // "img_01.png". The parameter is reassigned to a new list, so the caller's list,
                // such as _allEntries, stays complete.
                entries = entries.Where(e => e.Name.ToLower().Contains(_searchQuery.ToLower())).ToList();
            }

            if (entries.Count == 0)
            {
                EmptyPanel.Visibility = Visibility.Visible;
                FileListScrollViewer.Visibility = Visibility.Collapsed;
                return;
            }

            EmptyPanel.Visibility = Visibility.Collapsed;
            FileListScrollViewer.Visibility = Visibility.Visible;

            foreach (var entry in entries)
            {
                _fileEntries.Add(entry);
            }
            
            // 更新全选复选框状态
            UpdateMultiSelectUI();
        }

        /// <summary>
        /// "/storage/emulated/0/Download" becomes "/sdcard/Download". The prefix must be followed
        /// by a slash, so "/storage/emulated/01" is left unchanged. ConvertPathFromDisplay reverses
        /// this for paths typed into the box.
        /// </summary>
        private string ConvertPathToDisplay(string path)
        {
            if (path == "/storage/emulated/0") return "/sdcard";
            if (path.StartsWith("/storage/emulated/0/")) return "/sdcard/" + path.Substring("/storage/emulated/0/".Length);
            return path;
        }

        /// <summary>
        /// Any path not under /sdcard is returned unchanged, so a typed full path such as
        /// "/data/local/tmp" is used as it is.
        /// </summary>
        private string ConvertPathFromDisplay(string displayPath)
        {
            if (displayPath == "/sdcard") return "/storage/emulated/0";
            if (displayPath.StartsWith("/sdcard/")) return "/storage/emulated/0/" + displayPath.Substring("/sdcard/".Length);
            return displayPath;
        }

        /// <summary>
        /// The item template's DataContext is the FileEntry. In multi-select mode a double-click
        /// toggles selection. Otherwise folders and links are opened, pushing history, and files
        /// are downloaded to the saved download folder.
        /// </summary>
        private async void FileItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is FileEntry entry)
            {
                if (_isMultiSelectMode)
                {
                    entry.IsSelected = !entry.IsSelected;
                    UpdateMultiSelectUI();
                }
                else if (entry.IsDirectory)
                {
                    await NavigateToDirectory(entry.FullPath);
                }
                else
                {
                    await DownloadFile(entry);
                }
            }
        }
        
        /// <summary>
        /// Builds a new menu on each right-click. The lambdas capture this entry, so each menu acts
        /// on the item that was clicked even if the list has reloaded since.
        /// </summary>
        private void FileItem_RightClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is FileEntry entry)
            {
                var contextMenu = new ContextMenu();
                
                // 打开/下载
                if (entry.IsDirectory)
                {
                    var openItem = new MenuItem { Header = "打开文件夹" };
                    openItem.Click += async (s, args) => await NavigateToDirectory(entry.FullPath);
                    contextMenu.Items.Add(openItem);
                }
                else
                {
                    var downloadItem = new MenuItem { Header = "下载到电脑" };
                    downloadItem.Click += async (s, args) => await DownloadFile(entry);
                    contextMenu.Items.Add(downloadItem);
                }
                
                contextMenu.Items.Add(new Separator());
                
                // 删除
                var deleteItem = new MenuItem { Header = "删除" };
                deleteItem.Click += async (s, args) => await DeleteFile(entry);
                contextMenu.Items.Add(deleteItem);
                
                // 重命名
                var renameItem = new MenuItem { Header = "重命名" };
                // RenameFile is async void, so this handler returns before the rename finishes.
                renameItem.Click += (s, args) => RenameFile(entry);
                contextMenu.Items.Add(renameItem);
                
                contextMenu.PlacementTarget = element;
                contextMenu.IsOpen = true;
            }
        }
        
        /// <summary>
        /// The current path is pushed before loading, even if the load then fails, so Back returns
        /// to the folder that was open.
        /// </summary>
        private async Task NavigateToDirectory(string fullPath)
        {
            _pathHistory.Push(_currentPath);
            await LoadDirectory(fullPath);
        }

        /// <summary>
        /// Pops one level. LoadDirectory then enables the button only if more history remains,
        /// provided it gets past the connection check.
        /// </summary>
        private async void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (_pathHistory.Count > 0)
            {
                var previousPath = _pathHistory.Pop();
                await LoadDirectory(previousPath);
            }
        }

        private async void HomeButton_Click(object sender, RoutedEventArgs e)
        {
            // With history cleared, the Back button is disabled after the root loads.
            _pathHistory.Clear();
            await LoadDirectory("/storage/emulated/0");
        }

        /// <summary>
        /// The dialog picks files only. If it is cancelled, nothing happens.
        /// </summary>
        private async void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = true,
                Title = "选择要上传的文件"
            };

            if (dialog.ShowDialog() == true)
            {
                await UploadFiles(dialog.FileNames);
            }
        }

        /// <summary>
        /// The typed name is appended to the current folder. `mkdir -p` creates any missing
        /// intermediate folders and does not fail when the folder already exists, so "a/b" creates
        /// both a and a/b.
        /// </summary>
        private async void NewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ModernInputDialog("新建文件夹", "请输入文件夹名称：", "新建文件夹")
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText))
            {
                try
                {
                    var newPath = _currentPath + "/" + dialog.InputText;
                    string command = $"shell mkdir -p {EscapeShellPath(newPath)}";
                    await _adbHelper.ExecuteAdbCommandPublic(command);
                    
                    ModernMessageBox.ShowSuccess("文件夹创建成功！", "成功", Window.GetWindow(this));
                    await LoadDirectory(_currentPath);
                }
                catch (Exception ex)
                {
                    ModernMessageBox.ShowError($"创建文件夹失败:\n{ex.Message}", "错误", Window.GetWindow(this));
                }
            }
        }

        /// <summary>
        /// Each choice sets _sortBy and then reruns the whole listing from the device instead of
        /// re-sorting _allEntries. The key stays in effect for later folders.
        /// </summary>
        private void SortButton_Click(object sender, RoutedEventArgs e)
        {
            var contextMenu = new ContextMenu();
            
            var nameItem = new MenuItem { Header = "按名称排序" };
            nameItem.Click += async (s, args) => { _sortBy = "name"; await LoadDirectory(_currentPath); };
            contextMenu.Items.Add(nameItem);
            
            var sizeItem = new MenuItem { Header = "按大小排序" };
            sizeItem.Click += async (s, args) => { _sortBy = "size"; await LoadDirectory(_currentPath); };
            contextMenu.Items.Add(sizeItem);
            
            var timeItem = new MenuItem { Header = "按时间排序" };
            timeItem.Click += async (s, args) => { _sortBy = "time"; await LoadDirectory(_currentPath); };
            contextMenu.Items.Add(timeItem);

            // Anchors the menu to the clicked button. If sender is not a Button, the target is
            // null.
            contextMenu.PlacementTarget = sender as Button;
            contextMenu.IsOpen = true;
        }

        /// <summary>
        /// Pushes the files one at a time into the current device folder. Per-file failures are
        /// collected instead of stopping the loop, and the result is summarised in a success,
        /// warning or error box before the folder is reloaded. For each file only the name and the
        /// "n / total" count change on the overlay. An empty array reaches the all-succeeded branch
        /// with 0 successes.
        /// </summary>
        private async Task UploadFiles(string[] files)
        {
            try
            {
                // 显示进度浮层
                ShowProgressOverlay("准备上传...", "", 0, files.Length);
                
                int successCount = 0;
                int currentIndex = 0;
                var errorMessages = new System.Text.StringBuilder();
                
                foreach (var file in files)
                {
                    currentIndex++;
                    try
                    {
                        // 提取文件名（使用Path.GetFileName确保只提取文件名，不包含路径）
                        var fileName = Path.GetFileName(file);
                        // 确保文件名不为空
                        if (string.IsNullOrEmpty(fileName))
                        {
                            // A path ending in a separator, such as "C:\\Photos\\", has an empty
                            // file name. The folder's own name, "Photos", is then used for display
                            // and error lines.
                            fileName = new DirectoryInfo(file).Name;
                        }
                        
                        // 更新进度
                        UpdateProgressOverlay("正在上传", fileName, currentIndex, files.Length, "", 0);
                        
                        // 强制刷新UI
                        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                        
                        // 使用 AdbHelper 执行上传
                        string output = await _adbHelper.ExecuteAdbCommandPublic($"push \"{file}\" \"{_currentPath}/\"");
                        
                        // A push counts as a success only if it produced output and that output
                        // has no lowercase "error". Otherwise its output becomes an error-details
                        // line.
                        if (!string.IsNullOrEmpty(output) && !output.Contains("error"))
                        {
                            successCount++;
                        }
                        else
                        {
                            errorMessages.AppendLine($"{fileName}: {output}");
                        }
                    }
                    catch (Exception ex)
                    {
                        errorMessages.AppendLine($"{Path.GetFileName(file)}: {ex.Message}");
                    }
                }
                
                // 隐藏进度浮层
                HideProgressOverlay();
                
                // 显示详细结果
                if (successCount == files.Length)
                {
                    ModernMessageBox.ShowSuccess($"上传完成！\n\n成功: {successCount} 个", "上传完成", Window.GetWindow(this));
                }
                else if (successCount > 0)
                {
                    var message = $"上传完成！\n\n成功: {successCount} 个\n失败: {files.Length - successCount} 个";
                    if (errorMessages.Length > 0)
                    {
                        message += $"\n\n错误详情：\n{errorMessages}";
                    }
                    ModernMessageBox.ShowWarning(message, "部分上传失败", Window.GetWindow(this));
                }
                else
                {
                    var message = $"上传失败！\n\n失败: {files.Length} 个";
                    if (errorMessages.Length > 0)
                    {
                        message += $"\n\n错误详情：\n{errorMessages}";
                    }
                    ModernMessageBox.ShowError(message, "上传失败", Window.GetWindow(this));
                }
                
                await LoadDirectory(_currentPath);
            }
            catch (Exception ex)
            {
                HideProgressOverlay();
                ModernMessageBox.ShowError($"上传失败:\n{ex.Message}", "错误", Window.GetWindow(this));
            }
        }
        
        /// <summary>
        /// Reads one piece of adb push output and updates the overlay through Dispatcher.Invoke, so
        /// it can be called off the UI thread. "[ 50%]" matches the percent pattern and sets the
        /// bar to 50. Otherwise a speed such as "123KB/s" is shown and the bar is set to 100. A 0%
        /// reading leaves the bar as it was, because UpdateProgressOverlay ignores 0.
        /// </summary>
        private void ParseAdbProgress(string output, string fileName, int current, int total)
        {
            try
            {
                // 解析 adb push 输出中的进度信息
                // 格式例如: "[ 50%] /sdcard/file.txt: 123KB/s (456789 bytes in 3.710s)"
                
                if (output.Contains("%"))
                {
                    var match = Regex.Match(output, @"\[\s*(\d+)%\]");
                    if (match.Success)
                    {
                        int percentage = int.Parse(match.Groups[1].Value);
                        Dispatcher.Invoke(() =>
                        {
                            UpdateProgressOverlay("正在上传", fileName, current, total, "", percentage);
                        });
                    }
                }
                else if (output.Contains("MB/s") || output.Contains("KB/s"))
                {
                    // 解析速度
                    var speedMatch = Regex.Match(output, @"([\d.]+\s*[KM]B/s)");
                    if (speedMatch.Success)
                    {
                        string speed = speedMatch.Groups[1].Value;
                        Dispatcher.Invoke(() =>
                        {
                            UpdateProgressOverlay("正在上传", fileName, current, total, speed, 100);
                        });
                    }
                }
            }
            catch
            {
                // 解析失败时忽略，继续显示上一次的进度
            }
        }
        
        /// <summary>
        /// Resets the speed text and sets the bar to 0 of 100. The bar is indeterminate only when
        /// total is 0. Each control is null-checked, so this still runs if part of the overlay is
        /// absent. Every caller must call HideProgressOverlay on each exit path, including catch
        /// blocks.
        /// </summary>
        private void ShowProgressOverlay(string status, string fileName, int current, int total)
        {
            if (ProgressOverlay == null) return;
            
            ProgressOverlay.Visibility = Visibility.Visible;
            if (ProgressStatus != null) ProgressStatus.Text = status;
            if (ProgressFileName != null) ProgressFileName.Text = fileName;
            if (ProgressCount != null) ProgressCount.Text = $"{current} / {total}";
            if (ProgressSpeed != null) ProgressSpeed.Text = "";
            
            if (ProgressBarControl != null)
            {
                ProgressBarControl.Maximum = 100;
                ProgressBarControl.Value = 0;
                ProgressBarControl.IsIndeterminate = (total == 0);
            }
        }
        
        /// <summary>
        /// Does not change the overlay's visibility. An empty speed keeps the previous speed text,
        /// and a percentage of 0 or less leaves the bar untouched, so per-file calls with 0 never
        /// reset it. The first positive percentage also ends indeterminate mode.
        /// </summary>
        private void UpdateProgressOverlay(string status, string fileName, int current, int total, string speed = "", int percentage = 0)
        {
            if (ProgressStatus != null) ProgressStatus.Text = status;
            if (ProgressFileName != null) ProgressFileName.Text = fileName;
            if (ProgressCount != null) ProgressCount.Text = $"{current} / {total}";
            if (ProgressSpeed != null && !string.IsNullOrEmpty(speed))
            {
                ProgressSpeed.Text = speed;
            }
            
            if (ProgressBarControl != null && percentage > 0)
            {
                ProgressBarControl.IsIndeterminate = false;
                ProgressBarControl.Value = percentage;
            }
        }
        
        private void HideProgressOverlay()
        {
            if (ProgressOverlay != null)
            {
                ProgressOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Saves to the folder stored under DownloadPathKey, or to a folder under the user's
        /// Downloads directory, creating it and any missing parents if needed. It checks the name,
        /// asks before overwriting, pulls with the overlay shown as "1 / 1", and then reports the
        /// result. It does not reload the listing.
        /// </summary>
        private async Task DownloadFile(FileEntry entry)
        {
            try
            {
                // 获取下载路径（优先使用保存的路径，否则使用默认路径）
                string downloadPath = UserStateManager.Instance.GetSetting(DownloadPathKey);
                if (string.IsNullOrEmpty(downloadPath))
                {
                    // 默认下载路径：用户下载目录/QuestCastingTool
                    downloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "QuestCastingTool");
                }
                
                // 确保目录存在
                if (!Directory.Exists(downloadPath))
                {
                    Directory.CreateDirectory(downloadPath);
                }
                
                // Path.Combine returns the second part alone when it is rooted, and ".." segments
                // can climb out of the folder, so the check below rejects both. Example: folder
                // "C:\\dl" and name "..\\x.txt" resolve to "C:\\x.txt", which is refused.
                string savePath = Path.Combine(downloadPath, entry.Name);
                if (!IsPathInsideFolder(downloadPath, savePath))
                {
                    ModernMessageBox.ShowError($"文件名无效：\n{entry.Name}", "错误", Window.GetWindow(this));
                    return;
                }
                
                // 如果文件已存在，询问是否覆盖
                if (File.Exists(savePath))
                {
                    if (!ModernMessageBox.ShowQuestion($"文件 \"{entry.Name}\" 已存在，是否覆盖？", "确认覆盖", Window.GetWindow(this)))
                    {
                        return;
                    }
                }
                
                // 显示进度浮层
                ShowProgressOverlay("正在下载", entry.Name, 1, 1);
                
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                
                // 使用 AdbHelper 执行下载
                string output = await _adbHelper.ExecuteAdbCommandPublic($"pull \"{entry.FullPath}\" \"{savePath}\"");
                
                // 隐藏进度浮层
                HideProgressOverlay();
                
                // 判断是否成功：检查文件是否存在（覆盖时旧文件也在，所以还要看输出里没有错误）
                if (!string.IsNullOrEmpty(output) && !output.Contains("error") && File.Exists(savePath))
                {
                    ModernMessageBox.ShowSuccess($"✅ 文件已下载到：\n{savePath}", "下载成功", Window.GetWindow(this));
                }
                else
                {
                    var errorMsg = !string.IsNullOrEmpty(output) ? output : "未知错误";
                    ModernMessageBox.ShowError($"文件下载失败！\n\n错误信息：\n{errorMsg}", "错误", Window.GetWindow(this));
                }
            }
            catch (Exception ex)
            {
                HideProgressOverlay();
                ModernMessageBox.ShowError($"下载失败:\n{ex.Message}", "错误", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Runs only after the user confirms. Folders, and links, which are stored as folders, use
        /// `rm -rf`, which deletes recursively without prompting. Because no trailing slash is
        /// added, a link path removes the link itself and not what it points to. Plain files use
        /// `rm`.
        /// </summary>
        private async Task DeleteFile(FileEntry entry)
        {
            if (ModernMessageBox.ShowQuestion($"确定要删除 \"{entry.Name}\" 吗？", "确认删除", Window.GetWindow(this)))
            {
                try
                {
                    var escapedPath = EscapeShellPath(entry.FullPath);
                    string command = entry.IsDirectory 
                        ? $"shell rm -rf {escapedPath}" 
                        : $"shell rm {escapedPath}";
                    await _adbHelper.ExecuteAdbCommandPublic(command);
                    
                    ModernMessageBox.ShowSuccess("删除成功！", "成功", Window.GetWindow(this));
                    await LoadDirectory(_currentPath);
                }
                catch (Exception ex)
                {
                    ModernMessageBox.ShowError($"删除失败:\n{ex.Message}", "错误", Window.GetWindow(this));
                }
            }
        }

        /// <summary>
        /// Both paths are normalised with GetFullPath, which resolves "." and "..". A separator is
        /// added to the root so that "C:\\dl" does not match "C:\\dl2\\x". The comparison ignores
        /// case, as Windows paths do. The length check rejects a path equal to the folder itself,
        /// which happens when the name is empty.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            var root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            var full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
        }

        /// <summary>
        /// The result is read by the device shell. Examples: "/a b" becomes '/a b', and "it's"
        /// becomes 'it'\''s', which the shell rejoins into it's.
        /// </summary>
        private string EscapeShellPath(string path)
        {
            // Shell命令中路径转义：用单引号包裹，内部单引号用'\'' 替换
            return "'" + path.Replace("'", "'\\''") + "'";
        }
        
        /// <summary>
        /// Async void because the context-menu lambda calls it without awaiting, so it catches its
        /// own exceptions. Nothing happens for a blank name or an unchanged name.
        /// </summary>
        private async void RenameFile(FileEntry entry)
        {
            var dialog = new ModernInputDialog("重命名", "请输入新名称：", entry.Name)
            {
                Owner = Window.GetWindow(this)
            };

            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.InputText) && dialog.InputText != entry.Name)
            {
                try
                {
                    // On Windows, Path.GetDirectoryName returns backslashes, so they are turned
                    // back into '/': "/storage/emulated/0/a.txt" gives "\\storage\\emulated\\0",
                    // which becomes "/storage/emulated/0/b.txt" for the new name b.txt.
                    var newPath = Path.GetDirectoryName(entry.FullPath)?.Replace('\\', '/') + "/" + dialog.InputText;
                    string command = $"shell mv {EscapeShellPath(entry.FullPath)} {EscapeShellPath(newPath)}";
                    await _adbHelper.ExecuteAdbCommandPublic(command);
                    
                    ModernMessageBox.ShowSuccess("重命名成功！", "成功", Window.GetWindow(this));
                    await LoadDirectory(_currentPath);
                }
                catch (Exception ex)
                {
                    ModernMessageBox.ShowError($"重命名失败:\n{ex.Message}", "错误", Window.GetWindow(this));
                }
            }
        }

        /// <summary>
        /// Reloads without touching the history, so Back still leads to the same folder.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadDirectory(_currentPath);
        }

        /// <summary>
        /// The typed /sdcard form is converted back to the full path. The current folder is pushed
        /// first, so Back works even if the typed folder fails to load.
        /// </summary>
        private async void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            var path = PathBox.Text.Trim();
            if (!string.IsNullOrEmpty(path))
            {
                _pathHistory.Push(_currentPath);
                var actualPath = ConvertPathFromDisplay(path);
                await LoadDirectory(actualPath);
            }
        }

        /// <summary>
        /// Runs on every keystroke. Clearing the box reloads from the device, which also leaves
        /// multi-select mode. Any other text filters _allEntries locally without an adb call.
        /// </summary>
        private async void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _searchQuery = SearchBox.Text.Trim();
            
            if (string.IsNullOrEmpty(_searchQuery))
            {
                // 如果搜索框为空，重新加载当前目录
                await LoadDirectory(_currentPath);
            }
            else
            {
                // 搜索过滤当前列表
                DisplayFileList(_allEntries);
            }
        }
        
        // 多选功能
        private void MultiSelectButton_Click(object sender, RoutedEventArgs e)
        {
            // Entering the mode shows checkboxes on the currently visible entries. Leaving it
            // hides them and clears every selection, so batch operations never see leftover
            // selections.
            if (!_isMultiSelectMode)
            {
                _isMultiSelectMode = true;
                UpdateMultiSelectUI();
                
                // 显示所有文件项的复选框
                foreach (var entry in _fileEntries)
                {
                    entry.ShowCheckbox = true;
                    entry.OnPropertyChanged(nameof(FileEntry.ShowCheckbox));
                }
            }
            else
            {
                _isMultiSelectMode = false;
                UpdateMultiSelectUI();
                
                // 隐藏所有文件项的复选框
                foreach (var entry in _fileEntries)
                {
                    entry.ShowCheckbox = false;
                    entry.IsSelected = false;
                    entry.OnPropertyChanged(nameof(FileEntry.ShowCheckbox));
                    entry.OnPropertyChanged(nameof(FileEntry.IsSelected));
                }
            }
        }
        
        /// <summary>
        /// The check on MultiSelectText lets this run before the XAML fields exist. In multi-select
        /// mode the label shows the selected count, or "取消" when nothing is selected.
        /// </summary>
        private void UpdateMultiSelectUI()
        {
            // 防止XAML未加载完成时访问空引用
            if (MultiSelectText == null) return;
            
            int selectedCount = _fileEntries.Count(e => e.IsSelected);
            
            if (_isMultiSelectMode)
            {
                MultiSelectText.Text = selectedCount > 0 ? $"已选 {selectedCount}" : "取消";
                if (MultiSelectOpsButton != null)
                {
                    MultiSelectOpsButton.Visibility = Visibility.Visible;
                    // Removing the handler before adding it keeps exactly one subscription,
                    // however often this method runs. Without the removal, each call would add
                    // another handler and open the menu again on each click.
                    MultiSelectOpsButton.Click -= MultiSelectOpsButton_Click;
                    MultiSelectOpsButton.Click += MultiSelectOpsButton_Click;
                }
            }
            else
            {
                MultiSelectText.Text = "☐ 多选";
                if (MultiSelectOpsButton != null)
                {
                    MultiSelectOpsButton.Visibility = Visibility.Collapsed;
                }
            }
        }
        
        /// <summary>
        /// Opens the button's own ContextMenu beneath it. If the button has no menu, the click does
        /// nothing.
        /// </summary>
        private void MultiSelectOpsButton_Click(object sender, RoutedEventArgs e)
        {
            if (MultiSelectOpsButton?.ContextMenu != null)
            {
                MultiSelectOpsButton.ContextMenu.PlacementTarget = MultiSelectOpsButton;
                MultiSelectOpsButton.ContextMenu.IsOpen = true;
            }
        }
        
        /// <summary>
        /// Acts only on the visible, filtered entries. The IsSelected setter raises
        /// PropertyChanged, so bound checkboxes update.
        /// </summary>
        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var entry in _fileEntries)
            {
                entry.IsSelected = true;
            }
            UpdateMultiSelectUI();
        }
        
        private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var entry in _fileEntries)
            {
                entry.IsSelected = false;
            }
            UpdateMultiSelectUI();
        }
        
        // 菜单点击事件
        private async void BatchDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Only selected entries that are currently visible are deleted.
            var selectedItems = _fileEntries.Where(entry => entry.IsSelected).ToList();
            if (selectedItems.Count == 0) return;
            
            if (ModernMessageBox.ShowQuestion($"确定要删除选中的 {selectedItems.Count} 项吗？", "确认删除", Window.GetWindow(this)))
            {
                try
                {
                    int successCount = 0;
                    foreach (var entry in selectedItems)
                    {
                        try
                        {
                            var escapedPath = EscapeShellPath(entry.FullPath);
                            string command = entry.IsDirectory 
                                ? $"shell rm -rf {escapedPath}" 
                                : $"shell rm {escapedPath}";
                            // Uses the same commands as DeleteFile. An exception on one item is
                            // swallowed so the rest continue, and the count reports how many
                            // commands did not throw.
                            await _adbHelper.ExecuteAdbCommandPublic(command);
                            successCount++;
                        }
                        catch { }
                    }
                    
                    ModernMessageBox.ShowSuccess($"成功删除 {successCount} / {selectedItems.Count} 项！", "删除完成", Window.GetWindow(this));
                    // The reload also leaves multi-select mode and clears the selections.
                    await LoadDirectory(_currentPath);
                }
                catch (Exception ex)
                {
                    ModernMessageBox.ShowError($"批量删除失败:\n{ex.Message}", "错误", Window.GetWindow(this));
                }
            }
        }
        
        /// <summary>
        /// Folders and links are left out of the selection because `adb pull` is given single file
        /// paths here. Unlike DownloadFile, this asks for a local folder each time and overwrites
        /// existing files without asking.
        /// </summary>
        private async void BatchDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedItems = _fileEntries.Where(entry => entry.IsSelected && !entry.IsDirectory).ToList();
            if (selectedItems.Count == 0)
            {
                ModernMessageBox.ShowInformation("请选择至少一个文件（不支持下载文件夹）", "提示", Window.GetWindow(this));
                return;
            }
            
            var dialog = new VistaFolderBrowserDialog
            {
                Description = "选择保存位置",
                UseDescriptionForTitle = true
            };
            
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // 显示进度浮层
                    ShowProgressOverlay("准备下载...", "", 0, selectedItems.Count);
                    
                    int successCount = 0;
                    int currentIndex = 0;
                    var errorMessages = new System.Text.StringBuilder();
                    
                    foreach (var item in selectedItems)
                    {
                        currentIndex++;
                        try
                        {
                            // 更新进度
                            UpdateProgressOverlay("正在下载", item.Name, currentIndex, selectedItems.Count, "", 0);
                            
                            // 强制刷新UI
                            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                            
                            // Each name goes through the same containment check as in
                            // DownloadFile. A rejected name is recorded and the loop moves on.
                            string savePath = Path.Combine(dialog.SelectedPath, item.Name);
                            if (!IsPathInsideFolder(dialog.SelectedPath, savePath))
                            {
                                errorMessages.AppendLine($"{item.Name}: 文件名无效");
                                continue;
                            }
                            
                            // 使用 AdbHelper 执行下载
                            string output = await _adbHelper.ExecuteAdbCommandPublic($"pull \"{item.FullPath}\" \"{savePath}\"");
                            
                            // Same success rule as DownloadFile: non-empty output, no "error", and
                            // the file present afterwards.
                            if (!string.IsNullOrEmpty(output) && !output.Contains("error") && File.Exists(savePath))
                            {
                                successCount++;
                            }
                            else
                            {
                                errorMessages.AppendLine($"{item.Name}: {output}");
                            }
                        }
                        catch (Exception ex)
                        {
                            errorMessages.AppendLine($"{item.Name}: {ex.Message}");
                        }
                    }
                    
                    // 隐藏进度浮层
                    HideProgressOverlay();
                    
                    // 显示详细结果
                    if (successCount == selectedItems.Count)
                    {
                        ModernMessageBox.ShowSuccess($"下载完成！\n\n成功: {successCount} 个", "下载完成", Window.GetWindow(this));
                    }
                    else if (successCount > 0)
                    {
                        var message = $"下载完成！\n\n成功: {successCount} 个\n失败: {selectedItems.Count - successCount} 个";
                        if (errorMessages.Length > 0)
                        {
                            message += $"\n\n错误详情：\n{errorMessages}";
                        }
                        ModernMessageBox.ShowWarning(message, "部分下载失败", Window.GetWindow(this));
                    }
                    else
                    {
                        var message = $"下载失败！\n\n失败: {selectedItems.Count} 个";
                        if (errorMessages.Length > 0)
                        {
                            message += $"\n\n错误详情：\n{errorMessages}";
                        }
                        ModernMessageBox.ShowError(message, "下载失败", Window.GetWindow(this));
                    }
                }
                catch (Exception ex)
                {
                    HideProgressOverlay();
                    ModernMessageBox.ShowError($"批量下载失败:\n{ex.Message}", "错误", Window.GetWindow(this));
                }
            }
        }

        /// <summary>
        /// Enter in the path box reuses the Open handler. KeyEventArgs is a RoutedEventArgs, so it
        /// can be passed on directly.
        /// </summary>
        private void PathBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                OpenButton_Click(sender, e);
            }
        }

        #region 状态管理

        /// <summary>
        /// Shows only the loading panel. The other two methods switch to the list or to the error
        /// text.
        /// </summary>
        private void ShowLoadingState()
        {
            LoadingPanel.Visibility = Visibility.Visible;
            FileListScrollViewer.Visibility = Visibility.Collapsed;
            EmptyPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Does not touch EmptyPanel, so the empty-folder notice set by DisplayFileList stays as it
        /// is.
        /// </summary>
        private void ShowFileList()
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            FileListScrollViewer.Visibility = Visibility.Visible;
            ErrorPanel.Visibility = Visibility.Collapsed;
        }

        private void ShowErrorState(string message)
        {
            LoadingPanel.Visibility = Visibility.Collapsed;
            FileListScrollViewer.Visibility = Visibility.Collapsed;
            EmptyPanel.Visibility = Visibility.Collapsed;
            ErrorPanel.Visibility = Visibility.Visible;
            ErrorText.Text = message;
        }

        #endregion

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or GB is reached, then prints at most two
        /// decimals. 1536 gives "1.5 KB", and 3 × 1024⁴ bytes stays in GB as "3072 GB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }

        /// <summary>
        /// One row of a listing. The parser fills the fields once. Only IsSelected and ShowCheckbox
        /// raise PropertyChanged, so changing any other property after display does not refresh the
        /// view.
        /// </summary>
        private class FileEntry : INotifyPropertyChanged
        {
            private bool _isSelected = false;
            private bool _showCheckbox = false;
            
            /// <summary>
            /// Also true for symbolic links, so links are opened and deleted like folders.
            /// </summary>
            public bool IsDirectory { get; set; }
            /// <summary>
            /// Byte count derived from the rounded text `ls -lh` prints, so two files of different
            /// sizes can share the same value.
            /// </summary>
            public long Size { get; set; }
            public ImageSource IconSource { get; set; }
            
            /// <summary>
            /// The setter raises PropertyChanged only when the value changes, so bound checkboxes
            /// follow changes made in code, such as select-all.
            /// </summary>
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    if (_isSelected != value)
                    {
                        _isSelected = value;
                        OnPropertyChanged(nameof(IsSelected));
                    }
                }
            }
            
            public bool ShowCheckbox
            {
                get => _showCheckbox;
                set
                {
                    if (_showCheckbox != value)
                    {
                        _showCheckbox = value;
                        OnPropertyChanged(nameof(ShowCheckbox));
                    }
                }
            }
            
            public event PropertyChangedEventHandler PropertyChanged;
            
            /// <summary>
            /// Public so the page can raise notifications for an entry directly.
            /// </summary>
            public void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            
            public string Name { get; set; } = "";
            public string SizeString { get; set; } = "";
            public string Permissions { get; set; } = "";
            public string ModifiedTime { get; set; } = "";
            public string FullPath { get; set; } = "";
            public string FileType { get; set; } = "";
        }
    }
}
