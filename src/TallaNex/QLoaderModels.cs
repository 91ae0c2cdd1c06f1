/*
 * Data classes that Newtonsoft.Json fills from QLoader replies (a package-name lookup and app
 * details) and from VRDB review listings. JsonProperty maps each snake_case key onto a property.
 * Nullable properties stay null when a key is absent, so callers must check for null or HasValue
 * before use.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuestCastingTool.TallaNex
{
    // QLoader API 响应模型
    public class PackageNameResponse
    {
        /// <summary>
        /// Success is a plain bool, so a reply without the key reads as false; PackageName and
        /// Message may then be null.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }
        
        [JsonProperty("package_name")]
        public string? PackageName { get; set; }
        
        [JsonProperty("message")]
        public string? Message { get; set; }
    }

    public class QLoaderAppDetailsResponse
    {
        [JsonProperty("id")]
        public string? Id { get; set; }
        
        [JsonProperty("display_name")]
        public string? DisplayName { get; set; }
        
        [JsonProperty("description")]
        public string? Description { get; set; }
        
        [JsonProperty("trailer_url")]
        public string? TrailerUrl { get; set; }
        
        /// <summary>
        /// Rating and version fields are nullable numbers, so an app with no ratings or version
        /// code deserializes without error and leaves them null.
        /// </summary>
        [JsonProperty("quality_rating_aggregate")]
        public float? QualityRatingAggregate { get; set; }
        
        [JsonProperty("rating_count")]
        public int? RatingCount { get; set; }
        
        [JsonProperty("latest_version")]
        public string? LatestVersion { get; set; }
        
        [JsonProperty("latest_version_code")]
        public int? LatestVersionCode { get; set; }
        
        [JsonProperty("url")]
        public string? Url { get; set; }
    }

    // VRDB Reviews API 响应模型
    public class VRDBReviewsResponse
    {
        [JsonProperty("total")]
        public int? Total { get; set; }
        
        [JsonProperty("reviews")]
        public List<VRDBReview> Reviews { get; set; } = new();
    }

    public class VRDBReview
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";
        
        [JsonProperty("author_display_name")]
        public string? AuthorDisplayName { get; set; }
        
        [JsonProperty("author_alias")]
        public string? AuthorAlias { get; set; }
        
        [JsonProperty("score")]
        public float? Score { get; set; }
        
        [JsonProperty("review_title")]
        public string? ReviewTitle { get; set; }
        
        [JsonProperty("review_description")]
        public string? ReviewDescription { get; set; }
        
        /// <summary>
        /// The date stays a raw string; no parsing or format check happens here.
        /// </summary>
        [JsonProperty("date")]
        public string? Date { get; set; }
        
        [JsonProperty("review_helpful_count")]
        public int? ReviewHelpfulCount { get; set; }
        
        [JsonProperty("language_code")]
        public string? LanguageCode { get; set; }
        
        [JsonProperty("reviewer_start_rating")]
        public float? ReviewerStartRating { get; set; }
    }
}
