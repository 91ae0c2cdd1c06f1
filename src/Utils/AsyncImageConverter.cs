/*
 * Turns a URL string from a binding into a BitmapImage without waiting on the load inside the
 * binding call. Convert returns a stored result at once. Otherwise it marks the URL as in
 * progress, starts LoadImageAsync without awaiting it and returns null, so the first pass shows
 * nothing. Both static maps are shared by every instance: a URL stays in _loadingUrls only while
 * its load runs and then moves to _loadedImages. A failed load is stored there as null and stays
 * until ClearCache.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Data;
using System.Threading.Tasks;
using System.Globalization;
using System.Collections.Generic;

namespace QuestCastingTool.Utils
{
    /// <summary>
    /// 异步图片转换器 - 使用URL缓存和防重复加载机制
    /// </summary>
    public class AsyncImageConverter : IValueConverter
    {
        /// <summary>
        /// Keyed by URL; a null value records a failed load, so later calls for that URL return
        /// null without retrying.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapImage?> _loadedImages = new();
        private static readonly ConcurrentDictionary<string, bool> _loadingUrls = new();
        
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not string url || string.IsNullOrWhiteSpace(url))
                return null;
            
            // 先检查缓存
            if (_loadedImages.TryGetValue(url, out var cachedImage))
            {
                return cachedImage;
            }
            
            // 防止重复加载同一URL
            if (_loadingUrls.ContainsKey(url))
            {
                return null;
            }
            
            _loadingUrls.TryAdd(url, true);
            
            // 异步加载（Fire-and-Forget）
            _ = LoadImageAsync(url);
            
            return null; // 占位符
        }
        
        private async Task LoadImageAsync(string url)
        {
            try
            {
                var image = await ImageCacheManager.Instance.LoadImageAsync(url);
                _loadedImages.TryAdd(url, image);
                _loadingUrls.TryRemove(url, out _);
            }
            catch (Exception)
            {
                _loadedImages.TryAdd(url, null);
                _loadingUrls.TryRemove(url, out _);
            }
        }
        
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// 清除所有已加载的图片缓存
        /// </summary>
        public static void ClearCache()
        {
            // Clearing both maps lets every URL be loaded again, including ones that failed
            // before.
            _loadedImages.Clear();
            _loadingUrls.Clear();
        }
    }
}
