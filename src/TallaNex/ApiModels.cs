/*
 * Plain data classes that Newtonsoft.Json fills from the site's JSON replies, with each property
 * bound to its wire key by JsonProperty. LoginResponse carries the token and profile fields and
 * nests UserLevel (which holds VipInfo) and UserExtendData. UserInfoResponse wraps UserData, and
 * FavoriteStatusResponse holds a single flag. Non-nullable strings start as empty strings, so a
 * key missing from the reply leaves "" rather than null.
 */
using Newtonsoft.Json;

namespace QuestCastingTool.TallaNex
{
    /// <summary>
    /// 登录响应
    /// </summary>
    public class LoginResponse
    {
        [JsonProperty("token")]
        public string Token { get; set; } = "";
        
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        
        [JsonProperty("id")]
        public string Id { get; set; } = "";
        
        /// <summary>
        /// The "lv" key holds an object with vip and lv parts, not a number. Inside it, VipInfo
        /// keeps its own level as a string.
        /// </summary>
        [JsonProperty("lv")]
        public UserLevel? Lv { get; set; }
        
        [JsonProperty("avatar")]
        public string Avatar { get; set; } = "";
        
        [JsonProperty("credit")]
        public string? Credit { get; set; }
        
        [JsonProperty("ExtendData")]
        public UserExtendData? ExtendData { get; set; }
        
        [JsonProperty("following")]
        public int? Following { get; set; }
        
        [JsonProperty("followers")]
        public int? Followers { get; set; }
        
        /// <summary>
        /// Post and comment counts are bound to strings, while following and followers are nullable
        /// ints. The same four counts also appear under ExtendData, where following and followers
        /// use capitalised keys.
        /// </summary>
        [JsonProperty("post_count")]
        public string? PostCount { get; set; }
        
        [JsonProperty("comment_count")]
        public string? CommentCount { get; set; }
    }

    /// <summary>
    /// 用户扩展数据
    /// </summary>
    public class UserExtendData
    {
        [JsonProperty("Popularity")]
        public string? Popularity { get; set; }
        
        [JsonProperty("Following")]
        public int? Following { get; set; }
        
        [JsonProperty("Followers")]
        public int? Followers { get; set; }
        
        [JsonProperty("post_count")]
        public string? PostCount { get; set; }
        
        [JsonProperty("comment_count")]
        public string? CommentCount { get; set; }
        
        [JsonProperty("RegistrationDate")]
        public string? RegistrationDate { get; set; }
    }

    /// <summary>
    /// 用户等级信息
    /// </summary>
    public class UserLevel
    {
        [JsonProperty("vip")]
        public VipInfo? Vip { get; set; }
        
        [JsonProperty("lv")]
        public LevelInfo? Level { get; set; }
    }

    /// <summary>
    /// VIP信息
    /// </summary>
    public class VipInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";
        
        [JsonProperty("lv")]
        public string Lv { get; set; } = "";
        
        [JsonProperty("color")]
        public string Color { get; set; } = "";
        
        [JsonProperty("time")]
        public string Time { get; set; } = "";
    }

    /// <summary>
    /// 用户信息响应
    /// </summary>
    public class UserInfoResponse
    {
        [JsonProperty("user_data")]
        public UserData? UserData { get; set; }
    }

    /// <summary>
    /// 收藏状态响应
    /// </summary>
    public class FavoriteStatusResponse
    {
        /// <summary>
        /// A reply without this key leaves false, the same as an explicit false.
        /// </summary>
        [JsonProperty("favorites_isset")]
        public bool FavoritesIsset { get; set; }
    }
}
