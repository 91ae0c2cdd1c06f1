/*
 * Loads images by URL through three levels: an in-memory dictionary, files under the user's
 * application data folder, then an HTTP download. LoadImageAsync tries each level in turn. A disk
 * hit is promoted to memory, and a downloaded image is written to disk in the background and added
 * to memory. Bitmaps are built and frozen on the WPF dispatcher so any thread can use them, which
 * requires Application.Current to exist. The single Instance owns one HttpClient and a semaphore
 * that caps downloads at ten at a time, and failures end as a null result rather than an
 * exception.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Security.Cryptography;
using System.Windows;

namespace QuestCastingTool.Utils
{
    /// <summary>
    /// 图片缓存管理器：支持内存缓存和磁盘缓存，显著提升图片加载性能
    /// </summary>
    public class ImageCacheManager
    {
        private static ImageCacheManager? _instance;
        private static readonly object _lock = new object();
        
        private readonly ConcurrentDictionary<string, BitmapImage> _memoryCache;
        private readonly string _diskCacheDir;
        private readonly HttpClient _httpClient;
        private readonly SemaphoreSlim _semaphore;
        
        // 内存缓存大小限制（最多缓存200张图片）
        private const int MAX_MEMORY_CACHE = 200;
        
        public static ImageCacheManager Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from creating two
                // instances.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new ImageCacheManager();
                        }
                    }
                }
                return _instance;
            }
        }
        
        private ImageCacheManager()
        {
            _memoryCache = new ConcurrentDictionary<string, BitmapImage>();
            
            // 使用 ApplicationData 文件夹存储缓存
            _diskCacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QuestCastingTool",
                "ImageCache"
            );
            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // every start.
            Directory.CreateDirectory(_diskCacheDir);
            
            // A 10-second timeout bounds each request; a timeout throws inside DownloadImageAsync
            // and ends as a null result.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "QuestCastingTool/1.0");
            
            // 限制并发下载数为10
            _semaphore = new SemaphoreSlim(10, 10);
        }
        
        /// <summary>
        /// 异步加载图片（优先从内存缓存 -> 磁盘缓存 -> 网络下载）
        /// </summary>
        public async Task<BitmapImage?> LoadImageAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return null;
            
            try
            {
                // 1. 尝试从内存缓存加载
                if (_memoryCache.TryGetValue(url, out var cachedImage))
                {
                    // A memory hit returns before the semaphore, so cached images never wait
                    // behind downloads.
                    return cachedImage;
                }
                
                // 2. 尝试从磁盘缓存加载
                var diskImage = await LoadFromDiskCacheAsync(url);
                if (diskImage != null)
                {
                    AddToMemoryCache(url, diskImage);
                    return diskImage;
                }
                
                // 3. 从网络下载（限制并发）
                await _semaphore.WaitAsync();
                try
                {
                    // Only this network step holds a semaphore slot; an eleventh concurrent
                    // download waits until one of the ten finishes.
                    var networkImage = await DownloadImageAsync(url);
                    // On success the disk write below is not awaited, so the image is returned
                    // before the file is written.
                    if (networkImage != null)
                    {
                        // 保存到磁盘和内存缓存
                        _ = SaveToDiskCacheAsync(url, networkImage);
                        AddToMemoryCache(url, networkImage);
                        return networkImage;
                    }
                }
                finally
                {
                    // Released in finally so a throwing download cannot keep one of the ten slots.
                    _semaphore.Release();
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
            
            return null;
        }
        
        /// <summary>
        /// 从磁盘缓存加载图片（在UI线程冻结）
        /// </summary>
        private async Task<BitmapImage?> LoadFromDiskCacheAsync(string url)
        {
            try
            {
                var fileName = GetCacheFileName(url);
                var filePath = Path.Combine(_diskCacheDir, fileName);
                
                // No file means no disk entry for this URL, and the caller moves on to
                // downloading.
                if (!File.Exists(filePath))
                    return null;
                
                // 在后台线程读取文件
                var imageData = await File.ReadAllBytesAsync(filePath);
                
                // 在 UI 线程创建并冻结 BitmapImage
                return await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the bitmap no longer
                    // needs the MemoryStream afterwards.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = new MemoryStream(imageData);
                    bitmap.EndInit();
                    bitmap.Freeze(); // 冻结，允许跨线程访问
                    return bitmap;
                });
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// 保存图片到磁盘缓存
        /// </summary>
        private async Task SaveToDiskCacheAsync(string url, BitmapImage image)
        {
            try
            {
                var fileName = GetCacheFileName(url);
                var filePath = Path.Combine(_diskCacheDir, fileName);
                
                // 使用 PngBitmapEncoder 保存为 PNG 格式
                var encoder = new PngBitmapEncoder();
                // The decoded bitmap is re-encoded as PNG instead of writing the downloaded bytes.
                encoder.Frames.Add(BitmapFrame.Create(image));
                
                // FileMode.Create overwrites any earlier file for the same URL.
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
                {
                    encoder.Save(fileStream);
                    await fileStream.FlushAsync();
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
        }
        
        /// <summary>
        /// 从网络下载图片
        /// </summary>
        private async Task<BitmapImage?> DownloadImageAsync(string url)
        {
            try
            {
                using var response = await _httpClient.GetAsync(url);
                // A non-success status gives null without reading the body, so nothing is cached
                // for it.
                if (!response.IsSuccessStatusCode)
                    return null;
                
                var imageData = await response.Content.ReadAsByteArrayAsync();
                
                // 在 UI 线程创建并冻结 BitmapImage
                return await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = new MemoryStream(imageData);
                    bitmap.EndInit();
                    bitmap.Freeze(); // 冻结，允许跨线程访问
                    return bitmap;
                });
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// 添加到内存缓存（带大小限制）
        /// </summary>
        private void AddToMemoryCache(string url, BitmapImage image)
        {
            // 如果缓存已满，清理一部分旧缓存
            if (_memoryCache.Count >= MAX_MEMORY_CACHE)
            {
                // Once 200 entries are held, up to 100 keys are removed in the dictionary's
                // enumeration order, which is not necessarily the oldest. Example: at 200 entries,
                // 100 go and the new image makes 101.
                var keysToRemove = new System.Collections.Generic.List<string>();
                var countToRemove = 100;
                foreach (var key in _memoryCache.Keys)
                {
                    if (keysToRemove.Count >= countToRemove)
                        break;
                    keysToRemove.Add(key);
                }
                
                foreach (var key in keysToRemove)
                {
                    _memoryCache.TryRemove(key, out _);
                }
            }
            
            // TryAdd keeps the existing entry if another call has already stored the same URL.
            _memoryCache.TryAdd(url, image);
        }
        
        /// <summary>
        /// 根据URL生成缓存文件名（MD5哈希）
        /// </summary>
        private string GetCacheFileName(string url)
        {
            using (var md5 = MD5.Create())
            {
                // The name is the lowercase MD5 of the URL's UTF-8 bytes, 32 hex characters, so
                // any URL maps to a valid name of fixed length.
                var hash = md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(url));
                var hashString = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                return $"{hashString}.jpg";
            }
        }
        
        /// <summary>
        /// 清理过期的磁盘缓存（超过指定天数）
        /// </summary>
        public void CleanOldDiskCache(int daysToKeep = 7)
        {
            try
            {
                var files = Directory.GetFiles(_diskCacheDir);
                // Files whose last access time is earlier than now minus daysToKeep are deleted;
                // with the default 7, a file last read 8 days ago is removed.
                var cutoffDate = DateTime.Now.AddDays(-daysToKeep);
                var deletedCount = 0;
                
                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    if (fileInfo.LastAccessTime < cutoffDate)
                    {
                        File.Delete(file);
                        deletedCount++;
                    }
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
        }
    }
}
