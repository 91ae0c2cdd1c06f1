/*
 * Represents one install job as an item a WPF view can bind to. It holds the source path, file
 * name, kind and status, and turns status and kind into display values: icon, text colour,
 * progress state, type label and type colour. Only the Status and StatusText setters raise
 * PropertyChanged. The Status setter also announces the four properties derived from it, so bound
 * views recompute them. Derived values are computed on every read, and the brush properties build
 * a new brush each time.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace QuestCastingTool.Pages
{
    public class InstallTask : INotifyPropertyChanged
    {
        public string Path { get; set; } = "";
        public string FileName { get; set; } = "";
        public InstallTaskType Type { get; set; }
        /// <summary>
        /// Backing field for Status; it holds the enum's default value until Status is first set.
        /// </summary>
        private AppInstallStatus _status;
        public AppInstallStatus Status 
        { 
            get { return _status; }
            set 
            { 
                // The value is stored before notifying, so handlers that read the derived
                // properties see the new status. Notifications fire even when the value is
                // unchanged.
                _status = value; 
                // Every property computed from Status must be named in this list; a new derived
                // property left off it would not refresh in bound views.
                OnPropertyChanged("Status");
                OnPropertyChanged("StatusIcon");
                OnPropertyChanged("IsIndeterminate");
                OnPropertyChanged("ProgressVisibility");
                OnPropertyChanged("StatusTextColor");
            }
        }
        
        /// <summary>
        /// Initial text shown before any update; changing Status does not reset it.
        /// </summary>
        private string _statusText = "等待中...";
        public string StatusText 
        { 
            get { return _statusText; }
            set 
            { 
                _statusText = value; 
                OnPropertyChanged("StatusText");
            }
        }
        
        public Brush StatusTextColor 
        { 
            get 
            {
                // Pending and any unlisted status fall through to gray.
                switch (Status)
                {
                    case AppInstallStatus.Success:
                        return new SolidColorBrush(Color.FromRgb(76, 175, 80)); // 绿色
                    case AppInstallStatus.Failed:
                        return new SolidColorBrush(Color.FromRgb(244, 67, 54)); // 红色
                    case AppInstallStatus.Processing:
                        return new SolidColorBrush(Color.FromRgb(33, 150, 243)); // 蓝色
                    default:
                        return new SolidColorBrush(Colors.Gray); // 灰色
                }
            }
        }
        
        public string StatusIcon 
        { 
            get 
            {
                // Pending and any unlisted status share the same hourglass icon.
                switch (Status)
                {
                    case AppInstallStatus.Pending:
                        return "⏳";
                    case AppInstallStatus.Processing:
                        return "🔄";
                    case AppInstallStatus.Success:
                        return "✅";
                    case AppInstallStatus.Failed:
                        return "❌";
                    default:
                        return "⏳";
                }
            }
        }
        
        public bool IsIndeterminate 
        { 
            // Processing gives true here and Visible in ProgressVisibility; every other status
            // gives false and Collapsed, so the indeterminate bar only animates while shown.
            get { return Status == AppInstallStatus.Processing; } 
        }
        
        public Visibility ProgressVisibility 
        { 
            get { return Status != AppInstallStatus.Processing ? Visibility.Collapsed : Visibility.Visible; } 
        }
        
        public string TypeText 
        { 
            get 
            {
                // TypeText and TypeColor are derived from Type, whose setter raises no
                // notification.
                switch (Type)
                {
                    case InstallTaskType.Apk:
                        return "APK";
                    case InstallTaskType.Zip:
                        return "ZIP";
                    case InstallTaskType.Folder:
                        return "文件夹";
                    default:
                        return "未知";
                }
            }
        }
        
        public Brush TypeColor 
        { 
            get 
            {
                switch (Type)
                {
                    case InstallTaskType.Apk:
                        return new SolidColorBrush(Color.FromRgb(33, 150, 83)); // 绿色
                    case InstallTaskType.Zip:
                        return new SolidColorBrush(Color.FromRgb(255, 153, 51)); // 橙色
                    case InstallTaskType.Folder:
                        return new SolidColorBrush(Color.FromRgb(52, 152, 219)); // 蓝色
                    default:
                        return new SolidColorBrush(Colors.Gray);
                }
            }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        
        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers, the null-conditional operator skips the call.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
