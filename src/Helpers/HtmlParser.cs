/*
 * Scrapes an article listing page into TallaNexArticle objects with HtmlAgilityPack. Each list
 * item yields a title and link from its heading anchor, an id cut from the link by regex, a
 * thumbnail URL and tag text. ExtractTagColorFromText then picks the tag's color by keyword.
 * Errors never escape: a failing item is skipped, and a failure of the whole page returns whatever
 * was gathered.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using QuestCastingTool.TallaNex;

namespace QuestCastingTool.Helpers
{
    public static class HtmlParser
    {
        public static List<TallaNexArticle> ParseArticlesFromHtml(string html)
        {
            var articles = new List<TallaNexArticle>();
            
            try
            {
                var doc = new HtmlDocument();
                doc.LoadHtml(html);
                
                // 查找所有文章列表项
                var postListItems = doc.DocumentNode.SelectNodes("//li[contains(@class, 'post-list-item')]");
                
                // SelectNodes gives null, not an empty collection, when no li matches; contains()
                // is a substring test, so a class like "post-list-item-wide" also matches.
                if (postListItems == null)
                {
                    return articles;
                }
                
                foreach (var item in postListItems)
                {
                    try
                    {
                        // 提取标题
                        var titleNode = item.SelectSingleNode(".//h2[contains(@class, 'entry-title')]//a");
                        // Items without an h2 entry-title link are dropped silently, since both
                        // title and link come from that anchor.
                        if (titleNode == null)
                            continue;
                            
                        // InnerText keeps HTML entities, so decoding turns "&amp;" into "&" for
                        // display.
                        var title = System.Net.WebUtility.HtmlDecode(titleNode.InnerText.Trim());
                        // A missing href yields an empty link, which ExtractPostIdFromLink turns
                        // into an empty id.
                        var link = titleNode.GetAttributeValue("href", "");
                        
                        // 从链接中提取 ID
                        var id = ExtractPostIdFromLink(link);
                        
                        // 提取缩略图
                        var imgNode = item.SelectSingleNode(".//img[@data-src]") ?? item.SelectSingleNode(".//img[@src]");
                        // The node search prefers any img carrying data-src, then one with src. On
                        // the chosen node data-src wins over src, and with no img at all the URL
                        // ends up empty.
                        var thumbnailUrl = imgNode?.GetAttributeValue("data-src", (string)null) ?? 
                                          imgNode?.GetAttributeValue("src", "") ?? "";
                        
                        // 提取标签
                        var tagNode = item.SelectSingleNode(".//div[contains(@class, 'thumb-arg')]");
                        var tag = tagNode?.InnerText.Trim() ?? "";
                        // A missing thumb-arg div leaves the tag empty, which
                        // ExtractTagColorFromText colors blue.
                        var tagColor = ExtractTagColorFromText(tag); // 根据内容确定 tag 颜色
                        
                        // Fields not set here, such as Version, FileSize and Likes, keep their
                        // TallaNexArticle defaults.
                        articles.Add(new TallaNexArticle
                        {
                            Id = id,
                            Title = title,
                            Link = link,
                            ThumbnailUrl = thumbnailUrl,
                            Tag = tag,
                            TagColor = tagColor
                        });
                    }
                    catch (Exception)
                    {
                        // 单个文章解析失败，继续处理下一个
                        continue;
                    }
                }
            }
            catch (Exception)
            {
                // HTML 解析失败，返回空列表
            }
            
            return articles;
        }
        
        /// <summary>
        /// Returns the digits of the first "/digits.html" segment. For "/a/12/345.html", "/12/" is
        /// skipped because no ".html" follows it, so the result is "345"; a link with no such
        /// segment gives an empty string.
        /// </summary>
        private static string ExtractPostIdFromLink(string link)
        {
            // 从类似 /subject/59870.html 的链接中提取 ID
            var match = Regex.Match(link, @"/(\d+)\.html");
            return match.Success ? match.Groups[1].Value : "";
        }
        
        private static string ExtractTagColor(string className)
        {
            // 从 class 名称中提取颜色
            // 例如: "thumb-arg thumb-lv-3 tc-blue" -> "blue"
            if (className.Contains("blue")) return "blue";
            if (className.Contains("orange")) return "orange";
            if (className.Contains("yellow")) return "yellow";
            if (className.Contains("green")) return "green";
            if (className.Contains("red")) return "red";
            if (className.Contains("purple")) return "purple";
            return "blue"; // 默认颜色
        }
        
        /// <summary>
        /// Checks keyword groups in a fixed order, and the first group with a hit decides. A tag
        /// holding both "VIP" and "中文" is therefore green, not yellow. No hit, or an empty tag,
        /// gives blue.
        /// </summary>
        private static string ExtractTagColorFromText(string tag)
        {
            // 根据标签内容确定颜色
            if (string.IsNullOrEmpty(tag)) return "blue";
            
            // 会员/VIP 相关 - 绿色
            if (tag.Contains("会员") || tag.Contains("VIP") || tag.Contains("付费")) return "green";
            
            // 中文相关 - 黄色
            if (tag.Contains("中文") || tag.Contains("汉化") || tag.Contains("简体") || tag.Contains("繁体")) return "yellow";
            
            // 特殊标记 - 红色
            if (tag.Contains("热门") || tag.Contains("推荐") || tag.Contains("精选") || tag.Contains("热")) return "red";
            
            // 限时优惠 - 紫色
            if (tag.Contains("限时") || tag.Contains("限免") || tag.Contains("独家")) return "purple";
            
            // 更新相关 - 橙色
            if (tag.Contains("更新") || tag.Contains("新品") || tag.Contains("最新")) return "orange";
            
            return "blue"; // 默认蓝色
        }
    }
}
