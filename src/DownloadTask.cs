/*
 * Data shapes for download tracking: a download status, an install status, a plain task record,
 * and a list-row view model. DownloadTaskInfo raises no notifications, and Copy makes a detached
 * clone of it. DownloadItem raises PropertyChanged through Set, and only when a value really
 * changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuestCastingTool
{
    public enum DownloadStatus
    {
        Waiting,
        Downloading,
        Paused,
        Completed,
        Error,
    }

    public enum InstallStatus
    {
        None,
        Extracting,
        Installing,
        InstallCompleted,
        InstallFailed,
    }

    /// <summary>
    /// 下载任务信息，由 NativeDownloadManager 维护
    /// </summary>
    public class DownloadTaskInfo
    {
        /// <summary>
        /// Each new instance gets a fresh GUID in "N" form, 32 hex digits with no hyphens; Copy
        /// keeps the same Id.
        /// </summary>
        public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
        public string Url { get; set; } = "";
        public string Title { get; set; } = "";
        public string FileName { get; set; } = "";
        public string FilePath { get; set; }
        public string ThumbnailUrl { get; set; }
        public long TotalSize { get; set; }
        public long DownloadedSize { get; set; }
        public double Progress { get; set; }
        public string Speed { get; set; } = "";
        public DownloadStatus Status { get; set; }
        public InstallStatus InstallStatus { get; set; } = InstallStatus.None;
        public string InstallMessage { get; set; } = "";

        /// <summary>
        /// MemberwiseClone copies every field, and all of them are strings, numbers or enums, so
        /// later changes to the copy do not reach the original.
        /// </summary>
        public DownloadTaskInfo Copy() => (DownloadTaskInfo)MemberwiseClone();
    }

    /// <summary>
    /// 下载管理页面的列表项
    /// </summary>
    public class DownloadItem : INotifyPropertyChanged
    {
        private string _fileName, _title, _thumbnailUrl, _speed, _installMessage;
        private long _totalSize, _downloadedSize;
        private double _progress;
        private DownloadStatus _status;
        private InstallStatus _installStatus;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gid and Url are plain auto-properties that raise no PropertyChanged, so bindings do not
        /// see later changes to them.
        /// </summary>
        public string Gid { get; set; }
        public string Url { get; set; }
        public string FileName { get => _fileName; set => Set(ref _fileName, value); }
        public string Title { get => _title; set => Set(ref _title, value); }
        public string ThumbnailUrl { get => _thumbnailUrl; set => Set(ref _thumbnailUrl, value); }
        public long TotalSize { get => _totalSize; set => Set(ref _totalSize, value); }
        public long DownloadedSize { get => _downloadedSize; set => Set(ref _downloadedSize, value); }
        public double Progress { get => _progress; set => Set(ref _progress, value); }
        public string Speed { get => _speed; set => Set(ref _speed, value); }
        public DownloadStatus Status { get => _status; set => Set(ref _status, value); }
        public InstallStatus InstallStatus { get => _installStatus; set => Set(ref _installStatus, value); }
        public string InstallMessage { get => _installMessage; set => Set(ref _installMessage, value); }

        /// <summary>
        /// EqualityComparer&lt;T&gt;.Default compares old and new values, so setting Progress to
        /// its current value raises no event. CallerMemberName fills propertyName with the calling
        /// property's name, such as "Progress".
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
