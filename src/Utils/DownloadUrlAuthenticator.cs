/*
 * Adds signing parameters to download links according to their host. GetAuthenticatedDownloadUrl
 * parses the URL and sends it to AddHMACAuth or Get123PanAuthUrl according to its host. Other
 * hosts, and null, empty or unparsable input, come back unchanged. Both signers read their secret
 * from UserStateManager settings on each call and leave a URL alone if it already carries their
 * parameters. They return the original URL on any exception. Signatures depend on the current UTC
 * Unix time, so two calls for the same URL can give different results.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace QuestCastingTool.Utils
{
    /// <summary>
    /// 下载链接认证工具
    /// 为不同的下载链接添加必要的认证参数
    /// </summary>
    public static class DownloadUrlAuthenticator
    {
        // 123雲盘CDN认证参数（签名私钥不写在程序里，从设置 Pan123PrivateKey 读取）
        private const string PAN_123_UID = "YOUR_123PAN_UID";
        /// <summary>
        /// Read from settings on every access, so a changed setting applies to the next URL signed.
        /// </summary>
        private static string PAN_123_KEY => UserStateManager.Instance.GetSetting("Pan123PrivateKey");
        private const string PAN_123_AUTH_KEY = "YOUR_AUTH_KEY";
        
        // HMAC认证参数（签名密钥不写在程序里，从设置 HmacSecretKey 读取）
        private static string HMAC_SECRET_KEY => UserStateManager.Instance.GetSetting("HmacSecretKey");
        
        /// <summary>
        /// 根据URL域名添加相应的认证参数
        /// </summary>
        /// <param name="originalUrl">原始下载链接</param>
        /// <returns>添加了认证参数的链接</returns>
        public static string GetAuthenticatedDownloadUrl(string? originalUrl)
        {
            // Null or empty input is returned as is; the null-forgiving operator only silences the
            // nullable warning, so null can come back to the caller.
            if (string.IsNullOrEmpty(originalUrl))
                return originalUrl!;
            
            try
            {
                var uri = new Uri(originalUrl);
                var host = uri.Host;
                
                // 根据域名判断需要的认证方式
                if (host.EndsWith("files.example"))
                {
                    // 使用HMAC认证
                    return AddHMACAuth(originalUrl, uri, HMAC_SECRET_KEY);
                }
                else if (host.Contains("vip.123pan.cn"))
                {
                    // 使用123雲盘CDN认证
                    return Get123PanAuthUrl(originalUrl, uri, PAN_123_UID, PAN_123_KEY);
                }
                
                // 其他域名直接返回原始链接
                return originalUrl;
            }
            catch (Exception)
            {
                // 解析失败直接返回原始链接
                return originalUrl;
            }
        }
        
        /// <summary>
        /// 添加HMAC认证参数
        /// </summary>
        private static string AddHMACAuth(string url, Uri uri, string secretKey)
        {
            try
            {
                // 解析现有查询参数
                var query = HttpUtility.ParseQueryString(uri.Query);
                
                // 检查是否已包含认证参数
                if (!string.IsNullOrEmpty(query["auth"]) && 
                    !string.IsNullOrEmpty(query["timestamp"]) && 
                    !string.IsNullOrEmpty(query["signature"]))
                {
                    return url;
                }
                
                // 生成HMAC签名
                var path = uri.AbsolutePath;
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The same constant is both sent as the auth parameter and included in the signed
                // text, so the receiver can rebuild the text from the path, timestamp and auth
                // values in the URL.
                var auth = PAN_123_AUTH_KEY;
                // Example: path /a/b.zip, timestamp T and auth A give the text /a/b.zip-T-A, which
                // is then signed with the secret key.
                var signatureBase = $"{path}-{timestamp}-{auth}";
                var signature = HmacSHA256(signatureBase, secretKey);
                
                // 添加认证参数
                var uriBuilder = new UriBuilder(uri);
                // Parsing the builder's query keeps any parameters already present; assigning by
                // name replaces an existing value instead of adding a second one.
                var queryParams = HttpUtility.ParseQueryString(uriBuilder.Query);
                queryParams["auth"] = auth;
                queryParams["timestamp"] = timestamp.ToString();
                queryParams["signature"] = signature;
                
                uriBuilder.Query = queryParams.ToString();
                return uriBuilder.ToString();
            }
            catch (Exception)
            {
                return url;
            }
        }
        
        /// <summary>
        /// 生成123雲盘CDN认证URL
        /// </summary>
        private static string Get123PanAuthUrl(string url, Uri uri, string uid, string privateKey)
        {
            try
            {
                // 解析现有查询参数
                var existingQuery = HttpUtility.ParseQueryString(uri.Query);
                
                // 检查是否已包含认证参数
                if (!string.IsNullOrEmpty(existingQuery["auth_key"]))
                {
                    return url;
                }
                
                // 计算签名
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600 * 12; // 12小时有效期
                // The timestamp above is an expiry 43200 seconds after now, not the signing time.
                // The random number runs from 0 to 99999, so two links for the same path in the
                // same second usually differ.
                var rand = RandomNumberGenerator.GetInt32(100000);
                // The path is decoded before signing, so a %20 in the URL is signed as a space.
                var path = Uri.UnescapeDataString(uri.AbsolutePath);
                var signStr = $"{path}-{timestamp}-{rand}-{uid}-{privateKey}";
                var hashValue = MD5Hash(signStr);
                
                // The private key goes into the hash but is never sent; the receiver recomputes
                // the MD5 from the listed fields and its own key. Example: timestamp T, rand 42
                // and uid U give T-42-U followed by a dash and 32 hex digits.
                var authKey = $"{timestamp}-{rand}-{uid}-{hashValue}";
                
                // 添加认证参数
                var uriBuilder = new UriBuilder(uri);
                var queryParams = HttpUtility.ParseQueryString(uriBuilder.Query);
                queryParams["auth_key"] = authKey;
                uriBuilder.Query = queryParams.ToString();
                
                return uriBuilder.ToString();
            }
            catch (Exception)
            {
                return url;
            }
        }
        
        /// <summary>
        /// HMAC SHA256签名
        /// </summary>
        private static string HmacSHA256(string input, string key)
        {
            var keyBytes = Encoding.UTF8.GetBytes(key);
            var inputBytes = Encoding.UTF8.GetBytes(input);
            
            using (var hmac = new HMACSHA256(keyBytes))
            {
                var hash = hmac.ComputeHash(inputBytes);
                // BitConverter gives pairs like AB-CD; removing the dashes and lowercasing yields
                // 64 lowercase hex characters for the 32-byte hash.
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }
        
        /// <summary>
        /// MD5哈希
        /// </summary>
        private static string MD5Hash(string input)
        {
            using (var md5 = MD5.Create())
            {
                var inputBytes = Encoding.UTF8.GetBytes(input);
                var hashBytes = md5.ComputeHash(inputBytes);
                // Same hex form as HmacSHA256, giving 32 characters for the 16-byte MD5 digest.
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            }
        }
    }
}
