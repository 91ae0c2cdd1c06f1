/*
 * Data for one installed package, with read-only properties that pick a display name, sum the
 * three byte counts and format them, and choose a type badge.
 */
namespace QuestCastingTool
{
    /// <summary>
    /// 已安装应用信息
    /// </summary>
    public class InstalledApp
    {
        public string PackageName { get; set; } = "";
        public string Label { get; set; } = "";
        public string VersionName { get; set; } = "";
        public int VersionCode { get; set; }
        public bool System { get; set; }
        public bool Launchable { get; set; }
        
        // VR 应用特有信息
        public bool IsVr { get; set; }
        public long AppSize { get; set; }  // 应用大小（字节）
        public long DataSize { get; set; }  // 数据大小（字节）
        public long CacheSize { get; set; }  // 缓存大小（字节）
        public long FirstInstallTime { get; set; }  // 首次安装时间
        public long LastUpdateTime { get; set; }  // 最后更新时间
        
        // 屏幕友好字段
        public string DisplayName => !string.IsNullOrEmpty(Label) ? Label : PackageName;
        /// <summary>
        /// Sums app, data and cache bytes; 1536 bytes formats as "1.5 KB".
        /// </summary>
        public string SizeFormatted => FormatSize(AppSize + DataSize + CacheSize);
        public long TotalSize => AppSize + DataSize + CacheSize;
        /// <summary>
        /// IsVr takes precedence, so a VR system app shows "VR".
        /// </summary>
        public string TypeBadge => IsVr ? "VR" : (System ? "系统" : "2D");
        
        private static string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 until below 1024 or at GB. 3,221,225,472 gives "3 GB", and 5 TB
            // stays "5120 GB".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }
    }
}
