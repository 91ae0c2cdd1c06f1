/*
 * A singleton that runs each download on a thread-pool task, writes the response body to disk and
 * reports progress through events. _lock guards the task list, the per-task header and naming
 * tables, and _running, which maps a task id to the cancellation source and Task of its active
 * run. AddTask and StartTaskAsync start runs through Run, and PauseTask and the delete methods
 * cancel them. WaitForStop awaits the previous run so that a resume or file deletion starts only
 * after the old run has closed the file. DownloadAsync continues a partial file with an HTTP Range
 * request when the server answers 206.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace QuestCastingTool.Utils
{
    /// <summary>
    /// 原生下载管理器：用 HttpClient 下载文件，支持暂停、断点续传和删除。
    /// 任务只保存在内存中，程序运行期间有效。事件可能在后台线程触发。
    /// 下载进行中的更新事件传出任务当时的副本，结束下载的更新（完成、出错、暂停）传出任务本身，
    /// 因此只有最后一次更新显示已完成。
    /// </summary>
    public class NativeDownloadManager
    {
        /// <summary>
        /// Lazy builds the single instance thread-safely on first access.
        /// </summary>
        private static readonly Lazy<NativeDownloadManager> _instance = new Lazy<NativeDownloadManager>(() => new NativeDownloadManager());
        public static NativeDownloadManager Instance => _instance.Value;

        /// <summary>
        /// Shared by all downloads and has no timeout, so long transfers are not cut off. Stopping
        /// goes through each task's cancellation token instead.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>
        /// 进度事件的最短间隔，避免每个缓冲区都刷新界面
        /// </summary>
        private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(300);

        private readonly object _lock = new object();
        private readonly List<DownloadTaskInfo> _tasks = new List<DownloadTaskInfo>();
        /// <summary>
        /// Extra request headers per task id; the value is null when the caller gave none.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _headers = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Records whether the caller supplied a title. When it did not, the title follows the file
        /// name taken from the response.
        /// </summary>
        private readonly Dictionary<string, bool> _hasName = new Dictionary<string, bool>();
        /// <summary>
        /// Holds an entry only while a run is active; the run's finally removes it.
        /// </summary>
        private readonly Dictionary<string, (CancellationTokenSource Cancel, Task Run)> _running = new Dictionary<string, (CancellationTokenSource, Task)>();
        /// <summary>
        /// Set only by SetDownloadPath and kept only in memory.
        /// </summary>
        private string _downloadPath;

        public event EventHandler<DownloadTaskInfo> TaskAdded;
        public event EventHandler<DownloadTaskInfo> TaskUpdated;
        public event EventHandler<DownloadTaskInfo> TaskRemoved;

        private NativeDownloadManager() { }

        /// <summary>
        /// 下载目录：SetDownloadPath 设置的目录，否则为 DownloadPath 设置，再否则为默认目录
        /// </summary>
        public string DownloadPath
        {
            get
            {
                if (!string.IsNullOrEmpty(_downloadPath))
                    return _downloadPath;
                var saved = UserStateManager.Instance.GetSetting("DownloadPath");
                return !string.IsNullOrEmpty(saved)
                    ? saved
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "QuestCastingTool");
            }
        }

        public void SetDownloadPath(string path)
        {
            _downloadPath = path;
        }

        public List<DownloadTaskInfo> GetAllTasks()
        {
            lock (_lock)
            {
                // Returns a new list so callers can enumerate it without the lock, but the task
                // objects are shared with the running downloads.
                return _tasks.ToList();
            }
        }

        /// <summary>
        /// 添加任务并立即开始下载。savePath 为空时，文件保存到下载目录，文件名取自响应或链接。
        /// </summary>
        public DownloadTaskInfo AddTask(string url, string savePath = null, string name = null, string thumbnailUrl = null, Dictionary<string, string> headers = null)
        {
            // With a savePath the name comes from it. Otherwise the name is taken from the URL for
            // now and may be replaced by the Content-Disposition name in DownloadAsync.
            var fileName = !string.IsNullOrEmpty(savePath) ? Path.GetFileName(savePath) : FileNameFromUrl(url);
            var task = new DownloadTaskInfo
            {
                Url = url,
                FilePath = string.IsNullOrEmpty(savePath) ? null : savePath,
                FileName = fileName,
                Title = string.IsNullOrEmpty(name) ? fileName : name,
                ThumbnailUrl = thumbnailUrl,
                Status = DownloadStatus.Waiting
            };

            lock (_lock)
            {
                _tasks.Add(task);
                _headers[task.Id] = headers;
                _hasName[task.Id] = !string.IsNullOrEmpty(name);
            }
            // Raised outside the lock and before Run, so handlers first see the task as Waiting.
            TaskAdded?.Invoke(this, task);
            lock (_lock)
            {
                // Run must be called under _lock, hence the second lock block.
                Run(task, resume: false);
            }
            return task;
        }

        /// <summary>
        /// 开始或继续一个暂停、等待或出错的任务，从已下载的字节处续传
        /// </summary>
        public async Task StartTaskAsync(string id)
        {
            var task = Find(id);
            // Downloading and Completed tasks are left alone; Paused, Waiting and Error tasks are
            // started again.
            if (task == null || task.Status == DownloadStatus.Downloading || task.Status == DownloadStatus.Completed)
                return;

            // A cancelled run may still be unwinding, so this waits until it has finished and
            // closed the file before appending.
            await WaitForStop(id).ConfigureAwait(false);
            lock (_lock)
            {
                // Checked again under the lock, because during the wait the task may have been
                // deleted or another start may have registered a run.
                if (!_tasks.Contains(task) || _running.ContainsKey(id))
                    return;
                Run(task, resume: true);
            }
        }

        public void PauseTask(string id)
        {
            var task = Find(id);
            if (task == null || task.Status == DownloadStatus.Completed)
                return;

            lock (_lock)
            {
                if (_running.TryGetValue(id, out var run))
                    run.Cancel.Cancel();
            }
            // Marked Paused right away, before the run sees the cancellation. DownloadAsync then
            // finds a status other than Downloading and sends no second update.
            task.Status = DownloadStatus.Paused;
            task.Speed = "";
            NotifyTaskUpdate(task);
        }

        /// <summary>
        /// 停止并移除任务，deleteFile 为 true 时删除其文件（完整或部分）
        /// </summary>
        public async Task DeleteTaskAsync(string id, bool deleteFile)
        {
            lock (_lock)
            {
                if (_running.TryGetValue(id, out var run))
                    run.Cancel.Cancel();
            }
            // Lets the run release the file first, so File.Delete can remove a partial download.
            await WaitForStop(id).ConfigureAwait(false);
            DeleteTask(id, deleteFile);
        }

        /// <summary>
        /// Synchronous removal: it cancels any run but does not wait for it to stop.
        /// </summary>
        public void DeleteTask(string id, bool deleteFile)
        {
            DownloadTaskInfo task;
            lock (_lock)
            {
                task = _tasks.FirstOrDefault(t => t.Id == id);
                if (task == null)
                    return;
                if (_running.TryGetValue(id, out var run))
                    run.Cancel.Cancel();
                _tasks.Remove(task);
                _headers.Remove(id);
                _hasName.Remove(id);
            }

            if (deleteFile && !string.IsNullOrEmpty(task.FilePath) && File.Exists(task.FilePath))
            {
                try
                {
                    File.Delete(task.FilePath);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"删除文件失败: {ex.Message}");
                }
            }
            TaskRemoved?.Invoke(this, task);
        }

        public void NotifyTaskUpdate(DownloadTaskInfo task)
        {
            TaskUpdated?.Invoke(this, task);
        }

        private DownloadTaskInfo Find(string id)
        {
            lock (_lock)
            {
                return _tasks.FirstOrDefault(t => t.Id == id);
            }
        }

        private async Task WaitForStop(string id)
        {
            Task run = null;
            lock (_lock)
            {
                if (_running.TryGetValue(id, out var entry))
                    run = entry.Run;
            }
            // Completes at once when no run is registered for the id.
            if (run != null)
                await run.ConfigureAwait(false);
        }

        /// <summary>
        /// Must be called under _lock.
        /// </summary>
        private void Run(DownloadTaskInfo task, bool resume)
        {
            var cancel = new CancellationTokenSource();
            var run = Task.Run(async () =>
            {
                try
                {
                    await DownloadAsync(task, resume, cancel.Token);
                }
                finally
                {
                    // Removing the entry when the run ends, for any reason, is what allows
                    // StartTaskAsync to start a new run.
                    lock (_lock)
                    {
                        _running.Remove(task.Id);
                    }
                    cancel.Dispose();
                }
            });
            // Added while the caller still holds _lock, so the finally above, which also takes
            // _lock, cannot run before the entry exists.
            _running[task.Id] = (cancel, run);
        }

        private async Task DownloadAsync(DownloadTaskInfo task, bool resume, CancellationToken token)
        {
            try
            {
                task.Status = DownloadStatus.Downloading;
                task.InstallMessage = "";
                // Progress updates pass Copy() snapshots, so handlers on other threads do not see
                // the object change while they read it.
                NotifyTaskUpdate(task.Copy());

                // The resume offset is the size of the partial file; for example 10485760 bytes on
                // disk sends Range: bytes=10485760-.
                long existing = resume && !string.IsNullOrEmpty(task.FilePath) && File.Exists(task.FilePath)
                    ? new FileInfo(task.FilePath).Length
                    : 0;

                using var request = new HttpRequestMessage(HttpMethod.Get, task.Url);
                Dictionary<string, string> headers;
                lock (_lock)
                {
                    _headers.TryGetValue(task.Id, out headers);
                }
                if (headers != null)
                {
                    foreach (var header in headers)
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                if (existing > 0)
                    request.Headers.Range = new RangeHeaderValue(existing, null);

                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

                // 服务器不支持断点续传（返回 200）时从头下载
                bool append = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                // With existing reset to 0, FileMode.Create below truncates the partial file and
                // progress counts from zero.
                if (!append)
                    existing = 0;

                // Only runs when no path is known yet, meaning a first run without savePath. A
                // Content-Disposition name then wins over the name from the URL.
                if (string.IsNullOrEmpty(task.FilePath))
                {
                    var fileName = FileNameFromResponse(response) ?? task.FileName;
                    task.FileName = fileName;
                    task.FilePath = Path.Combine(DownloadPath, fileName);
                    lock (_lock)
                    {
                        if (_hasName.TryGetValue(task.Id, out var hasName) && !hasName)
                            task.Title = fileName;
                    }
                }

                var length = response.Content.Headers.ContentLength;
                // Content-Length on a 206 covers only the remaining bytes, so the bytes already on
                // disk are added; for example 10 MB on disk plus 40 MB remaining gives 50 MB. An
                // unknown length leaves 0.
                task.TotalSize = length.HasValue ? existing + length.Value : 0;
                task.DownloadedSize = existing;

                // GetFullPath gives a relative FilePath a real parent directory to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(task.FilePath)));
                // FileShare.Read lets other code read the file while it is being written.
                using (var file = new FileStream(task.FilePath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
                using (var stream = await response.Content.ReadAsStreamAsync(token))
                {
                    var buffer = new byte[81920];
                    var clock = Stopwatch.StartNew();
                    var lastReport = TimeSpan.Zero;
                    long lastBytes = task.DownloadedSize;
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await file.WriteAsync(buffer, 0, read, token);
                        task.DownloadedSize += read;

                        // Reports at most every ProgressInterval. Speed is the bytes since the
                        // last report divided by the time since it; for example 3 MB in 0.3 s
                        // gives 10 MB/s.
                        var elapsed = clock.Elapsed - lastReport;
                        if (elapsed >= ProgressInterval)
                        {
                            task.Speed = FormatSpeed((task.DownloadedSize - lastBytes) / elapsed.TotalSeconds);
                            // Progress stays 0 while the total is unknown and never goes above
                            // 100.
                            task.Progress = task.TotalSize > 0 ? Math.Min(100, task.DownloadedSize * 100.0 / task.TotalSize) : 0;
                            lastReport = clock.Elapsed;
                            lastBytes = task.DownloadedSize;
                            NotifyTaskUpdate(task.Copy());
                        }
                    }
                }

                // An unknown size is set to the bytes actually received once the stream ends.
                if (task.TotalSize == 0)
                    task.TotalSize = task.DownloadedSize;
                task.Progress = 100;
                task.Speed = "";
                task.Status = DownloadStatus.Completed;
                NotifyTaskUpdate(task);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // 暂停或删除：部分文件保留
                if (task.Status == DownloadStatus.Downloading)
                {
                    task.Status = DownloadStatus.Paused;
                    NotifyTaskUpdate(task);
                }
            }
            catch (Exception ex)
            {
                // The partial file and FilePath are kept, so StartTaskAsync can resume from them.
                task.Status = DownloadStatus.Error;
                task.Speed = "";
                task.InstallMessage = $"下载失败：{ex.Message}";
                NotifyTaskUpdate(task);
            }
        }

        private static string FileNameFromResponse(HttpResponseMessage response)
        {
            var disposition = response.Content.Headers.ContentDisposition;
            // The encoded filename* value is preferred over the plain filename.
            var name = disposition?.FileNameStar ?? disposition?.FileName;
            name = name?.Trim('"', ' ');
            return string.IsNullOrEmpty(name) ? null : SafeFileName(name);
        }

        private static string FileNameFromUrl(string url)
        {
            string name = null;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                name = Uri.UnescapeDataString(uri.Segments.LastOrDefault() ?? "").Trim('/');
            return SafeFileName(string.IsNullOrEmpty(name) ? "download" : name);
        }

        private static string SafeFileName(string name)
        {
            // Also replaces the Windows-reserved characters explicitly, since
            // GetInvalidFileNameChars can return a shorter set on other platforms.
            foreach (var c in Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }))
                name = name.Replace(c, '_');
            return name;
        }

        private static string FormatSpeed(double bytesPerSecond)
        {
            string[] units = { "B/s", "KB/s", "MB/s", "GB/s" };
            int unit = 0;
            // Divides by 1024 until the value is below 1024 or the unit is GB/s; for example
            // 1536000 B/s gives 1500 KB/s, then '1.5 MB/s'.
            while (bytesPerSecond >= 1024 && unit < units.Length - 1)
            {
                bytesPerSecond /= 1024;
                unit++;
            }
            return $"{bytesPerSecond:0.#} {units[unit]}";
        }
    }
}
