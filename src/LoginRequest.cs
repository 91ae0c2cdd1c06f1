/*
 * Login request and response shapes, mapped to lowercase JSON keys through JsonProperty so
 * PostJsonAsync can send and parse them.
 */
using Newtonsoft.Json;

namespace QuestCastingTool
{
    /// <summary>
    /// 登录请求
    /// </summary>
    public class LoginRequest
    {
        [JsonProperty("username")]
        public string Username { get; set; } = string.Empty;

        [JsonProperty("password")]
        public string Password { get; set; } = string.Empty;
    }

    /// <summary>
    /// 登录响应
    /// </summary>
    public class LoginResponse
    {
        /// <summary>
        /// A missing "code" key deserializes to 0.
        /// </summary>
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string? Message { get; set; }

        [JsonProperty("data")]
        public LoginData? Data { get; set; }
    }

}
