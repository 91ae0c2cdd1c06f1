/*
 * Loads one article's detail page and fills it in. On load the page fetches the article and its
 * download attributes, then fills the title, the meta line, the HTML-stripped text cards and the
 * screenshot thumbnails. It then starts two tasks without awaiting them: a background
 * favorite-status query, and a chain that resolves a package name into store details, a star
 * rating and reviews. Fields filled during loading (_article, _version, _fileSize,
 * _extractedVideoUrl and the store values) are read later by the click handlers, so those handlers
 * depend on loading having run first. Download and favorite actions check the saved login state,
 * offer a login dialog when there is none, and call the API with the stored token.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ModernWpf.Controls;
using QuestCastingTool.Controls;
using QuestCastingTool.TallaNex;
using QuestCastingTool.Windows;
using Newtonsoft.Json;
using System.Linq;

namespace QuestCastingTool.Pages
{
    public partial class TallaNexArticleDetailPage : Page
    {
        /// <summary>
        /// Set once in the constructor; every API call on this page passes it, and
        /// FavoriteButton_Click parses it as an integer.
        /// </summary>
        private readonly string _articleId;
        /// <summary>
        /// Stays null until GetArticleDetails returns; the download and favorite handlers return
        /// early while it is null.
        /// </summary>
        private ArticleResult? _article;
        /// <summary>
        /// Written only after a successful toggle call; read inside the dispatcher callback of the
        /// background status check.
        /// </summary>
        private bool _favoriteToggled; // 点过收藏按钮后，后台查询到的旧状态不再覆盖
        /// <summary>
        /// Filled from the download attributes; when it stays empty the meta line shows "--", and
        /// the value is still passed to the download dialog.
        /// </summary>
        private string _version = "";
        /// <summary>
        /// Same rules as _version: empty shows "--" and the value is handed to the download dialog
        /// as is.
        /// </summary>
        private string _fileSize = "";
        /// <summary>
        /// Set by LoadComments; when it comes back null or empty, the rating area switches to its
        /// no-data panel and the fields below keep their defaults.
        /// </summary>
        private string? _packageName;
        /// <summary>
        /// Store app id from the app details; used only for the reviews request.
        /// </summary>
        private string? _appId;
        /// <summary>
        /// Decides whether the store button is shown, and is checked again with IsWebUrl before it
        /// is opened.
        /// </summary>
        private string? _storeUrl;
        /// <summary>
        /// Decides whether the trailer button is shown and is the URL handed to VideoPlayerWindow.
        /// </summary>
        private string? _trailerUrl;
        /// <summary>
        /// Shown in the version line only when non-empty.
        /// </summary>
        private string? _latestVersion;
        /// <summary>
        /// Appended in parentheses after the version only when it has a value.
        /// </summary>
        private int? _latestVersionCode;
        /// <summary>
        /// Null when no pattern matched; when set, the first thumbnail gets a play overlay and
        /// clicking it plays this URL instead of opening the image.
        /// </summary>
        private string? _extractedVideoUrl; // 从文章内容中提取的视频URL

        public TallaNexArticleDetailPage(string articleId)
        {
            // Creates the named controls that every method below touches.
            InitializeComponent();
            _articleId = articleId;
            // Loading starts on Loaded rather than in the constructor, so Window.GetWindow(this)
            // can find an owner window for message boxes and dialogs.
            Loaded += TallaNexArticleDetailPage_Loaded;
        }

        /// <summary>
        /// An async void event handler; LoadArticleDetails catches its own exceptions, so none
        /// escape here.
        /// </summary>
        private async void TallaNexArticleDetailPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Awaiting keeps this continuation on the UI thread, which every control update in
            // LoadArticleDetails needs.
            await LoadArticleDetails();
        }

        private async Task LoadArticleDetails()
        {
            // A failure in the article fetch or in filling the UI lands in the outer catch; a
            // failure in the download-data fetch is swallowed on its own so the page still loads.
            try
            {
                // The ring stays active and the content stays hidden until the article fields have
                // been written.
                LoadingRing.IsActive = true;
                ContentPanel.Visibility = Visibility.Collapsed;

                // 获取文章详情
                var article = await TallaNexApiClient.GetArticleDetails(_articleId);
                // Stored before anything else so the background favorite task and the click
                // handlers can read it.
                _article = article;

                // 获取下载信息
                try
                {
                    // A failure here only leaves _version and _fileSize empty, which the meta line
                    // turns into "--".
                    var downloadData = await TallaNexApiClient.GetDownloadData(_articleId);
                    if (downloadData != null && downloadData.Count > 0)
                    {
                        // Only the first download entry's attributes are read, and any other
                        // entries are ignored.
                        var data = downloadData[0];
                        foreach (var attr in data.Attrs)
                        {
                            // The attribute names are compared exactly, one for version and one
                            // for size; other names are skipped, and a repeated name overwrites
                            // the earlier value.
                            switch (attr.Name)
                            {
                                case "版本":
                                    _version = attr.Value;
                                    break;
                                case "容量":
                                    _fileSize = attr.Value;
                                    break;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }

                // 更新UI
                TitleText.Text = article.Title;
                TitleBarText.Text = article.Title;
                
                // 发布日期
                var formattedDate = article.ArticleDate?.CreateAt ?? "";
                
                // With version "1.2" and an empty size the line reads 版本：1.2, 容量：--, then the
                // date, separated by four spaces; the date is empty when ArticleDate or CreateAt
                // is null.
                MetaText.Text = $"版本：{(string.IsNullOrEmpty(_version) ? "--" : _version)}    " +
                               $"容量：{(string.IsNullOrEmpty(_fileSize) ? "--" : _fileSize)}    " +
                               $"发布日期：{formattedDate}";

                // 初始化顶部收藏图标（避免未登录或还没拿到状态时显示不一致）
                if (TopFavoriteIcon != null)
                {
                    // The icon always starts unfilled, and only the background check or a toggle
                    // switches it to the filled image.
                    TopFavoriteIcon.Source = new BitmapImage(new Uri("/assets/drawable/ic_love_0.png", UriKind.Relative));
                }

                // 显示更新详情
                if (!string.IsNullOrEmpty(article.UpdateDetails))
                {
                    // Each text card keeps its XAML visibility unless its text is non-empty.
                    UpdateDetailsCard.Visibility = Visibility.Visible;
                    // Passes the raw HTML through SetHtmlText, which turns block tags into line
                    // breaks and strips the rest.
                    SetHtmlText(UpdateDetailsText, article.UpdateDetails);
                }

                // 显示游戏简介
                if (!string.IsNullOrEmpty(article.GameIntro))
                {
                    // Shown only when the intro text is non-empty.
                    GameIntroCard.Visibility = Visibility.Visible;
                    SetHtmlText(GameIntroText, article.GameIntro);
                }

                // 用于提取视频的内容
                string contentSource = article.Content ?? "";
                // When Content is empty, the update details and the intro are searched together,
                // joined by a space; a null part adds nothing to the joined string.
                if (string.IsNullOrEmpty(contentSource)) 
                {
                    // Only this combined string is used for video extraction, not for display.
                    contentSource = article.UpdateDetails + " " + article.GameIntro;
                }

                // 从文章内容中提取视频URL
                _extractedVideoUrl = ExtractVideoUrlFromContent(contentSource);

                // 显示截图
                if (article.ImageUrls != null && article.ImageUrls.Count > 0)
                {
                    // With no image URLs the screenshots card keeps its XAML visibility and no
                    // thumbnails are built.
                    ScreenshotsCard.Visibility = Visibility.Visible;
                    RenderScreenshots(article.ImageUrls);
                }

                // The page becomes visible here, before the favorite state and rating data arrive;
                // those fill in later.
                LoadingRing.IsActive = false;
                ContentPanel.Visibility = Visibility.Visible;

                // 检查收藏状态（后台异步执行，不阻塞页面）
                _ = Task.Run(async () =>
                {
                    // Runs on a thread-pool thread, so only the state load and the API call happen
                    // here, while control updates go through Dispatcher.
                    var state = UserStateManager.LoadUserState();
                    if (state != null && state.IsLoggedIn && !string.IsNullOrEmpty(state.Token))
                    {
                        try
                        {
                            // Only reached with a logged-in state that has a non-empty token.
                            var isFavorite = await TallaNexApiClient.GetFavoriteStatus(_articleId, state.Token);

                            // 在UI线程刷新收藏图标
                            await Dispatcher.InvokeAsync(() =>
                            {
                                // If the user has already toggled, this server answer may be older
                                // than the toggle, so it is dropped and the icon is left alone.
                                if (_favoriteToggled) return;
                                // Updates the model only on the UI thread, in the same callback
                                // that sets the icon.
                                _article.IsFavorite = isFavorite;
                                if (TopFavoriteIcon != null)
                                {
                                    // Picks the filled or empty heart from the fetched value.
                                    TopFavoriteIcon.Source = new BitmapImage(new Uri(_article.IsFavorite ? "/assets/drawable/ic_love_1.png" : "/assets/drawable/ic_love_0.png", UriKind.Relative));
                                }
                            });
                        }
                        catch (Exception)
                        {
                            // A failed status query marks the article as not favorited without
                            // touching the icon, which keeps its unfilled default.
                            _article.IsFavorite = false;
                        }
                    }
                    else
                    {
                        // Without a usable login the article counts as not favorited and the icon
                        // stays unfilled.
                        _article.IsFavorite = false;
                    }
                });

                // 加载评论和版本信息
                _ = LoadComments();

            }
            catch (Exception ex)
            {
                // Shows the failure message owned by the page's window, then leaves the page when
                // possible.
                ModernMessageBox.ShowError($"加载失败: {ex.Message}", "错误", Window.GetWindow(this));

                // Navigates back only when there is a back entry; otherwise the page stays in its
                // loading state.
                if (NavigationService?.CanGoBack == true)
                {
                    NavigationService.GoBack();
                }
            }
        }

        /// <summary>
        /// 从HTML设置文本，移除HTML标签
        /// </summary>
        private void SetHtmlText(TextBlock textBlock, string html)
        {
            // Null or empty HTML clears the text. Otherwise br, p and div tags become line breaks
            // before any other tag is removed, because removing them first would join the
            // paragraphs. Entities are decoded after stripping, so an encoded angle bracket
            // survives as a literal character. The replacements are case-sensitive, and other
            // spellings of these tags are removed by the generic pattern without adding a newline.
            if (string.IsNullOrEmpty(html))
            {
                // Sets Text directly, which also replaces any inlines left from a previous call.
                textBlock.Text = string.Empty;
                return;
            }

            // 清空现有内容
            textBlock.Inlines.Clear();

            // 移除常见的HTML标签
            html = html.Replace("<br>", "\n")
                      .Replace("<br/>", "\n")
                      .Replace("<br />", "\n")
                      .Replace("</p>", "\n\n")
                      .Replace("<p>", "")
                      .Replace("</div>", "\n")
                      .Replace("<div>", "");

            // 移除其他HTML标签
            html = System.Text.RegularExpressions.Regex.Replace(html, "<.*?>", "");

            // 解码HTML实体
            html = System.Net.WebUtility.HtmlDecode(html);

            // 清理多余的空白行
            html = System.Text.RegularExpressions.Regex.Replace(html, @"\n{3,}", "\n\n");

            // Example: "<p>A&amp;B</p><p>C</p>" becomes "A&amp;B\n\nC\n\n" after the replacements,
            // "A&B\n\nC\n\n" after decoding, and "A&B\n\nC" after trimming; runs of three or more
            // newlines are cut to two before the trim.
            textBlock.Text = html.Trim();
        }

        /// <summary>
        /// 加载评论
        /// </summary>
        private async Task LoadComments()
        {
            // A three-step lookup: post id, then package name, then app details, then reviews. Any
            // empty step or any exception ends in ShowNoRatingData. It is started without await
            // from the UI thread, so its continuations also run on the UI thread and can set
            // controls directly.
            try
            {
                // 显示评论区域
                RatingAndCommentsCard.Visibility = Visibility.Visible;
                // The card is made visible first so the loading panel shows while the lookups run.
                RatingLoadingPanel.Visibility = Visibility.Visible;
                RatingDataPanel.Visibility = Visibility.Collapsed;
                NoRatingDataPanel.Visibility = Visibility.Collapsed;

                // 1. 通过postId获取包名
                _packageName = await TallaNexApiClient.GetPackageNameByPostId(_articleId);

                // No package name means the article has no store entry to show.
                if (string.IsNullOrEmpty(_packageName))
                {
                    ShowNoRatingData();
                    return;
                }

                // 2. 通过包名获取应用详情
                var appDetails = await TallaNexApiClient.GetAppDetailsByPackageName(_packageName);
                // App details without an id cannot be used to fetch reviews, so the no-data panel
                // is shown.
                if (appDetails == null || string.IsNullOrEmpty(appDetails.Id))
                {
                    ShowNoRatingData();
                    return;
                }

                // These values are stored for the trailer, store and version handlers that run
                // after loading.
                _appId = appDetails.Id;
                _storeUrl = appDetails.Url;
                _trailerUrl = appDetails.TrailerUrl;
                _latestVersion = appDetails.LatestVersion;
                _latestVersionCode = appDetails.LatestVersionCode;

                // 3. 更新游戏信息
                GameNameText.Text = appDetails.DisplayName ?? _article?.Title ?? "";

                // 显示评分
                ShowStarRating(appDetails.QualityRatingAggregate ?? 0, appDetails.RatingCount ?? 0);

                // 显示版本信息
                if (!string.IsNullOrEmpty(_latestVersion))
                {
                    VersionInfoText.Visibility = Visibility.Visible;
                    // Example: version "1.5" with code 42 shows 商店版本: 1.5 (42); without a code it
                    // shows 商店版本: 1.5.
                    VersionInfoText.Text = _latestVersionCode.HasValue
                        ? $"商店版本: {_latestVersion} ({_latestVersionCode})"
                        : $"商店版本: {_latestVersion}";
                }
                else
                {
                    VersionInfoText.Visibility = Visibility.Collapsed;
                }

                // 显示预览和商店按钮（如果有）
                if (PlayTrailerButton != null)
                {
                    // Each button is shown only when its URL is non-empty; the click handlers
                    // check the URL again.
                    PlayTrailerButton.Visibility = !string.IsNullOrEmpty(_trailerUrl) ? Visibility.Visible : Visibility.Collapsed;
                }
                if (OpenStoreButton != null)
                {
                    // A hidden store button also means OpenStoreButton_Click would return at once.
                    OpenStoreButton.Visibility = !string.IsNullOrEmpty(_storeUrl) ? Visibility.Visible : Visibility.Collapsed;
                }

                // 4. 获取评论
                var reviews = await TallaNexApiClient.GetAppReviews(_appId, 5, 0, "helpful");

                // The request above asks for five reviews from offset zero with the "helpful"
                // ordering. An empty or missing list only hides the review list, and the rating
                // panel is still shown.
                if (reviews != null && reviews.Reviews.Count > 0)
                {
                    ReviewsListPanel.Visibility = Visibility.Visible;
                    // The review objects are bound as they are, and the item template decides how
                    // they look.
                    ReviewsItemsControl.ItemsSource = reviews.Reviews;
                }
                else
                {
                    ReviewsListPanel.Visibility = Visibility.Collapsed;
                }

                // Reached only after every step succeeded; this switches from the loading panel to
                // the data panel.
                RatingLoadingPanel.Visibility = Visibility.Collapsed;
                RatingDataPanel.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                // Any exception, including from the network calls, ends in the same no-data view
                // as an empty result.
                ShowNoRatingData();
            }
        }

        /// <summary>
        /// Draws five copies of one icon and marks the rating by opacity. The integer part gives
        /// the full stars, and a fraction of 0.5 or more dims the next star to 0.6. Example: 3.7
        /// gives three stars at 1.0, the fourth at 0.6 and the fifth at 0.2, while 4.4 gives four
        /// full stars and the fifth at 0.2. The cast truncates, so 5 or more fills every star.
        /// </summary>
        private void ShowStarRating(float rating, int count)
        {
            // Clears earlier children so that repeated calls do not stack stars.
            StarsPanel.Children.Clear();

            int fullStars = (int)rating;
            bool hasHalfStar = (rating - fullStars) >= 0.5f;

            // 尝试加载图标
            BitmapImage? starIcon = null;
            // Any failure while building the bitmap falls back to the text display below.
            try
            {
                // 创建新的BitmapImage，使用更好的加载选项
                starIcon = new BitmapImage();
                starIcon.BeginInit();
                // A pack URI into the application's resources rather than a file path.
                starIcon.UriSource = new Uri("pack://application:,,,/assets/drawable/ic_stapler.png");
                // OnLoad decodes the image at EndInit instead of on first render.
                starIcon.CacheOption = BitmapCacheOption.OnLoad; // 立即加载并缓存
                // Decodes at 48 pixels wide for a 24-pixel display, keeping the image sharp
                // without keeping the full-size bitmap.
                starIcon.DecodePixelWidth = 48; // 限制解码大小，避免内存问题
                starIcon.EndInit();
                // 尝试冻结以提高性能和线程安全性
                try
                {
                    // A frozen bitmap can be shared by all five Image elements; if freezing fails,
                    // the unfrozen bitmap is used instead.
                    starIcon.Freeze();
                }
                catch (Exception)
                {
                    // 无法冻结，继续使用
                }
            }
            catch (Exception)
            {
                // Nulling the icon here routes the method to the text fallback.
                starIcon = null;
            }

            // 如果图标加载失败，使用文本
            if (starIcon == null)
            {
                // The fallback shows the rating with one decimal, for example 3.66 as ⭐ 3.7,
                // followed by the rating count.
                var textBlock = new TextBlock
                {
                    Text = $"⭐ {rating:F1}",
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Application.Current.Resources["SystemControlForegroundBaseHighBrush"] as System.Windows.Media.Brush
                };
                StarsPanel.Children.Add(textBlock);

                var countText = new TextBlock
                {
                    Text = $"({count} 人评分)",
                    FontSize = 14,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Application.Current.Resources["SystemControlForegroundBaseMediumBrush"] as System.Windows.Media.Brush
                };
                StarsPanel.Children.Add(countText);
                // Returning here skips the star loop and the second pair of text blocks.
                return;
            }

            // Always five stars, whatever the rating, so a rating of zero gives five dim stars.
            for (int i = 0; i < 5; i++)
            {
                var starImage = new System.Windows.Controls.Image
                {
                    Source = starIcon,
                    Width = 24,
                    Height = 24,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                
                // 根据评分显示不同状态的星星：完全的、半星、空的
                if (i < fullStars)
                {
                    // 完全的星星：不透明
                    starImage.Opacity = 1.0;
                }
                else if (i == fullStars && hasHalfStar)
                {
                    // 半星：使用半透明效果
                    starImage.Opacity = 0.6;
                }
                else
                {
                    // 空的星星：非常透明
                    starImage.Opacity = 0.2;
                }
                
                // Stars are added left to right, so their opacities match the order in the rating.
                StarsPanel.Children.Add(starImage);
            }

            // 显示评分文本
            var ratingText = new TextBlock
            {
                Text = $"{rating:F1}",
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Application.Current.Resources["SystemControlForegroundBaseHighBrush"] as System.Windows.Media.Brush
            };
            // The numeric rating follows the stars, formatted the same way as in the fallback.
            StarsPanel.Children.Add(ratingText);

            var countTextBlock = new TextBlock
            {
                Text = $"({count} 人评分)",
                FontSize = 14,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Application.Current.Resources["SystemControlForegroundBaseMediumBrush"] as System.Windows.Media.Brush
            };
            // The count is shown as given, so zero reads as (0 人评分).
            StarsPanel.Children.Add(countTextBlock);
        }

        /// <summary>
        /// The shared exit for every failed or empty step of LoadComments. The card itself stays
        /// visible and only its inner panels switch.
        /// </summary>
        private void ShowNoRatingData()
        {
            RatingLoadingPanel.Visibility = Visibility.Collapsed;
            RatingDataPanel.Visibility = Visibility.Collapsed;
            NoRatingDataPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 截图点击事件
        /// </summary>
        private void Screenshot_Click(object sender, MouseButtonEventArgs e)
        {
            // The clicked border's Tag holds the URL set in RenderScreenshots. The index is found
            // by comparing Tags in item order and taking the first match, so if the first and
            // third thumbnails share a URL, clicking the third finds index 0 and plays the video.
            try
            {
                var border = sender as Border;
                var imageUrl = border?.Tag as string;
                
                // 查找图片索引
                int imageIndex = -1;
                for (int i = 0; i < ScreenshotsItemsControl.Items.Count; i++)
                {
                    var itemBorder = ScreenshotsItemsControl.Items[i] as Border;
                    if (itemBorder?.Tag as string == imageUrl)
                    {
                        imageIndex = i;
                        break;
                    }
                }
                
                // A border without a string Tag does nothing.
                if (string.IsNullOrEmpty(imageUrl))
                {
                    return;
                }

                // 如果是第一个图片（索引0）且存在视频URL，则播放视频
                if (imageIndex == 0 && !string.IsNullOrEmpty(_extractedVideoUrl))
                {
                    // Only the first thumbnail, and only when a video URL was found, plays the
                    // video.
                    PlayExtractedVideo(_extractedVideoUrl);
                }
                else
                {
                    // 否则查看图片
                    ShowImageLightbox(imageUrl);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 显示图片查看器
        /// </summary>
        private void ShowImageLightbox(string imageUrl)
        {
            // 获取当前窗口大小
            var parentWindow = Window.GetWindow(this);
            // Falls back to the screen's work area when the page is not hosted in a window.
            double windowWidth = parentWindow?.ActualWidth ?? System.Windows.SystemParameters.WorkArea.Width;
            double windowHeight = parentWindow?.ActualHeight ?? System.Windows.SystemParameters.WorkArea.Height;
            
            // 先加载图片并获取真实尺寸
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = new Uri(imageUrl);
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            // Decodes to 80% of the window width, so a 1000-pixel window decodes at 800 pixels.
            bitmapImage.DecodePixelWidth = (int)(windowWidth * 0.8); // 限制最大解码尺寸
            // DelayCreation defers creating the bitmap until it is first needed.
            bitmapImage.CreateOptions = BitmapCreateOptions.DelayCreation;
            bitmapImage.EndInit();
            
            // 尝试冻结以提高性能
            try
            {
                // A freeze failure is ignored and the unfrozen bitmap is used.
                bitmapImage.Freeze();
            }
            catch (Exception)
            {
            }
            
            // 计算图片显示尺寸（最大不超过窗口80%）
            double maxWidth = windowWidth * 0.8;
            double maxHeight = windowHeight * 0.8;
            // Caps the size at 80% of the window and at the image's pixel size. With a 1000 by 700
            // window and a 1920 by 1080 image, the viewer is 800 by 560.
            double displayWidth = Math.Min(maxWidth, bitmapImage.PixelWidth);
            double displayHeight = Math.Min(maxHeight, bitmapImage.PixelHeight);
            
            // 确保最小尺寸
            displayWidth = Math.Max(displayWidth, 600);
            // Then enforces 600 by 400 as the smallest size, so a 300 by 200 image still gets a
            // 600 by 400 window, even beyond the 80% cap on small windows.
            displayHeight = Math.Max(displayHeight, 400);
            
            // A borderless window with a black background and transparency allowed, centered over
            // the page's window.
            var imageWindow = new Window
            {
                Title = "图片查看 - 点击图片关闭",
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = parentWindow,
                Width = displayWidth,
                Height = displayHeight,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black),
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true
            };
            
            var grid = new Grid();
            
            var image = new System.Windows.Controls.Image
            {
                Source = bitmapImage,
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            
            // 点击图片关闭
            image.MouseLeftButtonDown += (s, args) => imageWindow.Close();
            // The hand cursor marks the image as the only way to close the borderless window.
            image.Cursor = Cursors.Hand;

            grid.Children.Add(image);
            imageWindow.Content = grid;
            // ShowDialog blocks until the image click closes the window.
            imageWindow.ShowDialog();
        }

        /// <summary>
        /// 播放从文章内容中提取的视频
        /// </summary>
        private void PlayExtractedVideo(string videoUrl)
        {
            // Any URL that contains bilibili.com is opened in the default browser, and only when
            // it is an absolute http or https URL. Every other URL goes to VideoPlayerWindow, and
            // any exception is shown in an error box.
            try
            {
                // 处理B站视频：使用默认浏览器打开
                if (videoUrl.Contains("player.bilibili.com") || videoUrl.Contains("bilibili.com"))
                {
                    // Anything that is not an absolute http or https URL is dropped silently
                    // rather than passed to the shell.
                    if (!IsWebUrl(videoUrl))
                    {
                        return;
                    }

                    // 使用系统默认浏览器打开视频
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = videoUrl,
                        UseShellExecute = true
                    });
                    // Returning here keeps a browser-opened video from also opening the player
                    // window.
                    return;
                }

                // 其他视频类型使用VideoPlayer播放
                var parentWindow = Window.GetWindow(this);
                // The article title becomes the window title when known; otherwise a fixed label
                // is used.
                var playerWindow = new VideoPlayerWindow(videoUrl, _article?.Title ?? "视频播放")
                {
                    Owner = parentWindow
                };
                // Modal, so the page waits until the player window is closed.
                playerWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Reports player construction or start-up failures without leaving the page.
                ModernMessageBox.ShowError($"无法播放视频: {ex.Message}", "错误", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// 渲染截图（支持视频第一帧）
        /// </summary>
        private void RenderScreenshots(List<string> imageUrls)
        {
            // Clears earlier items so that reloading does not append duplicate thumbnails.
            ScreenshotsItemsControl.Items.Clear();
            
            // The index is kept only to mark item 0 for the video overlay.
            for (int i = 0; i < imageUrls.Count; i++)
            {
                var imageUrl = imageUrls[i];
                
                // A fixed 200 by 120 tile with rounded, clipped corners; Tag carries the URL that
                // Screenshot_Click reads back.
                var border = new Border
                {
                    Margin = new Thickness(5),
                    Width = 200,
                    Height = 120,
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = true,
                    Cursor = Cursors.Hand,
                    Tag = imageUrl
                };

                // 创建Grid容器
                var grid = new Grid();

                // 创建图片
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // A relative or malformed URL throws here, and that exception reaches
                // LoadArticleDetails's outer catch.
                bitmapImage.UriSource = new Uri(imageUrl);
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                // Decodes at 400 pixels, twice the tile width, which keeps the thumbnail sharp
                // without the full image.
                bitmapImage.DecodePixelWidth = 400; // 缩略图解码大小
                bitmapImage.CreateOptions = BitmapCreateOptions.DelayCreation;
                bitmapImage.EndInit();
                // 尝试冻结以提高性能
                try
                {
                    // A freeze failure is ignored, as in the other bitmap loaders.
                    bitmapImage.Freeze();
                }
                catch (Exception)
                {
                    // 无法冻结，继续使用
                }

                // UniformToFill fills the 200 by 120 tile and crops whatever overflows.
                var image = new System.Windows.Controls.Image
                {
                    Source = bitmapImage,
                    Stretch = System.Windows.Media.Stretch.UniformToFill
                };
                // High-quality scaling smooths the downscale from the 400-pixel decode to the
                // tile.
                System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);
                
                // The image goes in first, so the overlay and play icon drawn later sit on top of
                // it.
                grid.Children.Add(image);

                // 如果是第一个图片且文章中包含视频，添加醒目播放按钮
                if (i == 0 && !string.IsNullOrEmpty(_extractedVideoUrl))
                {
                    // 创建简单的半透明覆盖层（仅用于提高按钮对比度）
                    var overlay = new Border
                    {
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(77, 0, 0, 0)), // 30% black（半透明，图片仍清晰可见）
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch
                    };
                    // An alpha of 77 out of 255 darkens the image by about 30% behind the play
                    // icon.
                    grid.Children.Add(overlay);

                    // 添加播放按钮（无背景，直接显示白色播放图标）
                    var playButton = new ThemedImage
                    {
                        Source = "/assets/drawable/ic_play.png",
                        ForceWhite = true,
                        Width = 48,
                        Height = 48,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // The icon is forced white so it shows on the darkened image in any theme.
                    grid.Children.Add(playButton);
                }

                border.Child = grid;
                // Each tile gets the same handler, which tells tiles apart by their Tag.
                border.MouseLeftButtonDown += Screenshot_Click;
                // Items are added directly to the control, so Items[i] in Screenshot_Click is this
                // Border.
                ScreenshotsItemsControl.Items.Add(border);
            }
        }

        /// <summary>
        /// 从文章内容中提取视频URL
        /// </summary>
        private string? ExtractVideoUrlFromContent(string content)
        {
            // Tries four patterns in order and returns the first hit: b2player src, b2player
            // data-video, a bilibili iframe src, then a bare video-file URL. Empty content returns
            // null.
            if (string.IsNullOrEmpty(content))
                return null;

            try
            {
                // 1. 匹配 b2player 自定义标签的 src（必须在自定义HTML标签内）
                // 格式: <b2player data-type="1" type="video" src="//player.bilibili.com/..."></b2player>
                var b2playerSrcPattern = @"<b2player[^>]*\ssrc\s*=\s*[""']([^""']+)[""'][^>]*>";
                // The src attribute must follow whitespace inside a b2player tag, so data-src does
                // not match. The first quoted value is captured.
                var b2playerSrcMatch = System.Text.RegularExpressions.Regex.Match(content, b2playerSrcPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (b2playerSrcMatch.Success)
                {
                    var videoUrl = b2playerSrcMatch.Groups[1].Value;
                    
                    // 处理转义符 \/
                    videoUrl = videoUrl.Replace("\\/", "/");
                    
                    // 解码HTML实体（如 &amp; -> &）
                    videoUrl = videoUrl.Replace("&amp;", "&");
                    
                    // 确保URL格式正确
                    if (!videoUrl.StartsWith("http://") && !videoUrl.StartsWith("https://"))
                    {
                        // TrimStart('/') already removes every leading slash, and the https scheme
                        // is then prefixed.
                        videoUrl = "https://" + videoUrl.TrimStart('/').TrimStart('/');
                    }
                    
                    // The first matching tag wins, even if later content holds other videos.
                    return videoUrl;
                }

                // 2. 匹配 b2player 自定义标签的 data-video JSON 格式
                // 格式: <b2player ... data-video={\"url\":\"//player.bilibili.com/...\"}></b2player>
                var b2playerDataVideoPattern = @"data-video\s*=\s*[""']\s*\{\s*[""']url[""']\s*:\s*[""']([^""']+)[""']";
                // Captures the text after a quoted url key inside a quoted data-video object, up
                // to the next quote; only escaped slashes are undone here, and &amp; is left as it
                // is.
                var b2playerDataVideoMatch = System.Text.RegularExpressions.Regex.Match(content, b2playerDataVideoPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (b2playerDataVideoMatch.Success)
                {
                    var videoUrl = b2playerDataVideoMatch.Groups[1].Value;
                    
                    // 处理转义符 \/
                    videoUrl = videoUrl.Replace("\\/", "/");
                    
                    // 确保URL格式正确
                    if (!videoUrl.StartsWith("http://") && !videoUrl.StartsWith("https://"))
                    {
                        // A value without a scheme gets https after its leading slashes are
                        // removed.
                        videoUrl = "https://" + videoUrl.TrimStart('/').TrimStart('/');
                    }
                    
                    // Returned without further checks; PlayExtractedVideo decides later how to
                    // open it.
                    return videoUrl;
                }

                // 3. 匹配标准 iframe 的 src（作为备用，用于非 b2player 的情况）
                var iframeSrcPattern = @"<iframe[^>]*\ssrc\s*=\s*[""']([^""']*player\.bilibili\.com[^""']*)[""'][^>]*>";
                // Accepts only iframe src values that contain player.bilibili.com; other iframes
                // fall through to the direct-file pattern.
                var iframeSrcMatch = System.Text.RegularExpressions.Regex.Match(content, iframeSrcPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (iframeSrcMatch.Success)
                {
                    // Here the full HTML decoding is used rather than the single &amp; replacement
                    // of the first branch.
                    var videoUrl = iframeSrcMatch.Groups[1].Value;
                    
                    // 解码HTML实体
                    videoUrl = System.Net.WebUtility.HtmlDecode(videoUrl);
                    
                    // 确保URL格式正确
                    if (videoUrl.StartsWith("//"))
                    {
                        videoUrl = "https:" + videoUrl;
                    }
                    else if (!videoUrl.StartsWith("http://") && !videoUrl.StartsWith("https://"))
                    {
                        // Any other value without a scheme gets https after its leading slashes
                        // are removed.
                        videoUrl = "https://" + videoUrl.TrimStart('/');
                    }
                    
                    // Returns the first matching iframe.
                    return videoUrl;
                }

                // 4. 匹配其他视频URL（mp4、webm等，作为备用）
                var directVideoPattern = @"https?://[^\s<>""]+\.(?:mp4|webm|ogg|avi|mov)(?:\?[^\s<>""]*)?";
                // Matches the first http or https URL that ends in mp4, webm, ogg, avi or mov,
                // with an optional query, stopping at whitespace, angle brackets or double quotes.
                var directVideoMatch = System.Text.RegularExpressions.Regex.Match(content, directVideoPattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (directVideoMatch.Success)
                {
                    // The direct match is returned as written, with no decoding.
                    return directVideoMatch.Value;
                }
            }
            catch (Exception)
            {
            }

            // Reached when no pattern matched or a regex call threw.
            return null;
        }

        /// <summary>
        /// 下载按钮点击 - 获取下载链接
        /// </summary>
        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until the article has loaded.
            if (_article == null)
            {
                return;
            }

            var button = sender as System.Windows.Controls.Button;
            if (button != null)
            {
                // The button is disabled and shows its loading template for the whole request, and
                // finally restores it on every exit path.
                button.IsEnabled = false;
                ShowButtonLoading(button, true);
            }

            try
            {

                // 查找用户状态
                UserState? state = UserStateManager.LoadUserState();
                // Without a logged-in state that has a token, the user is asked to log in.
                // Declining or cancelling the login returns, and finally still re-enables the
                // button.
                if (state == null || !state.IsLoggedIn || string.IsNullOrEmpty(state.Token))
                {
                    // 弹出登录窗口
                    var result = ModernMessageBox.ShowQuestion("下载需要登录，是否现在登录？", "提示", Window.GetWindow(this));
                    // The question box returns true only when the user agrees.
                    if (result)
                    {
                        var loginWindow = new TallaNexLoginWindow { Owner = Window.GetWindow(this) };
                        // Both a true dialog result and LoginSuccessful are required before the
                        // saved state is read again.
                        if (loginWindow.ShowDialog() == true && loginWindow.LoginSuccessful)
                        {
                            // Reloads the state that the login window wrote.
                            state = UserStateManager.LoadUserState();
                        }
                        else
                        {
                            // A cancelled or failed login ends the click without a request.
                            return;
                        }
                    }
                    else
                    {
                        // Declining the prompt also ends the click.
                        return;
                    }
                }

                // 获取下载链接
                var downloadUrls = await TallaNexApiClient.GetDownloadUrl(_articleId, state.Token);

                // A null or empty result gets a warning instead of the dialog.
                if (downloadUrls == null || !downloadUrls.Any())
                {
                    ModernMessageBox.ShowWarning("未找到下载链接。\n可能需要VIP权限或评论后才能下载。", "提示", Window.GetWindow(this));
                    return;
                }

                // 打开下载选择窗口
                var dialog = new DownloadSelectionDialog(new TallaNexArticle
                {
                    Id = _article.Id,
                    Title = _article.Title,
                    ThumbnailUrl = _article.ThumbnailUrl ?? "",
                    Version = _version,
                    FileSize = _fileSize
                }, downloadUrls)
                {
                    // The dialog receives a new article object built from the loaded fields;
                    // _version and _fileSize may still be empty here.
                    Owner = Window.GetWindow(this)
                };
                // Modal, so the button stays disabled until the dialog closes.
                dialog.ShowDialog();
            }
            catch (TokenExpiredException)
            {
                // An expired token also clears the saved login, so the next click prompts for a
                // new one.
                ModernMessageBox.ShowError("登录已过期，请重新登录。", "错误", Window.GetWindow(this));
                // Clears the stored state so that later loads of the user state see no login.
                UserStateManager.ClearUserState();
            }
            catch (Exception ex)
            {
                // Any other failure is shown with its message, and the button is restored in
                // finally.
                ModernMessageBox.ShowError($"获取下载链接失败：{ex.Message}", "错误", Window.GetWindow(this));
            }
            finally
            {
                // 恢复按钮状态
                if (button != null)
                {
                    // Restores the button text before re-enabling it.
                    ShowButtonLoading(button, false);
                    // Re-enabled on every path, including the early returns inside the try.
                    button.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// 显示/隐藏按钮加载状态
        /// </summary>
        private void ShowButtonLoading(System.Windows.Controls.Button button, bool isLoading)
        {
            // Looks up the template parts named ButtonText and LoadingPanel. When either is
            // missing or of another type nothing changes, and any exception is ignored.
            try
            {
                if (button.Template != null)
                {
                    // FindName on the template needs the templated button as its second argument
                    // to resolve the instance parts.
                    var textBlock = button.Template.FindName("ButtonText", button) as TextBlock;
                    var loadingPanel = button.Template.FindName("LoadingPanel", button) as StackPanel;

                    if (textBlock != null && loadingPanel != null)
                    {
                        // The two parts are always set to opposite visibilities.
                        textBlock.Visibility = isLoading ? Visibility.Collapsed : Visibility.Visible;
                        loadingPanel.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 返回按钮点击
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Goes back only when there is a back entry; otherwise the click does nothing.
            if (NavigationService?.CanGoBack == true)
            {
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// 观看预览视频按钮点击
        /// </summary>
        private void PlayTrailerButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is normally hidden when this is empty, but the handler checks again and
            // warns.
            if (string.IsNullOrEmpty(_trailerUrl))
            {
                ModernMessageBox.ShowWarning("没有可用的预览视频", "提示", Window.GetWindow(this));
                return;
            }

            try
            {
                var parentWindow = Window.GetWindow(this);
                // Plays the store trailer URL in the same player window used for extracted videos.
                var playerWindow = new VideoPlayerWindow(_trailerUrl, _article?.Title ?? "预览视频")
                {
                    Owner = parentWindow
                };
                // Modal, like the other player windows.
                playerWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Player failures are shown in an error box and the page stays as it is.
                ModernMessageBox.ShowError($"无法播放视频: {ex.Message}", "错误", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// 打开商店页面按钮点击
        /// </summary>
        private void OpenStoreButton_Click(object sender, RoutedEventArgs e)
        {
            // The store URL must be an absolute http or https URL before it reaches the shell.
            if (string.IsNullOrEmpty(_storeUrl) || !IsWebUrl(_storeUrl))
            {
                return;
            }

            // The user must confirm leaving the app for the store page.
            var result = ModernMessageBox.ShowQuestion(
                "即将跳转到 Meta Quest 商店，是否继续？",
                "确认打开商店",
                Window.GetWindow(this));

            // Declining leaves the page unchanged.
            if (!result)
            {
                return;
            }

            try
            {
                // UseShellExecute hands the URL to the system's default handler, normally the
                // browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = _storeUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Shell failures are reported with their message.
                ModernMessageBox.ShowError($"无法打开商店链接: {ex.Message}", "错误", Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Accepts only absolute URIs with an http or https scheme: "//host/path" fails as
        /// relative, and an ftp URL fails the scheme test.
        /// </summary>
        private static bool IsWebUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// 收藏按钮点击
        /// </summary>
        private async void FavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until the article has loaded.
            if (_article == null)
            {
                return;
            }

            try
            {
                UserState? state = UserStateManager.LoadUserState();
                // The same login prompt as for downloads; declining or cancelling returns before
                // the button is touched.
                if (state == null || !state.IsLoggedIn || string.IsNullOrEmpty(state.Token))
                {
                    // The question box returns true only when the user agrees.
                    var result = ModernMessageBox.ShowQuestion("收藏需要登录，是否现在登录？", "提示", Window.GetWindow(this));
                    if (result)
                    {
                        var loginWindow = new TallaNexLoginWindow { Owner = Window.GetWindow(this) };
                        // Requires both a true dialog result and LoginSuccessful before the state
                        // is reloaded.
                        if (loginWindow.ShowDialog() == true && loginWindow.LoginSuccessful)
                        {
                            // Reloads the state written by the login window.
                            state = UserStateManager.LoadUserState();
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                // 禁用按钮
                var button = sender as System.Windows.Controls.Button;
                // The button is disabled only after a login is available, so the early returns
                // above leave it enabled.
                if (button != null)
                {
                    button.IsEnabled = false;
                }

                try
                {
                    // The server returns the new favorite state after toggling; the article id
                    // must parse as an integer.
                    var isFavorite = await TallaNexApiClient.ToggleFavorite(int.Parse(_articleId), state.Token);
                    // Set only after a successful call, so a failed toggle still lets the
                    // background status result apply.
                    _favoriteToggled = true;
                    // Keeps the model in step with the value the server returned.
                    _article.IsFavorite = isFavorite;
                    // 刷新顶部收藏图标
                    if (TopFavoriteIcon != null)
                    {
                        // The icon follows the returned state, not the state before the click.
                        TopFavoriteIcon.Source = new BitmapImage(new Uri(isFavorite ? "/assets/drawable/ic_love_1.png" : "/assets/drawable/ic_love_0.png", UriKind.Relative));
                    }

                }
                catch (TokenExpiredException)
                {
                    // An expired token leaves the icon unchanged and clears the saved login.
                    ModernMessageBox.ShowWarning("登录已过期，请重新登录", "提示", Window.GetWindow(this));
                    // 清除过期的登录状态，下次点击时提示登录
                    UserStateManager.ClearUserState();
                }
                catch (Exception ex)
                {
                    // Other failures are shown with their message, and the icon keeps its previous
                    // state.
                    ModernMessageBox.ShowError($"收藏操作失败: {ex.Message}", "错误", Window.GetWindow(this));
                }
                finally
                {
                    // Re-enabled on every path once it was disabled.
                    if (button != null)
                    {
                        button.IsEnabled = true;
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
