/*
 * Data classes for the site's JSON replies (user profile, favorites, article lists, article meta
 * and download links), read by Newtonsoft.Json through JsonProperty names. TallaNexArticle carries
 * no attributes; it gathers listing fields, meta counts, QLoader rating data and a favorite flag
 * for display. Its Display properties are computed on every read from the stored values, turning
 * "--" or empty placeholders into blank text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuestCastingTool.TallaNex
{
    // ============ 用户相关模型 ============
    public class UserData
    {
        [JsonProperty("id")]
        public int Id { get; set; }
        
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        
        [JsonProperty("avatar")]
        public string Avatar { get; set; } = "";
        
        [JsonProperty("lv")]
        public UserLevel? Lv { get; set; }
        
        [JsonProperty("credit")]
        public string Credit { get; set; } = "0";
        
        [JsonProperty("ExtendData")]
        public UserExtendData? ExtendData { get; set; }
    }

    public class FavoriteTitleInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        
        [JsonProperty("link")]
        public string Link { get; set; } = "";
    }

    public class FavoriteData
    {
        [JsonProperty("meta")]
        public ArticleMetaResponse? Meta { get; set; }
    }

    public class FavoriteArticle
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";
        
        [JsonProperty("thumb")]
        public string? Thumb { get; set; }
        
        /// <summary>
        /// Title is an object with a name and a link, not a plain string. It starts as an empty
        /// FavoriteTitleInfo, so it is not null when the key is missing.
        /// </summary>
        [JsonProperty("title")]
        public FavoriteTitleInfo Title { get; set; } = new();
        
        [JsonProperty("data")]
        public FavoriteData? Data { get; set; }
        
        [JsonProperty("post_date")]
        public string? PostDate { get; set; }
    }

    public class ArticleListApiResponse
    {
        [JsonProperty("pages")]
        public int Pages { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }
        
        /// <summary>
        /// Data is a single string rather than a list of article objects, with Pages and Count
        /// beside it.
        /// </summary>
        [JsonProperty("data")]
        public string Data { get; set; } = "";
    }

    /// <summary>
    /// Carries no JsonProperty attributes; it holds already-parsed articles with the page total
    /// rather than mirroring a reply.
    /// </summary>
    public class ArticleListResult
    {
        public List<TallaNexArticle> Articles { get; set; } = new();
        public int TotalPages { get; set; }
    }

    public class ArticleMetaResponse
    {
        [JsonProperty("date_normal")]
        public string? DateNormal { get; set; }
        
        [JsonProperty("views")]
        public string? Views { get; set; }
        
        [JsonProperty("comment")]
        public string? Comment { get; set; }
        
        /// <summary>
        /// Views and Comment come as strings while Like is a nullable int, matching the types of
        /// TallaNexArticle's Views, Comments and Likes.
        /// </summary>
        [JsonProperty("like")]
        public int? Like { get; set; }
        
        [JsonProperty("cats")]
        public List<CategoryInfo>? Cats { get; set; }
        
        [JsonProperty("tags")]
        public List<TagInfo>? Tags { get; set; }
    }

    public class CategoryInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        
        [JsonProperty("link")]
        public string Link { get; set; } = "";
    }

    public class TagInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        
        [JsonProperty("link")]
        public string Link { get; set; } = "";
    }

    public class DownloadDataResponse
    {
        [JsonProperty("attrs")]
        public List<AttributeInfo> Attrs { get; set; } = new();
    }

    public class AttributeInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        
        [JsonProperty("value")]
        public string Value { get; set; } = "";
    }

    public class DownloadUrlResponse
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        
        /// <summary>
        /// Despite its name, Url is a list of named links read from the "url" key.
        /// </summary>
        [JsonProperty("url")]
        public List<DownloadLinkInfo> Url { get; set; } = new();
    }

    public class DownloadLinkInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        
        [JsonProperty("url")]
        public string Url { get; set; } = "";
    }

    public class TallaNexArticle
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string ThumbnailUrl { get; set; } = "";
        public string Link { get; set; } = "";
        public string Description { get; set; } = "";
        public string Tag { get; set; } = "";
        /// <summary>
        /// The default "blue" is also what ExtractTagColorFromText returns when nothing matches,
        /// and ColorNameConverter knows that name.
        /// </summary>
        public string TagColor { get; set; } = "blue";
        /// <summary>
        /// "--" marks an unknown value; DisplayVersion and DisplaySize treat it like an empty
        /// string and show nothing.
        /// </summary>
        public string Version { get; set; } = "--";
        public string FileSize { get; set; } = "--";
        public string Format { get; set; } = "--";
        public string Date { get; set; } = "";
        
        public int Likes { get; set; } = 0;
        public string Views { get; set; } = "0";
        public string Comments { get; set; } = "0";
        public List<string> Tags { get; set; } = new();
        public List<string> Categories { get; set; } = new();
        
        // 从 QLoader API 获取的信息
        public string? PackageName { get; set; }
        public string? AppId { get; set; }
        public float? VrdbRating { get; set; }
        public int? VrdbRatingCount { get; set; }
        public bool IsRatingLoaded { get; set; } = false;
        
        // 收藏状态
        public bool IsFavorite { get; set; } = false;
        
        // 格式化的显示属性
        public string DisplayTitle => FormatTitle(Title);
        /// <summary>
        /// For Version "1.2" this gives "版本: 1.2"; for "--" or "" it gives an empty string.
        /// </summary>
        public string DisplayVersion => string.IsNullOrEmpty(Version) || Version == "--" ? "" : $"版本: {Version}";
        public string DisplaySize => string.IsNullOrEmpty(FileSize) || FileSize == "--" ? "" : FileSize;
        public string DisplayViews => $"👁 {Views}";
        public string DisplayLikes => $"❤ {Likes}";
        public string DisplayComments => $"💬 {Comments}";
        /// <summary>
        /// Shows a value only when the rating is above zero, with one decimal: 4.26 gives "评分：4.3",
        /// while null or 0 gives an empty string. The decimal separator follows the current
        /// culture.
        /// </summary>
        public string DisplayRating => VrdbRating.HasValue && VrdbRating.Value > 0 ? $"评分：{VrdbRating.Value:F1}" : "";
        /// <summary>
        /// A count of 120 gives "(120 评分)"; null or 0 gives nothing.
        /// </summary>
        public string DisplayRatingCount => VrdbRatingCount.HasValue && VrdbRatingCount.Value > 0 ? $"({VrdbRatingCount.Value} 评分)" : "";
        
        /// <summary>
        /// Removes each identifier wherever it occurs, in the listed order. The longer forms ending
        /// in "游戏" go first, because removing "Meta Quest" first would leave a stray "游戏". For
        /// example, "Demo Meta Quest 游戏" loses "Meta Quest 游戏" and trims to "Demo".
        /// </summary>
        private static string FormatTitle(string title)
        {
            // 移除常见的平台标识
            string formatted = title;
            var platformIdentifiers = new[] { "Meta Quest 游戏", "Oculus Quest 游戏", "Meta Quest", "Oculus Quest" };
            foreach (var identifier in platformIdentifiers)
            {
                formatted = formatted.Replace(identifier, "");
            }
            return formatted.Trim();
        }
    }
}
