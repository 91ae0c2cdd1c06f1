/*
 * Static wrapper that sends every HTTP call through one HttpClient built once in the static
 * constructor. Each method builds a request, adds per-call headers on top of the client's default
 * headers, requires a success status and returns the body text. The generic overloads deserialize
 * that text with Newtonsoft.Json. Transport and status failures are rethrown as a plain Exception
 * with a Chinese prefix and the original as inner exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace QuestCastingTool
{
    /// <summary>
    /// HTTP 请求辅助类 - 统一的网络请求封装
    /// </summary>
    public class HttpHelper
    {
        /// <summary>
        /// One client shared by all calls, so connections are reused and the default headers and
        /// timeout apply to every request.
        /// </summary>
        private static readonly HttpClient _httpClient;
        
        static HttpHelper()
        {
            // Decompresses gzip and deflate bodies transparently, matching the Accept-Encoding
            // header sent below.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            
            // When this limit is hit, SendAsync throws a cancellation exception, which the catch
            // blocks wrap like any other failure.
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "QuestCastingTool/1.0");
            _httpClient.DefaultRequestHeaders.Add("Accept", "application/json, text/plain, */*");
            _httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate");
        }
        
        /// <summary>
        /// GET 请求
        /// </summary>
        public static async Task<string> GetAsync(string url, Dictionary<string, string> headers = null!)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        // The return value is ignored, so a header the collection rejects is
                        // dropped silently; these headers are added alongside the client defaults.
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                
                using var response = await _httpClient.SendAsync(request);
                // A non-2xx status throws here, and the response body is discarded.
                response.EnsureSuccessStatusCode();
                
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                // Keeps the original exception as inner, so the status or network cause stays
                // available.
                throw new Exception($"GET 请求失败: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// POST JSON 请求
        /// </summary>
        public static async Task<string> PostJsonAsync(string url, object data, Dictionary<string, string> headers = null!)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                
                // Property names follow JsonProperty attributes; a LoginRequest becomes
                // {"username":"…","password":"…"}.
                var json = JsonConvert.SerializeObject(data);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                
                using var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();
                
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                throw new Exception($"POST 请求失败: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// POST Form 请求
        /// </summary>
        public static async Task<string> PostFormAsync(string url, Dictionary<string, string> formData, Dictionary<string, string> headers = null!)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                // Encodes pairs as key=value&key2=value2; a null dictionary throws inside the try
                // and is wrapped like other failures.
                request.Content = new FormUrlEncodedContent(formData);
                
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                
                using var response = await _httpClient.SendAsync(request);
                response.EnsureSuccessStatusCode();
                
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                throw new Exception($"POST 表单请求失败: {ex.Message}", ex);
            }
        }
        
        /// <summary>
        /// GET 并反序列化 JSON
        /// </summary>
        public static async Task<T?> GetJsonAsync<T>(string url, Dictionary<string, string> headers = null!)
        {
            var json = await GetAsync(url, headers);
            // A body of "null" deserializes to null and is turned into an exception, so success
            // never yields null. This exception, and malformed-JSON errors, are not wrapped with
            // the GET prefix.
            return JsonConvert.DeserializeObject<T>(json) ?? throw new Exception("JSON 反序列化失败");
        }
        
        /// <summary>
        /// POST JSON 并反序列化响应
        /// </summary>
        public static async Task<T?> PostJsonAsync<T>(string url, object data, Dictionary<string, string> headers = null!)
        {
            var json = await PostJsonAsync(url, data, headers);
            return JsonConvert.DeserializeObject<T>(json) ?? throw new Exception("JSON 反序列化失败");
        }
    }
}
