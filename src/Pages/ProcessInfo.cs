/*
 * Holds one process row's text fields and its icon for a WPF view. Only the AppIcon setter raises
 * PropertyChanged, and it also raises it for the two icon visibility properties derived from it.
 * Every other property is a plain auto-property that raises no event.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace QuestCastingTool.Pages
{
    public class ProcessInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts as null despite the non-nullable type, so ShowDefaultIcon is Visible until an
        /// icon is assigned.
        /// </summary>
        private ImageSource _appIcon = null!;
        
        public string User { get; set; } = string.Empty;
        public string Pid { get; set; } = string.Empty;
        public string Ppid { get; set; } = string.Empty;
        public string Vsz { get; set; } = string.Empty;
        public string Rss { get; set; } = string.Empty;
        public long RssBytes { get; set; }
        public string State { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string PackageName { get; set; } = string.Empty;
        
        public string PidText { get; set; } = string.Empty;
        public string MemoryText { get; set; } = string.Empty;
        public Visibility ShowPackageName { get; set; }
        public bool IsVrApp { get; set; }
        
        public ImageSource AppIcon
        {
            get => _appIcon;
            set
            {
                _appIcon = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AppIcon)));
                // ShowAppIcon and ShowDefaultIcon have no setters and are computed from AppIcon,
                // so they are re-raised here for bindings to re-read them.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowAppIcon)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowDefaultIcon)));
            }
        }
        
        /// <summary>
        /// Mirrors ShowDefaultIcon, so exactly one of the two is Visible at any time.
        /// </summary>
        public Visibility ShowAppIcon => AppIcon != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ShowDefaultIcon => AppIcon == null ? Visibility.Visible : Visibility.Collapsed;
        
        /// <summary>内存使用进度</summary>
        public double MemoryProgress { get; set; } = 0.0;
        /// <summary>内存进度条颜色</summary>
        public Brush MemoryBarColor { get; set; } = Brushes.Gray;
        /// <summary>内存使用级别</summary>
        public string MemoryLevel { get; set; } = string.Empty;

        /// <summary>
        /// Raised only from the AppIcon setter.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
