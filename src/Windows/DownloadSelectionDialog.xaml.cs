using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuestCastingTool.TallaNex;

namespace QuestCastingTool.Windows
{
    /// <summary>
    /// 下载链接选择对话框：直链交给下载管理器，网盘链接在浏览器中打开
    /// </summary>
    public partial class DownloadSelectionDialog : Window
    {
        /// <summary>
        /// 网盘分享链接的特征（域名或名称）
        /// </summary>
        private static readonly string[] CloudMarkers =
        {
            "quark", "夸克", "aliyundrive", "alipan", "阿里", "pan.baidu", "百度", "lanzou", "蓝奏",
            "123pan.com", "pan.xunlei", "迅雷", "cloud.189", "天翼", "网盘"
        };

        public DownloadSelectionDialog(TallaNexArticle article, List<DownloadUrlResponse> options)
        {
            InitializeComponent();
            ArticleTitleText.Text = article.Title;

            GroupsList.ItemsSource = options.Select(option => new DownloadGroup
            {
                GroupName = option.Name,
                DirectLinks = ToItems(option, article).Where(l => !l.IsCloudLink).ToList(),
                CloudLinks = ToItems(option, article).Where(l => l.IsCloudLink).ToList()
            }).ToList();
        }

        private static IEnumerable<DownloadLinkItem> ToItems(DownloadUrlResponse option, TallaNexArticle article)
        {
            return option.Url.Select(link => new DownloadLinkItem
            {
                Name = string.IsNullOrEmpty(link.Name) ? "下载" : link.Name,
                Url = link.Url,
                IsCloudLink = IsCloudLink(link),
                ArticleTitle = article.Title,
                ThumbnailUrl = article.ThumbnailUrl
            });
        }

        private static bool IsCloudLink(DownloadLinkInfo link)
        {
            // vip.123pan.cn 是可直接下载的CDN直链，不算网盘分享
            var host = Uri.TryCreate(link.Url, UriKind.Absolute, out var uri) ? uri.Host : "";
            var text = host + " " + link.Name;
            return CloudMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase));
        }

        private void LinkButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not DownloadLinkItem link)
                return;

            try
            {
                if (link.IsCloudLink)
                {
                    // 网盘分享链接无法直接下载，在浏览器中打开
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = link.Url,
                        UseShellExecute = true
                    });
                }
                else if (Application.Current.MainWindow is MainWindow mainWindow)
                {
                    mainWindow.StartDownload(link.Url, link.ArticleTitle, link.ThumbnailUrl);
                }
                Close();
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"打开链接失败：{ex.Message}", "错误", this);
            }
        }
    }
}
