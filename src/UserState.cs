/*
 * Plain data classes for a logged-in user. UserState holds the session fields, and LoginData nests
 * the fuller profile with level, VIP and statistics objects. They contain no logic, and every
 * property is a settable auto-property that deserialization can fill.
 */
using System;

namespace QuestCastingTool
{
    /// <summary>
    /// 登录状态，由 UserStateManager 保存为 JSON 文件
    /// </summary>
    public class UserState
    {
        public bool IsLoggedIn { get; set; }
        public string Token { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Avatar { get; set; }
        public string CurrentDomain { get; set; }
        /// <summary>
        /// Nullable, so a state without a recorded login time holds null.
        /// </summary>
        public DateTime? LoginTime { get; set; }
        public LoginData LoginData { get; set; }
    }

    /// <summary>
    /// 登录用户资料
    /// </summary>
    public class LoginData
    {
        public string Token { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string NiceName { get; set; }
        public string Avatar { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// Null when the profile carries no level data.
        /// </summary>
        public UserLevel Level { get; set; }
        public string Credit { get; set; }
        public ExtendData ExtendData { get; set; }
    }

    /// <summary>
    /// 用户等级与VIP
    /// </summary>
    public class UserLevel
    {
        public UserLevelDetail Lv { get; set; }
        public VipDetail Vip { get; set; }
    }

    public class UserLevelDetail
    {
        public string Name { get; set; }
        public string Color { get; set; }
    }

    public class VipDetail
    {
        public string Lv { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public string Time { get; set; }
    }

    /// <summary>
    /// 用户统计数据
    /// </summary>
    public class ExtendData
    {
        public string Popularity { get; set; }
        /// <summary>
        /// Following and Followers are nullable ints while the other counts are strings, so these
        /// two hold null when a value is absent.
        /// </summary>
        public int? Following { get; set; }
        public int? Followers { get; set; }
        public string PostCount { get; set; }
        public string CommentCount { get; set; }
        public string RegistrationDate { get; set; }
    }
}
