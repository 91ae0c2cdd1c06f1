/*
 * Supplies icons for VR apps keyed by package name, in a cache-first, then placeholder, then
 * background-download flow. LoadIconAsync returns a PNG from the local cache when one loads;
 * otherwise it returns the bundled default icon, or null, at once and starts a background task.
 * That task tries candidate remote URLs in order, saves the first image that decodes to the cache
 * and hands it to the optional callback, so later calls for the same package take the cache path.
 * OptimizeAppName separately trims display names at an arrow character.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;

namespace QuestCastingTool
{
    public class VrAppIconLoader
    {
        /// <summary>
        /// Each candidate URL waits at most 10 seconds before the next one is tried.
        /// </summary>
        private static readonly HttpClient _httpClient;
        private static readonly string _cacheDir;

        static VrAppIconLoader()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            // The cache folder sits beside the executable and is created once at type
            // initialization; CreateDirectory does nothing if it already exists.
            _cacheDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache", "vr_icons");
            Directory.CreateDirectory(_cacheDir);
        }

        public static async Task<BitmapImage> LoadIconAsync(string packageName, Action<BitmapImage> onCloudIconLoaded = null)
        {
            var cachedPath = GetCachedIconPath(packageName);
            
            if (File.Exists(cachedPath))
            {
                try
                {
                    var cachedIcon = LoadBitmapFromFile(cachedPath);
                    if (cachedIcon != null)
                        return cachedIcon;
                }
                catch { }
            }

            // Also reached when a cached file exists but fails to decode. The download is not
            // awaited and the callback runs on a thread-pool thread, not the UI thread; the images
            // are frozen so they can cross threads, but callers updating WPF controls from the
            // callback need to dispatch to the UI thread.
            _ = Task.Run(async () =>
            {
                var cloudIcon = await DownloadCloudIconAsync(packageName);
                if (cloudIcon != null)
                {
                    onCloudIconLoaded?.Invoke(cloudIcon);
                }
            });

            // May be null when the bundled asset is missing or unreadable.
            return CreateDefaultIcon();
        }

        private static async Task<BitmapImage> DownloadCloudIconAsync(string packageName)
        {
            // Candidates are tried in order and the first image that decodes wins; every failure
            // is swallowed, and null means all candidates failed.
            var urls = GetCloudIconUrls(packageName);
            
            foreach (var url in urls)
            {
                try
                {
                    BitmapImage icon = null;
                    
                    // The META_API: prefix marks the last candidate, which is resolved through a
                    // JSON metadata lookup instead of a direct image fetch.
                    if (url.StartsWith("META_API:"))
                    {
                        icon = await LoadFromMetaMetadataAsync(url.Substring("META_API:".Length));
                    }
                    else
                    {
                        icon = await DownloadBitmapFromUrlAsync(url);
                    }

                    if (icon != null)
                    {
                        // Cached before returning so the next LoadIconAsync call for this package
                        // takes the cache path.
                        SaveIconToCache(icon, packageName);
                        return icon;
                    }
                }
                catch (Exception) { }
            }

            return null;
        }

        private static string[] GetCloudIconUrls(string packageName)
        {
            var urls = new System.Collections.Generic.List<string>();

            urls.Add($"https://icons.example/video/{packageName}.jpg");

            // Fallback URLs drop trailing segments but keep at least three: e.g. "a.b.c.d.e" adds
            // a.b.c.d, then a.b.c, after the full name, while a three-segment name adds none
            // because i starts at 2, below 3.
            var parts = packageName.Split('.');
            if (parts.Length >= 3)
            {
                for (int i = parts.Length - 1; i >= 3; i--)
                {
                    var subPkg = string.Join(".", parts.Take(i));
                    urls.Add($"https://icons.example/video/{subPkg}.jpg");
                }
            }

            // Queued last, after all direct image URLs.
            urls.Add($"META_API:{packageName}");

            return urls.ToArray();
        }

        private static async Task<BitmapImage> LoadFromMetaMetadataAsync(string packageName)
        {
            try
            {
                var apiUrl = $"https://raw.githubusercontent.com/threethan/MetaMetadata/main/data/common/{packageName}.json";
                var json = await _httpClient.GetStringAsync(apiUrl);
                var data = JObject.Parse(json);
                // Prefers the landscape image and falls back to icon; a missing key gives null,
                // and an HTTP error status makes GetStringAsync throw, which also ends in null.
                var iconUrl = data["landscape"]?.ToString() ?? data["icon"]?.ToString();
                
                if (!string.IsNullOrEmpty(iconUrl))
                {
                    return await DownloadBitmapFromUrlAsync(iconUrl);
                }
            }
            catch (Exception) { }

            return null;
        }

        private static async Task<BitmapImage> DownloadBitmapFromUrlAsync(string url)
        {
            try
            {
                var bytes = await _httpClient.GetByteArrayAsync(url);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream is not
                // needed afterward, and Freeze makes the bitmap usable from other threads, such as
                // the UI thread receiving the callback.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(bytes);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }

        private static void SaveIconToCache(BitmapImage icon, string packageName)
        {
            try
            {
                var cachedPath = GetCachedIconPath(packageName);
                // Re-encodes whatever format was downloaded (e.g. JPEG) as PNG to match the .png
                // cache name.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(icon));
                
                // FileMode.Create overwrites an existing cached file.
                using (var fileStream = new FileStream(cachedPath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
            }
            catch (Exception) { }
        }

        private static BitmapImage LoadBitmapFromFile(string path)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the file fully at EndInit and releases it, so the cache file is not
                // held open and can later be overwritten.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }

        private static BitmapImage CreateDefaultIcon()
        {
            // Bundled placeholder beside the executable; LoadBitmapFromFile already returns null
            // on error, so a missing or bad asset gives null.
            var defaultIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "drawable", "ic_vr.png");
            
            if (File.Exists(defaultIconPath))
            {
                try
                {
                    return LoadBitmapFromFile(defaultIconPath);
                }
                catch { }
            }

            return null;
        }

        private static string GetCachedIconPath(string packageName)
        {
            // The package name is used as the file name exactly as given.
            return Path.Combine(_cacheDir, $"{packageName}.png");
        }

        public static string OptimizeAppName(string originalName)
        {
            if (string.IsNullOrEmpty(originalName))
            {
                return originalName;
            }

            // Keeps the text before the first arrow, trimmed; e.g. "Beat Game → beta" becomes
            // "Beat Game". A name with an arrow at index 0, or with no arrow, is returned
            // unchanged.
            var arrowIndex = originalName.IndexOf("→", StringComparison.Ordinal);
            if (arrowIndex > 0)
            {
                return originalName.Substring(0, arrowIndex).Trim();
            }

            return originalName;
        }
    }
}
