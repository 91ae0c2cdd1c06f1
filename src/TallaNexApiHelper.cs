/*
 * Wraps login against a JSON REST service whose routes sit under /wp-json on a switchable domain.
 * LoginAsync posts the credentials and never throws: it returns a LoginResponse that carries
 * either the token-bearing Data or a Code and Message describing the failure. ValidateTokenAsync
 * and GetUserInfoAsync then send that token as a Bearer header and reduce every outcome to
 * true/false or data/null. All instances share one static HttpClient, while the domain is kept per
 * instance, so SwitchDomain affects only requests made later through that same instance.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace QuestCastingTool
{
    public class TallaNexApiHelper
    {
        /// <summary>
        /// Shared by all instances and configured once in the static constructor; the Authorization
        /// header is set on each request message rather than on these shared defaults.
        /// </summary>
        private static readonly HttpClient _httpClient;
        private string _currentDomain = "portal.example";

        static TallaNexApiHelper()
        {
            // Automatic gzip/deflate decompression means ReadAsStringAsync receives plain JSON
            // text.
            _httpClient = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                          System.Net.DecompressionMethods.Deflate
            });
            // A request running past 30 seconds is canceled with TaskCanceledException, which is
            // not an HttpRequestException, so LoginAsync handles it in its general catch and the
            // other methods in their bare catch.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "QuestCastingTool/1.0");
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        private string BaseUrl => $"https://www.{_currentDomain}/wp-json";

        public void SwitchDomain(string domain)
        {
            _currentDomain = domain;
        }

        public async Task<LoginResponse> LoginAsync(string username, string password)
        {
            try
            {
                var url = $"{BaseUrl}/jwt-auth/v1/token";

                var req = new LoginRequest
                {
                    Username = username,
                    Password = password
                };

                var json = JsonConvert.SerializeObject(req);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(url, content);

                // The body is read before the status check because both branches parse it.
                var result = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(result);
                    // A 2xx reply counts as success only when it parses and carries a non-empty
                    // Data.Token; otherwise Code -1 with a format-error message is returned.
                    if (loginResponse != null && loginResponse.Data != null && !string.IsNullOrEmpty(loginResponse.Data.Token))
                    {
                        return loginResponse;
                    }

                    return new LoginResponse
                    {
                        Code = -1,
                        Message = "登陆失败：返回数据格式错误"
                    };
                }
                else
                {
                    try
                    {
                        // On a non-2xx status the server's own JSON error is returned as-is when
                        // it parses; a null result (e.g. empty body) falls back to the HTTP status
                        // code, and unparseable text such as an HTML error page throws into the
                        // catch and is echoed into Message.
                        var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(result);
                        if (loginResponse == null)
                        {
                            loginResponse = new LoginResponse();
                            loginResponse.Code = (int)response.StatusCode;
                            loginResponse.Message = $"登陆失败：HTTP {response.StatusCode}";
                        }
                        return loginResponse;
                    }
                    catch
                    {
                        return new LoginResponse
                        {
                            Code = (int)response.StatusCode,
                            Message = $"登陆失败：{result}"
                        };
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // Code -1 marks failures that have no HTTP status: connection errors here,
                // timeouts and other exceptions in the next handler.
                return new LoginResponse
                {
                    Code = -1,
                    Message = $"网络错误：{ex.Message}"
                };
            }
            catch (Exception ex)
            {
                return new LoginResponse
                {
                    Code = -1,
                    Message = $"登陆失败：{ex.Message}"
                };
            }
        }

        public async Task<bool> ValidateTokenAsync(string token)
        {
            try
            {
                var url = $"{BaseUrl}/jwt-auth/v1/token/validate";
                // A POST with no body; any non-2xx status or exception, timeout included, yields
                // false, so a rejected token and a network failure look the same to callers.
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("Authorization", $"Bearer {token}");

                var response = await _httpClient.SendAsync(request);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        public async Task<LoginData> GetUserInfoAsync(string token)
        {
            try
            {
                var url = $"{BaseUrl}/wp/v2/users/me";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Authorization", $"Bearer {token}");

                var response = await _httpClient.SendAsync(request);
                // Returns null for any non-2xx status or exception; a 2xx body is deserialized
                // directly into LoginData, the same type as the login reply's Data.
                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<LoginData>(result);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
