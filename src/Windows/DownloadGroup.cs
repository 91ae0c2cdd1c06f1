using System.Collections.Generic;

namespace QuestCastingTool.Windows
{
    /// <summary>
    /// 下载分组
    /// </summary>
    public class DownloadGroup
    {
        /// <summary>
        /// 分组名称
        /// </summary>
        public string GroupName { get; set; } = "";

        /// <summary>
        /// 直链分组 - 可直接下载的链接
        /// </summary>
        public List<DownloadLinkItem> DirectLinks { get; set; } = new List<DownloadLinkItem>();

        /// <summary>
        /// 网盘分组 - 夸克、阿里云等网盘分享链接
        /// </summary>
        public List<DownloadLinkItem> CloudLinks { get; set; } = new List<DownloadLinkItem>();
    }

    /// <summary>
    /// 下载链接项
    /// </summary>
    public class DownloadLinkItem
    {
        /// <summary>
        /// 显示名称
        /// </summary>
        public string Name { get; set; } = "";

        /// <summary>
        /// 下载链接
        /// </summary>
        public string Url { get; set; } = "";

        /// <summary>
        /// 是否为网盘链接（夸克、阿里等）
        /// </summary>
        public bool IsCloudLink { get; set; }

        /// <summary>
        /// 文章标题
        /// </summary>
        public string ArticleTitle { get; set; } = "";

        /// <summary>
        /// 缩略图URL
        /// </summary>
        public string ThumbnailUrl { get; set; } = "";
    }
}
