/*
 * Shapes a WordPress REST post reply, where title and content are each wrapped in an object
 * holding a "rendered" HTML string. Also defines ArticleResult and ArticleDates to hold an article
 * after parsing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuestCastingTool.TallaNex
{
    /// <summary>
    /// 文章 API 响应
    /// </summary>
    public class WordPressPostResponse
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        
        [JsonProperty("title")]
        public RenderedContent? Title { get; set; }
        
        [JsonProperty("content")]
        public RenderedContent? Content { get; set; }
        
        /// <summary>
        /// Date is kept as the raw string from the reply.
        /// </summary>
        [JsonProperty("date")]
        public string Date { get; set; } = "";
    }

    /// <summary>
    /// Rendered holds HTML markup, not plain text, and defaults to an empty string.
    /// </summary>
    public class RenderedContent
    {
        [JsonProperty("rendered")]
        public string Rendered { get; set; } = "";
    }

    /// <summary>
    /// 解析后的文章结果
    /// </summary>
    public class ArticleResult
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public List<string> Paragraphs { get; set; } = new(); // 段落列表
        public string UpdateDetails { get; set; } = ""; // 更新详情
        public string GameIntro { get; set; } = ""; // 游戏简介
        public List<string> ImageUrls { get; set; } = new();
        public List<string> VideoUrls { get; set; } = new();
        public string Content { get; set; } = ""; // 完整内容
        public string? ThumbnailUrl { get; set; } // 缩略图URL
        /// <summary>
        /// Starts null despite its non-nullable type, so code building an ArticleResult must assign
        /// ArticleDate before anything reads it.
        /// </summary>
        public ArticleDates ArticleDate { get; set; } = null!; // 日期信息
        public bool IsFavorite { get; set; } = false; // 收藏状态
    }

    /// <summary>
    /// 文章日期信息
    /// </summary>
    public class ArticleDates
    {
        public string CreateAt { get; set; } = ""; // 创建时间，如 "2025年11月27日 14:52"
        public string UpdateDate { get; set; } = ""; // 更新日期，如 "11月01日"
    }
}
