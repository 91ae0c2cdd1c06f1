/*
 * Wraps the site's REST endpoints and two outside JSON services behind static async methods. All
 * of them share one HttpClient with a 30-second timeout and a mutable domain that is read on every
 * call, so SwitchDomain redirects every later request to the site. A session starts with Login,
 * whose token is then sent as a Bearer header by the user-info, favorite and download-link
 * methods. Some methods throw, with messages built by ParseErrorMessage, and GetUserInfo,
 * ToggleFavorite, GetUserFavorites and GetDownloadUrl turn a 401 into TokenExpiredException. The
 * rest swallow errors and return false, null or empty results. Article lists arrive as HTML handed
 * to HtmlParser, while ParseArticleContent scrapes update notes, an intro, and video and image
 * URLs from a single post.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using Newtonsoft.Json;
using QuestCastingTool.Utils;
using QuestCastingTool.Helpers;
using HtmlAgilityPack;

namespace QuestCastingTool.TallaNex
{
    /// <summary>
    /// Holds no instance state: every member is static and shares the two fields below, so callers
    /// use the type directly.
    /// </summary>
    public class TallaNexApiClient
    {
        private static string _currentDomain = "questhub.example"; // 默认域名
        /// <summary>
        /// One client is reused by every request in the process, so connections are pooled. It is
        /// created once, in the static constructor.
        /// </summary>
        private static readonly HttpClient _httpClient;
        
        // 动态构建BaseUrl
        private static string BaseUrl => $"https://www.{_currentDomain}";
        
        static TallaNexApiClient()
        {
            // 配置HttpClient
            _httpClient = new HttpClient();
            // Requests without their own cancellation fail after 30 seconds. The timeout surfaces
            // as a TaskCanceledException, not an HttpRequestException.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }
        
        /// <summary>
        /// 切换域名
        /// </summary>
        /// <param name="domain">域名</param>
        public static void SwitchDomain(string domain)
        {
            // No check or normalisation is done. The new host takes effect on the next request
            // because BaseUrl and GetPackageNameByPostId read the field anew each time.
            _currentDomain = domain;
        }

        /// <summary>
        /// 登录
        /// </summary>
        public static async Task<LoginResponse> Login(string username, string password)
        {
            // Returns the parsed reply whose Token the other methods expect. Unlike the token
            // methods, a 401 here goes through ParseErrorMessage like any other failure.
            try
            {
                // Credentials are sent form-encoded, so FormUrlEncodedContent percent-escapes
                // special characters in them.
                var formData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("username", username),
                    new KeyValuePair<string, string>("password", password)
                });

                var response = await _httpClient.PostAsync($"{BaseUrl}/wp-json/jwt-auth/v1/token", formData);
                // The body is read before the status check so that ParseErrorMessage can use the
                // server's own message on failure.
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    var errorMsg = ParseErrorMessage(responseContent, (int)response.StatusCode);
                    throw new Exception($"登录失败: {errorMsg}");
                }

                var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(responseContent);
                // A body of literal null deserializes to null, and that case is turned into an
                // exception here.
                return loginResponse ?? throw new Exception("登录响应解析失败");
            }
            catch (HttpRequestException ex)
            {
                // Only transport failures land here. A timeout is caught by the general clause
                // below instead.
                throw new Exception($"网络连接失败: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                // This clause also catches the exceptions thrown inside the try. A rejected login
                // therefore reaches the caller with both prefixes, for example "登录异常: 登录失败:
                // <server message>".
                throw new Exception($"登录异常: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取用户信息
        /// </summary>
        public static async Task<UserInfoResponse> GetUserInfo(string token)
        {
            // Uses the same endpoint as ValidateToken but throws on failure instead of returning a
            // flag. The call is a POST with no body; only the Bearer header identifies the user.
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/wp-json/b2/v1/getUserInfo");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // 检查是否是Token过期
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // A 401 gets its own exception type so callers can tell an expired session
                        // from other failures and ask for a new login.
                        throw new TokenExpiredException("登录已过期，请重新登录");
                    }

                    var errorMsg = ParseErrorMessage(responseContent, (int)response.StatusCode);
                    throw new Exception($"获取用户信息失败: {errorMsg}");
                }

                var userInfoResponse = JsonConvert.DeserializeObject<UserInfoResponse>(responseContent);
                return userInfoResponse ?? throw new Exception("用户信息解析失败");
            }
            catch (TokenExpiredException)
            {
                // 重新抛出Token过期异常
                throw;
            }
            catch (Exception ex)
            {
                // Other errors are wrapped once more with this prefix. That includes the non-401
                // status error and the null-parse error thrown above, so their messages nest two
                // prefixes.
                throw new Exception($"获取用户信息异常: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 验证Token是否有效（用于定期检查）
        /// </summary>
        public static async Task<bool> ValidateToken(string token)
        {
            // A null or empty token counts as invalid without making a network call.
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/wp-json/b2/v1/getUserInfo");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // 使用非常短的超时时间，避免阻塞
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                // The 5-second token cancels this call only, independently of the client's
                // 30-second limit. If it fires, the resulting exception goes to the catch below,
                // and the token is reported as still valid.
                var response = await _httpClient.SendAsync(request, cts.Token);

                // 401表示Token无效或已过期
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    return false;
                }

                // 其他错误也认为Token可能有问题
                return response.IsSuccessStatusCode;
            }
            catch
            {
                // 网络错误时不强制登出用户，假设Token仍然有效
                return true;
            }
        }

        /// <summary>
        /// 收藏或取消收藏文章
        /// </summary>
        public static async Task<bool> ToggleFavorite(int postId, string token)
        {
            try
            {
                // Only the post id is sent; no desired state goes with it. The id is an int here,
                // unlike the string ids of the other post methods.
                var formData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("post_id", postId.ToString())
                });

                var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/wp-json/b2/v1/userFavorites");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = formData;

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // 检查是否是Token过期
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        throw new TokenExpiredException("登录已过期，请重新登录");
                    }

                    var errorMsg = ParseErrorMessage(responseContent, (int)response.StatusCode);
                    throw new Exception($"收藏操作失败: {errorMsg}");
                }

                // API返回 [null, true] 或 [null, false] 表示收藏状态
                // 检查返回内容是否包含 true 或 false
                if (!string.IsNullOrEmpty(responseContent))
                {
                    // This is a plain substring test on the raw body: "[null, true]" gives true
                    // and "[null, false]" gives false. Any other body containing the text true
                    // also gives true.
                    return responseContent.Contains("true");
                }

                // An empty body yields false rather than an error.
                return false;
            }
            catch (TokenExpiredException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Non-401 failures, including the status error thrown above, reach the caller
                // under this prefix.
                throw new Exception($"收藏操作异常: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取文章收藏状态
        /// </summary>
        /// <param name="postId">文章ID</param>
        /// <param name="token">用户token</param>
        /// <returns>是否已收藏</returns>
        public static async Task<bool> GetFavoriteStatus(string postId, string token)
        {
            // This method never throws. Every failed status, including 401, and every exception
            // give false, so false can mean either not favorited or unknown.
            try
            {
                var formData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("post_id", postId)
                });

                var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/wp-json/b2/v1/getPostFavorites");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = formData;

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // Token过期不影响收藏状态检查
                        return false;
                    }
                    return false;
                }

                // API返回 {"favorites_isset": true} 格式
                var result = JsonConvert.DeserializeObject<FavoriteStatusResponse>(responseContent);
                // A body that lacks the key or parses to null also gives false.
                return result?.FavoritesIsset ?? false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DEBUG] 获取收藏状态异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 获取用户收藏列表（从 TallaNex API）
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="userId">用户ID</param>
        /// <param name="token">用户 token</param>
        /// <returns>收藏文章列表</returns>
        public static async Task<ArticleListResult> GetUserFavorites(int page, string userId, string token)
        {
            try
            {
                // The user id, the fixed type "post" and the page number are the only inputs. The
                // page is sent as given, with no lower bound.
                var formData = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "user_id", userId },
                    { "type", "post" },
                    { "paged", page.ToString() }
                });

                var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/wp-json/xmw/v1/getUserFollowData")
                {
                    Content = formData
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        throw new TokenExpiredException("登录已过期，请重新登录");
                    }
                    // Non-401 failures here carry only the status code, not the text
                    // ParseErrorMessage would give.
                    throw new Exception($"GetUserFavorites failed: {response.StatusCode}");
                }

                // The body must be a JSON array. An object body makes this throw, and the outer
                // catch logs it and rethrows.
                var favoritesList = JsonConvert.DeserializeObject<List<FavoriteArticle>>(responseContent);
                
                // An empty or null list still returns a result object, so callers get a non-null
                // list and a page count of 1.
                if (favoritesList == null || favoritesList.Count == 0)
                {
                    return new ArticleListResult
                    {
                        Articles = new List<TallaNexArticle>(),
                        TotalPages = 1
                    };
                }

                // 转换为 TallaNexArticle
                var articles = new List<TallaNexArticle>();
                // Each entry is converted inside its own try, so one malformed entry is skipped
                // without losing the rest of the page.
                foreach (var fav in favoritesList)
                {
                    try
                    {
                        // Entries are flagged IsFavorite without asking the server about each
                        // post. A missing title, thumb or link falls back to an empty string.
                        var article = new TallaNexArticle
                        {
                            Id = fav.Id,
                            Title = fav.Title?.Name ?? "",
                            ThumbnailUrl = fav.Thumb ?? "",
                            Link = fav.Title?.Link ?? "",
                            IsFavorite = true
                        };

                        // 解析标签和分类
                        if (fav.Data?.Meta != null)
                        {
                            // Meta embedded in the list entry is preferred; only when it is absent
                            // is a separate request made below.
                            var meta = fav.Data.Meta;
                            
                            // Tags
                            if (meta.Tags != null && meta.Tags.Count > 0)
                            {
                                // Tags and categories are reduced to their names. A missing or
                                // empty collection leaves those properties as they were.
                                article.Tags = meta.Tags.Select(t => t.Name).ToList();
                            }
                            
                            // Categories
                            if (meta.Cats != null && meta.Cats.Count > 0)
                            {
                                article.Categories = meta.Cats.Select(c => c.Name).ToList();
                            }
                            
                            // Date
                            if (!string.IsNullOrEmpty(meta.DateNormal))
                            {
                                article.Date = meta.DateNormal;
                            }
                        }
                        else
                        {
                            // 如果列表中没有 meta 数据，尝试调用元数据 API 获取
                            try
                            {
                                // This adds one request per entry that lacks meta, awaited one
                                // after another, so a page of 16 such entries costs 16 sequential
                                // calls. GetArticleMeta signals failure by returning a new
                                // ArticleMetaResponse rather than throwing.
                                var meta = await GetArticleMeta(article.Id);
                                if (meta != null)
                                {
                                    // Tags
                                    if (meta.Tags != null && meta.Tags.Count > 0)
                                    {
                                        article.Tags = meta.Tags.Select(t => t.Name).ToList();
                                    }
                                    
                                    // Categories
                                    if (meta.Cats != null && meta.Cats.Count > 0)
                                    {
                                        article.Categories = meta.Cats.Select(c => c.Name).ToList();
                                    }
                                    
                                    // Date
                                    if (!string.IsNullOrEmpty(meta.DateNormal))
                                    {
                                        article.Date = meta.DateNormal;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Diagnostics.Debug.WriteLine($"[DEBUG] 获取文章元数据失败 (ID: {article.Id}): {ex.Message}");
                                // 继续处理下一篇文章，不抛出异常
                            }
                        }

                        // Only entries built without error are added. The page-count rule below
                        // uses the raw list size, so a skipped entry still counts toward a full
                        // page of 16.
                        articles.Add(article);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[DEBUG] 解析收藏文章失败: {ex.Message}");
                        // 继续处理下一篇文章，不抛出异常
                    }
                }

                // 假设每页是16个：接口不返回总数，满页说明可能还有下一页
                int totalPages = favoritesList.Count >= 16 ? page + 1 : page;
                
                // TotalPages is worked out from this page alone: a full page of 16 on page 1 gives
                // 2, so the next page can be asked for; a shorter page makes this page the last.
                return new ArticleListResult
                {
                    Articles = articles,
                    TotalPages = totalPages > 0 ? totalPages : 1
                };
            }
            catch (TokenExpiredException)
            {
                // Expired sessions pass through unchanged for the caller to handle.
                throw;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DEBUG] 获取收藏列表异常: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"[DEBUG] 异常堆栈: {ex.StackTrace}");
                // Other errors are rethrown as they are rather than wrapped, after their message
                // and stack trace go to debug output.
                throw;
            }
        }


        /// <summary>
        /// 获取文章列表（支持搜索和排序）
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="sortOrder">排序方式：new=最新上传, week=一周热门, week_down=7日下载榜, total_views=总观看榜, month_rank=下载月榜</param>
        /// <param name="searchKeyword">搜索关键词（可选）</param>
        public static async Task<ArticleListResult> GetArticles(int page = 1, string sortOrder = null, string searchKeyword = null, 
            string downloadTags = null, string experienceTags = null, string typeTags = null, string modeTags = null, string languageTags = null)
        {
            try
            {
                // Requests 16 posts per call, the same page size GetUserFavorites assumes. The
                // page is sent under both post_paged and paged, a null sortOrder becomes "new",
                // and the category is fixed to 1 on every request.
                var parameters = new Dictionary<string, string>
                {
                    { "post_type", "post-1" },
                    { "post_row_count", "4" },
                    { "post_count", "16" },
                    { "post_meta[0]", "user" },
                    { "post_meta[1]", "date" },
                    { "post_meta[2]", "des" },
                    { "post_meta[3]", "like" },
                    { "post_meta[4]", "comment" },
                    { "post_meta[5]", "views" },
                    { "post_load_more", "0" },
                    { "post_cat[0]", "1" },
                    { "show_sidebar", "0" },
                    { "no_rows", "false" },
                    { "post_paged", page.ToString() },
                    { "paged", page.ToString() },
                    { "post_order", sortOrder ?? "new" },
                    { "width", "99999" }
                };

                // 添加搜索关键词（如果有）
                if (!string.IsNullOrEmpty(searchKeyword))
                {
                    // Null and empty keywords are both left out, so the server sees no search key
                    // at all.
                    parameters.Add("search", searchKeyword);
                }

                // 添加标签过滤参数（如果有）
                if (!string.IsNullOrEmpty(downloadTags))
                {
                    // Each non-empty tag group is sent under its own fixed index from 1 to 5, and
                    // empty groups are omitted. For example, setting only typeTags sends just
                    // tags[3].
                    parameters.Add("tags[1]", downloadTags);
                }
                if (!string.IsNullOrEmpty(experienceTags))
                {
                    parameters.Add("tags[2]", experienceTags);
                }
                if (!string.IsNullOrEmpty(typeTags))
                {
                    parameters.Add("tags[3]", typeTags);
                }
                if (!string.IsNullOrEmpty(modeTags))
                {
                    parameters.Add("tags[4]", modeTags);
                }
                if (!string.IsNullOrEmpty(languageTags))
                {
                    parameters.Add("tags[5]", languageTags);
                }

                var formData = new FormUrlEncodedContent(parameters);

                // 打印调试信息
                var url = $"{BaseUrl}/wp-json/b2/v1/getPostList";
                
                // Debug.WriteLine calls are dropped from builds without the DEBUG symbol, so none
                // of this logging runs there.
                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles URL: {url}");
                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles Parameters:");
                foreach (var param in parameters)
                {
                    System.Diagnostics.Debug.WriteLine($"          {param.Key} = {param.Value}");
                }
                
                // No Authorization header is added, so this request carries no user identity.
                var response = await _httpClient.PostAsync(url, formData);
                var responseContent = await response.Content.ReadAsStringAsync();
                
                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles Response Status: {response.StatusCode}");

                if (!response.IsSuccessStatusCode)
                {
                    System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles Error Response: {responseContent}");
                    var errorMsg = ParseErrorMessage(responseContent, (int)response.StatusCode);
                    throw new Exception($"获取文章失败: {errorMsg}");
                }

                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles Success Response Length: {responseContent.Length}");
                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles Response Content (first 1000 chars):");
                // Only the first 1000 characters of the body are logged, and 500 of the HTML
                // below; shorter texts are logged whole.
                System.Diagnostics.Debug.WriteLine($"          {(responseContent.Length > 1000 ? responseContent.Substring(0, 1000) : responseContent)}");

                // The reply is JSON whose Data field holds rendered HTML rather than article
                // objects, with Pages and Count alongside it.
                var apiResponse = JsonConvert.DeserializeObject<ArticleListApiResponse>(responseContent);
                if (apiResponse == null)
                {
                    System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles Failed to parse response");
                    throw new Exception("文章列表解析失败");
                }

                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles API Response - Pages: {apiResponse.Pages}, Count: {apiResponse.Count}");
                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles HTML Content Length: {apiResponse.Data.Length}");
                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles HTML Content Preview (first 500 chars):");
                System.Diagnostics.Debug.WriteLine($"          {(apiResponse.Data.Length > 500 ? apiResponse.Data.Substring(0, 500) : apiResponse.Data)}");

                // 解析HTML内容获取文章列表
                var articles = HtmlParser.ParseArticlesFromHtml(apiResponse.Data);

                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles Parsed Articles Count: {articles.Count}");
                foreach (var article in articles)
                {
                    System.Diagnostics.Debug.WriteLine($"[DEBUG] Article - Id: {article.Id}, Title: {article.Title}, ThumbnailUrl: {article.ThumbnailUrl}");
                }

                // TotalPages comes straight from the server's Pages value, unlike
                // GetUserFavorites, which has to estimate it.
                var result = new ArticleListResult
                {
                    Articles = articles,
                    TotalPages = apiResponse.Pages
                };

                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles Result - TotalPages: {apiResponse.Pages}, ArticlesCount: {articles.Count}");

                return result;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles Exception: {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"[DEBUG] GetArticles StackTrace: {ex.StackTrace}");
                // Every failure, including the status and parse errors thrown above, is wrapped
                // with this prefix, so messages can nest two prefixes.
                throw new Exception($"获取文章异常: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取文章元数据
        /// </summary>
        public static async Task<ArticleMetaResponse> GetArticleMeta(string postId)
        {
            // Sends an anonymous POST. Any failure, whether a status error, a parse error or a
            // network error, gives a fresh ArticleMetaResponse, so callers never see null or an
            // exception from here.
            try
            {
                var formData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("post_id", postId)
                });

                var response = await _httpClient.PostAsync($"{BaseUrl}/wp-json/b2/v1/getPostMeta", formData);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"获取文章元数据失败: {response.StatusCode}");
                }

                var metaResponse = JsonConvert.DeserializeObject<ArticleMetaResponse>(responseContent);
                return metaResponse ?? new ArticleMetaResponse();
            }
            catch
            {
                return new ArticleMetaResponse();
            }
        }

        /// <summary>
        /// 获取下载数据
        /// </summary>
        public static async Task<List<DownloadDataResponse>> GetDownloadData(string postId)
        {
            // All failures collapse to an empty list, so an empty result cannot be told apart from
            // a post that has no download data.
            try
            {
                var formData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("post_id", postId)
                });

                var response = await _httpClient.PostAsync($"{BaseUrl}/wp-json/b2/v1/getDownloadData", formData);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    return new List<DownloadDataResponse>();
                }

                var downloadData = JsonConvert.DeserializeObject<List<DownloadDataResponse>>(responseContent);
                return downloadData ?? new List<DownloadDataResponse>();
            }
            catch
            {
                return new List<DownloadDataResponse>();
            }
        }

        /// <summary>
        /// 获取下载链接（需要登录）
        /// </summary>
        public static async Task<List<DownloadUrlResponse>> GetDownloadUrl(string postId, string token)
        {
            try
            {
                var formData = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("post_id", postId)
                });

                var request = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/wp-json/b2/v1/getPostDownloadUrl");
                // This is the only download call that needs the token; GetDownloadData above is
                // anonymous.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = formData;

                var response = await _httpClient.SendAsync(request);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // 检查是否是Token过期
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        throw new TokenExpiredException("登录已过期，请重新登录");
                    }

                    var errorMsg = ParseErrorMessage(responseContent, (int)response.StatusCode);
                    // The server's message is thrown without a prefix here because the outer catch
                    // adds one.
                    throw new Exception(errorMsg);
                }

                var downloadUrls = JsonConvert.DeserializeObject<List<DownloadUrlResponse>>(responseContent);
                
                // 检查是否有下载权限（服务器返回空数组表示权限不足）
                if (downloadUrls == null || downloadUrls.Count == 0)
                {
                    // This exception goes through the outer catch like the others, so callers see
                    // it under the "获取下载链接失败:" prefix.
                    throw new Exception("无下载权限，请检查是否需要评论或者VIP会员权限");
                }
                
                // 处理每个下载链接，添加URL后缀
                foreach (var downloadUrl in downloadUrls)
                {
                    // Links are rewritten by index within each group's existing list. Each element
                    // is replaced with a copy that keeps the original Name and holds the URL
                    // returned by DownloadUrlAuthenticator.
                    for (int i = 0; i < downloadUrl.Url.Count; i++)
                    {
                        var originalUrl = downloadUrl.Url[i].Url;
                        var authenticatedUrl = DownloadUrlAuthenticator.GetAuthenticatedDownloadUrl(originalUrl);
                        
                        // 创建新的下载链接信息（不可变对象，需要创建新实例）
                        downloadUrl.Url[i] = new DownloadLinkInfo
                        {
                            Name = downloadUrl.Url[i].Name,
                            Url = authenticatedUrl
                        };
                    }
                }
                
                return downloadUrls;
            }
            catch (TokenExpiredException)
            {
                // 重新抛出Token过期异常
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception($"获取下载链接失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 从 Post ID 获取应用包名
        /// </summary>
        /// <param name="postId">TallaNex Post ID</param>
        /// <returns>应用包名，如果失败则返回null</returns>
        public static async Task<string?> GetPackageNameByPostId(string postId)
        {
            try
            {
                // The base address is built the same way as BaseUrl, so SwitchDomain applies here
                // too.
                var baseUrl = $"https://www.{_currentDomain}";
                // The id goes into the query string unescaped, and the call is a plain GET with no
                // token.
                var url = $"{baseUrl}/wp-json/pnm/v1/package?post_id={postId}";
                
                var response = await _httpClient.GetAsync(url);
                var responseContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // 404或其他错误，静默返回null
                    return null;
                }

                var packageResponse = JsonConvert.DeserializeObject<PackageNameResponse>(responseContent);

                // Null is returned unless the reply has Success set to true and a non-empty name.
                // A 404, a false flag and an exception all look the same to the caller.
                if (packageResponse?.Success == true && !string.IsNullOrEmpty(packageResponse.PackageName))
                {
                    return packageResponse.PackageName;
                }

                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DEBUG] 获取包名失败 (Post ID: {postId}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 使用包名从 QLoader API 获取应用详细信息
        /// </summary>
        /// <param name="packageName">应用包名</param>
        /// <returns>应用详细信息，如果失败则返回null</returns>
        public static async Task<QLoaderAppDetailsResponse?> GetAppDetailsByPackageName(string packageName)
        {
            try
            {
                // This call goes to a separate fixed service, not the current domain, so
                // SwitchDomain has no effect on it.
                var url = $"https://appinfo.example/api/v1/oculusgames/{packageName}";
                
                var response = await _httpClient.GetAsync(url);

                // A 404 is logged separately as an unknown package. It and every other failure
                // return null, and so does a body of literal null.
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    System.Diagnostics.Debug.WriteLine($"[DEBUG] 应用未找到: {packageName}");
                    return null;
                }

                if (!response.IsSuccessStatusCode)
                {
                    System.Diagnostics.Debug.WriteLine($"[DEBUG] QLoader API失败 (包名: {packageName}): {response.StatusCode}");
                    return null;
                }

                // The body is read only after both status checks pass.
                var responseContent = await response.Content.ReadAsStringAsync();
                var appDetails = JsonConvert.DeserializeObject<QLoaderAppDetailsResponse>(responseContent);
                return appDetails;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DEBUG] 获取应用详情异常 (包名: {packageName}): {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 获取应用评论列表（从 VRDB JSON API，需要设置请求头）
        /// </summary>
        /// <param name="appId">VRDB App ID</param>
        /// <param name="limit">每页数量</param>
        /// <param name="offset">偏移量</param>
        /// <param name="sortBy">排序方式：helpful=最有用, newest=最新, oldest=最旧, highest=最高评分, lowest=最低评分</param>
        public static async Task<VRDBReviewsResponse?> GetAppReviews(string appId, int limit = 5, int offset = 0, string sortBy = "helpful")
        {
            try
            {
                // 使用 VRDB 评论 API
                var url = $"https://reviews.example/?appId={appId}&limit={limit}&offset={offset}&sortBy={sortBy}";
                
                System.Diagnostics.Debug.WriteLine($"[DEBUG] 请求评论 API URL: {url}");
                
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                // 重要：设置请求头
                request.Headers.Add("User-Agent", "YAAS/1.1.0");
                request.Headers.Add("Accept", "application/json");
                
                System.Diagnostics.Debug.WriteLine($"[DEBUG] 请求头: User-Agent=YAAS/1.1.0, Accept=application/json");
                
                var response = await _httpClient.SendAsync(request);
                
                System.Diagnostics.Debug.WriteLine($"[DEBUG] 响应状态码: {response.StatusCode}");

                if (!response.IsSuccessStatusCode)
                {
                    System.Diagnostics.Debug.WriteLine($"[DEBUG] 评论 API 失败 (App ID: {appId}): {response.StatusCode}");
                    return null;
                }

                var responseContent = await response.Content.ReadAsStringAsync();
                System.Diagnostics.Debug.WriteLine($"[DEBUG] 响应长度: {responseContent.Length} 字符");

                // API 返回的是标准 JSON，使用 Newtonsoft.Json 解析
                var reviewsResponse = JsonConvert.DeserializeObject<VRDBReviewsResponse>(responseContent);
                
                // Null is returned both on failure and when the body deserializes to null, so
                // callers must check for it.
                if (reviewsResponse != null)
                {
                    System.Diagnostics.Debug.WriteLine($"[DEBUG] 成功获取 {reviewsResponse.Reviews?.Count ?? 0} 条评论，总计 {reviewsResponse.Total} 条");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"[DEBUG] 反序列化返回 null");
                }

                return reviewsResponse;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[DEBUG] 获取评论异常 (App ID: {appId}): {ex.Message}");
                System.Diagnostics.Debug.WriteLine($"[DEBUG] 异常堆栈: {ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// 解析文章内容
        /// </summary>
        private static ArticleResult ParseArticleContent(WordPressPostResponse post)
        {
            // All scraping works on content.rendered only. When content is missing, the document
            // is empty, so every step below finds nothing and only the id, title and dates are
            // filled.
            var doc = new HtmlAgilityPack.HtmlDocument();
            // 从 content.rendered 中提取 HTML
            doc.LoadHtml(post.Content?.Rendered ?? "");
            
            // CreateAt and UpdateDate both take post.Date, so the two are always equal here.
            var result = new ArticleResult
            {
                Id = post.Id.ToString(),
                Title = post.Title?.Rendered ?? "",
                Content = post.Content?.Rendered ?? "",
                ArticleDate = new ArticleDates
                {
                    CreateAt = post.Date,
                    UpdateDate = post.Date
                }
            };
            
            // 解析版本更新内容（【】中的内容，以<br>换行拼接）
            var updateDetails = new System.Text.StringBuilder();
            // Paragraphs are walked in document order up to the first one containing 【说明】. That
            // paragraph and everything after it are neither kept nor scanned.
            var allParagraphs = doc.DocumentNode.SelectNodes("//p");
            
            if (allParagraphs != null)
            {
                foreach (var paragraph in allParagraphs)
                {
                    // A paragraph with both brackets goes into the update notes as inner HTML,
                    // links included. It also goes into Paragraphs as plain trimmed text, like
                    // every other non-blank paragraph.
                    var text = paragraph.InnerText.Trim();
                    
                    // 检查是否到达【说明】，如果是则停止解析
                    if (text.Contains("【说明】"))
                    {
                        break;
                    }
                    
                    // 检查是否包含【】
                    if (text.Contains("【") && text.Contains("】"))
                    {
                        // 提取【】中的内容，保留原始格式（包括链接）
                        var innerHtml = paragraph.InnerHtml;
                        
                        // 添加换行符（用<br>）
                        updateDetails.Append(innerHtml).Append("<br><br>");
                    }
                    
                    // 添加到普通段落
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        result.Paragraphs.Add(text);
                    }
                }
            }
            
            // 处理版本更新内容，移除末尾的<br><br>
            var updateContent = updateDetails.ToString();
            // Each kept paragraph is followed by "<br><br>" (8 characters), so trimming one such
            // tail leaves separators only between entries. For example, notes A and B give
            // "A<br><br>B".
            if (updateContent.EndsWith("<br><br>"))
            {
                updateContent = updateContent.Substring(0, updateContent.Length - 8); // 移除最后的<br><br>
            }
            // An empty result is stored as the placeholder "无" rather than as an empty string.
            result.UpdateDetails = string.IsNullOrEmpty(updateContent) ? "无" : updateContent;
            
            // 解析游戏介绍
            var gameIntroContent = new System.Text.StringBuilder();
            // The intro is built only when an h2 whose own text contains 关于这款游戏 is found;
            // otherwise GameIntro is not assigned here.
            var gameIntroHeader = doc.DocumentNode.SelectSingleNode("//h2[contains(text(), '关于这款游戏')]");
            if (gameIntroHeader != null)
            {
                gameIntroContent.Append("<h2>关于这款游戏</h2><br>");
                
                // The walk follows siblings on the same level, so text and whitespace nodes are
                // visited too. Their names are not in the kept list, but their text can still
                // trigger a stop.
                var sibling = gameIntroHeader.NextSibling;
                while (sibling != null)
                {
                    var siblingName = sibling.Name.ToLower();
                    var siblingText = sibling.InnerText.Trim();
                    
                    // 停止条件：遇到图片或视频
                    if (siblingName == "img" || siblingText.Contains("预览视频") || 
                        sibling.GetAttributeValue("class", "").Contains("download"))
                    {
                        // The walk ends at the first image, the first node whose text mentions
                        // 预览视频, or the first node whose class contains "download".
                        break;
                    }
                    
                    // 处理内容（段落、div、标题等）
                    if (siblingName == "p" || siblingName == "div" || 
                        siblingName == "h3" || siblingName == "h4" ||
                        siblingName == "ul" || siblingName == "ol")
                    {
                        // "&nbsp;" and spaces are removed only for the emptiness test; the
                        // appended HTML keeps them.
                        var innerHtml = sibling.InnerHtml.Trim();
                        // 过滤掉空内容和只包含空格的内容
                        if (!string.IsNullOrEmpty(innerHtml) && 
                            !string.IsNullOrEmpty(innerHtml.Replace("&nbsp;", "").Replace(" ", "")))
                        {
                            // Each kept block is followed by one "<br>". A "<p>&nbsp;</p>" block
                            // has inner HTML "&nbsp;", which is empty after stripping, so it adds
                            // nothing.
                            gameIntroContent.Append(innerHtml).Append("<br>");
                        }
                    }
                    
                    sibling = sibling.NextSibling;
                }
                
                // 移除末尾的<br>标签
                var finalIntro = gameIntroContent.ToString();
                if (finalIntro.EndsWith("<br>"))
                {
                    // Four characters are cut, the length of one "<br>". When no block was kept,
                    // the result is just the heading without its trailing break.
                    finalIntro = finalIntro.Substring(0, finalIntro.Length - 4);
                }
                result.GameIntro = finalIntro;
            }
            
            // 解析视频URL：从 div[data-video] 的 data-video 属性中正则提取
            var videoDiv = doc.DocumentNode.SelectSingleNode("//div[contains(@class, 'b2-player')][@data-video]");
            // Only the first player div that carries a data-video attribute is read, and the regex
            // takes only the first "url" value inside it.
            if (videoDiv != null)
            {
                var dataVideo = videoDiv.GetAttributeValue("data-video", "");
                if (!string.IsNullOrEmpty(dataVideo))
                {
                    // 使用正则表达式提取 "url":"xxx"
                    var match = System.Text.RegularExpressions.Regex.Match(dataVideo, @"""url""\s*:\s*""([^""]+)""");
                    if (match.Success)
                    {
                        var videoUrl = match.Groups[1].Value.Replace("\\/", "/");
                        // 补齐协议头
                        if (!videoUrl.StartsWith("http"))
                        {
                            videoUrl = "https://" + videoUrl.TrimStart('/');
                        }
                        result.VideoUrls.Add(videoUrl);
                    }
                }
            }
            
            // 如果没有找到视频，尝试查找 iframe 格式的视频（兼容旧格式）
            if (result.VideoUrls.Count == 0)
            {
                // This fallback also takes only the first matching iframe. A protocol-relative src
                // gets "https:" in front; other forms are kept unchanged.
                var iframeNode = doc.DocumentNode.SelectSingleNode("//iframe[contains(@src, 'player.bilibili.com')]");
                if (iframeNode != null)
                {
                    var src = iframeNode.GetAttributeValue("src", "");
                    if (!string.IsNullOrEmpty(src))
                    {
                        // 补齐协议头
                        if (src.StartsWith("//"))
                        {
                            src = "https:" + src;
                        }
                        result.VideoUrls.Add(src);
                    }
                }
            }
            
            // 解析shot图片：处理完整性和 alignnone 过滤
            var alignNoneImages = doc.DocumentNode.SelectNodes("//img[@class='alignnone']");
            // The XPath compares the whole class attribute, so an image whose class lists
            // "alignnone" together with other classes is not matched here.
            if (alignNoneImages != null)
            {
                foreach (var imgNode in alignNoneImages)
                {
                    var src = imgNode.GetAttributeValue("src", "").Trim();
                    if (!string.IsNullOrEmpty(src))
                    {
                        result.ImageUrls.Add(src);
                    }
                }
            }
            
            // 如果没有带 alignnone 的图片，尝试收集所有图片（过滤掉常见的 logo 和 icon）
            if (result.ImageUrls.Count == 0)
            {
                // This fallback runs only when no alignnone image gave a src. It keeps every src
                // not containing "logo" or "icon", and the test is case-sensitive, so "Logo"
                // passes.
                var allImages = doc.DocumentNode.SelectNodes("//img");
                if (allImages != null)
                {
                    foreach (var imgNode in allImages)
                    {
                        var src = imgNode.GetAttributeValue("src", "").Trim();
                        if (!string.IsNullOrEmpty(src) && !src.Contains("logo") && !src.Contains("icon"))
                        {
                            result.ImageUrls.Add(src);
                        }
                    }
                }
            }
            
            // 设置缩略图（第一张shot图片）
            result.ThumbnailUrl = result.ImageUrls.FirstOrDefault();
            
            // ThumbnailUrl set above is null when no image was collected.
            return result;
        }

        /// <summary>
        /// 从WordPress API获取文章详情
        /// </summary>
        public static async Task<ArticleResult> GetArticleDetails(string articleId)
        {
            // Fetches the post by id through the standard WordPress posts route with an anonymous
            // GET. A non-success status or a null body throws, and every exception is rethrown
            // unchanged, so unlike most methods here no prefix is added.
            try
            {
                // 使用WordPress标准API获取文章详情
                var response = await _httpClient.GetAsync($"{BaseUrl}/wp-json/wp/v2/posts/{articleId}");
                
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"获取文章失败: {response.StatusCode}");
                }
                
                var responseContent = await response.Content.ReadAsStringAsync();
                var post = JsonConvert.DeserializeObject<WordPressPostResponse>(responseContent);
                
                if (post == null)
                {
                    throw new Exception("解析文章数据失败");
                }
                
                return ParseArticleContent(post);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 解析API错误消息（优先使用服务端返回的错误提示，回退到HTTP状态码）
        /// </summary>
        private static string ParseErrorMessage(string errorBody, int statusCode)
        {
            // The body is tried as a JSON object first. An empty body, an array or HTML makes the
            // parse throw and falls through to the status table, where 502 and 503 share a message
            // and unlisted codes such as 418 give the generic text with the number.
            try
            {
                // 尝试解析JSON错误响应
                var errorObj = Newtonsoft.Json.Linq.JObject.Parse(errorBody);
                
                // 标准WordPress错误格式
                var message = errorObj["message"]?.ToString() 
                           ?? errorObj["error"]?.ToString();
                
                // message is preferred over error, and only a non-empty value is used. For
                // example, {"message":"x"} returns "x" whatever the status.
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
            }
            catch
            {
                // JSON解析失败，继续使用状态码
            }
            
            // 回退到友好的HTTP状态码映射
            return statusCode switch
            {
                400 => "请求参数错误",
                401 => "用户名或密码错误",
                403 => "账户被禁用或权限不足",
                404 => "服务不存在",
                429 => "请求过于频繁，请稍后再试",
                500 => "服务器内部错误",
                502 or 503 => "服务器暂时不可用",
                _ => $"请求失败 (错误代码: {statusCode})"
            };
        }
    }

    /// <summary>
    /// Token过期异常
    /// </summary>
    public class TokenExpiredException : Exception
    {
        /// <summary>
        /// Thrown on a 401 by GetUserInfo, ToggleFavorite, GetUserFavorites and GetDownloadUrl,
        /// each of which lets it through its catch blocks unwrapped. It carries only a message and
        /// no inner exception.
        /// </summary>
        public TokenExpiredException(string message) : base(message)
        {
        }
    }
}
