/*
 * Shows a paged, searchable and filterable list of articles from a remote API, either as a
 * vertical list or as wrapping cards, both built in code, and lets the user open an article,
 * install it or toggle it as a favourite. LoadArticles is the central path. Reset loads from
 * refresh, search, filters, sort, the favourites toggle or a user-state change clear the list and
 * fetch page 1. Scrolling near the bottom fetches the next page and appends it. Each fetched page
 * then gets extra fields filled in the background. Static fields keep a snapshot of the list, page
 * and filters across page instances: Unloaded writes it, Loaded restores it instead of fetching,
 * and any user-state change invalidates it.
 */
using ModernWpf;
using ModernWpf.Controls;
using Page = System.Windows.Controls.Page;
using RadioButton = System.Windows.Controls.RadioButton;
using QuestCastingTool.Converters;
using Grid = System.Windows.Controls.Grid;
using StackPanel = System.Windows.Controls.StackPanel;
using QuestCastingTool.TallaNex;
using QuestCastingTool.Utils;
using QuestCastingTool.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using UserControl = System.Windows.Controls.UserControl;
using CheckBox = System.Windows.Controls.CheckBox;
using ListView = System.Windows.Controls.ListView;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using ProgressBar = System.Windows.Controls.ProgressBar;

namespace QuestCastingTool.Pages
{
    public partial class TallaNexStorePage : System.Windows.Controls.Page
    {
        // 静态字段保存状态
        private static double _savedScrollOffset = 0;
        /// <summary>
        /// Page counters are restored unchanged, so after returning, the next scroll-triggered load
        /// asks for the page after the last one fetched before the page was left.
        /// </summary>
        private static int _savedPage = 1;
        private static int _savedTotalPages = 1;
        /// <summary>
        /// Unloaded and Loaded each copy the list into a new List, so clearing the instance list
        /// never empties the snapshot. The copy is shallow: both lists share the same article
        /// objects, so metadata written to an article after Unloaded still shows when the snapshot
        /// is restored.
        /// </summary>
        private static List<TallaNexArticle> _savedArticles = new List<TallaNexArticle>();
        private static bool _savedIsGridView = false;
        private static string _savedSort = "new";
        private static string _savedSearch = "";
        /// <summary>
        /// Five slots in the same order as the instance's _selectedTags. A null slot means no
        /// filter for that tag group.
        /// </summary>
        private static List<string> _savedTags = new List<string> { null, null, null, null, null };
        /// <summary>
        /// Stays false until the first Unloaded. It is cleared by the static handler below and by
        /// OnUserStateChanged, so the next Loaded fetches page 1 instead of restoring.
        /// </summary>
        private static bool _hasState = false;

        /// <summary>
        /// Runs once per process, before any instance exists, so this subscription outlives every
        /// page instance. It only flips the static flag and touches no controls.
        /// </summary>
        static TallaNexStorePage()
        {
            // The instance handler is removed while the page is not shown, so a login, logout or
            // domain switch made meanwhile must still drop the snapshot (old domain, old
            // favourite flags); the page then loads afresh when it is shown again.
            UserStateManager.UserStateChanged += (s, e) => _hasState = false;
        }

        /// <summary>
        /// The last page requested, not the last page shown. The scroll handler raises it before a
        /// next-page load, a failed next-page load lowers it again, and a reset load sets it back
        /// to 1.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Taken from each successful result. Starting at 1 keeps the scroll check _currentPage
        /// &lt; _totalPages false until a load has reported the real count.
        /// </summary>
        private int _totalPages = 1;
        /// <summary>
        /// False means list view. The value only picks which item template and panel
        /// UpdateArticlesView builds. It is saved in the snapshot.
        /// </summary>
        private bool _isGridView;
        /// <summary>
        /// Sent as the sortOrder of the article request. It is set from the sort combo box's Tag,
        /// and reset to "new" by clearing the search or by an empty search.
        /// </summary>
        private string _currentSort = "new";
        private string _searchQuery = "";
        private List<TallaNexArticle> _allArticles = new();
        /// <summary>
        /// FilterComboBox_SelectionChanged writes these slots by index, and LoadArticles passes
        /// them in this order as the five tag arguments. A null slot sends no tag for that group.
        /// </summary>
        private List<string> _selectedTags = new List<string> { null, null, null, null, null }; // [downloadTag, experienceTag, typeTag, modeTag, languageTag]
        private readonly AdbHelper _adbHelper;
        /// <summary>
        /// Set by every load, reset or next-page, while it runs. Both the scroll handler and
        /// LoadArticles check it to keep next-page loads from overlapping any running load.
        /// </summary>
        private bool _isLoadingMore = false;
        /// <summary>
        /// Raised by every reset load; a load that finds it changed when its page arrives drops
        /// that page, since a newer reset has cleared the list meanwhile.
        /// </summary>
        private int _loadGeneration = 0;
        /// <summary>
        /// Recomputed after each page arrives as _currentPage &lt; _totalPages. It becomes false on
        /// the last page, which stops further scroll-triggered loads.
        /// </summary>
        private bool _hasMorePages = true;
        /// <summary>
        /// Chooses the favourites request over the article request in LoadArticles. It is not part
        /// of the static snapshot, so each new page instance starts in "all" mode, even when it
        /// restores articles that were loaded in favourites mode.
        /// </summary>
        private bool _showOnlyFavorites = false;  // 默认为"全部"模式
        /// <summary>
        /// Holds an article Id only while StartDownload runs for that article. A second click on an
        /// install button for the same Id returns at once.
        /// </summary>
        private HashSet<string> _downloadingArticles = new HashSet<string>();  // 跟踪正在下载的article ID

        /// <summary>
        /// Subscriptions made here and in Loaded are undone in Unloaded. Loading and the snapshot
        /// restore wait for Loaded, when the named controls are in the tree.
        /// </summary>
        public TallaNexStorePage(AdbHelper adbHelper)
        {
            InitializeComponent();
            _adbHelper = adbHelper;
            // Loaded and Unloaded fire each time the page enters or leaves the visual tree, for
            // example when navigating to a detail page and back. That is why saving and restoring
            // the state live in these handlers rather than in the constructor.
            Loaded += TallaNexStorePage_Loaded;
            Unloaded += TallaNexStorePage_Unloaded;

            // 关键：页面创建时立即恢复域名，确保 LoadArticles 使用正确的域名
            var currentState = UserStateManager.LoadUserState();
            // With no stored state, or an empty domain, the API client keeps whatever domain it
            // already had.
            if (currentState != null && !string.IsNullOrEmpty(currentState.CurrentDomain))
            {
                // This must run before Loaded triggers the first LoadArticles, or the first
                // request would go to whichever domain TallaNexApiClient already held.
                TallaNexApiClient.SwitchDomain(currentState.CurrentDomain);
            }

            // 订阅用户状态变化事件
            UserStateManager.UserStateChanged += OnUserStateChanged;
        }

        /// <summary>
        /// The order matters. The scroll handler and user-state handler are attached first, then
        /// the list is restored or fetched, and the theme handler is attached last. A theme change
        /// during the awaited fetch is therefore not seen.
        /// </summary>
        private async void TallaNexStorePage_Loaded(object sender, RoutedEventArgs e)
        {
            // 初始化视图模式按钮状态
            UpdateViewModeButton();

            // 绑定滚动事件
            ArticlesScrollViewer.ScrollChanged += ArticlesScrollViewer_ScrollChanged;

            // Unloaded removes the user-state handler, so it is added again on each Loaded (the
            // removal first keeps the constructor's subscription from counting twice).
            UserStateManager.UserStateChanged -= OnUserStateChanged;
            UserStateManager.UserStateChanged += OnUserStateChanged;

            // 检查是否有保存的状态
            if (_hasState)
            {
                // 恢复之前的状态
                _currentPage = _savedPage;
                _totalPages = _savedTotalPages;
                // Copies of the snapshot lists become the live lists, so later Clear or AddRange
                // calls on this instance leave the snapshot alone until the next Unloaded
                // overwrites it.
                _allArticles = new List<TallaNexArticle>(_savedArticles);
                _isGridView = _savedIsGridView;
                _currentSort = _savedSort;
                _searchQuery = _savedSearch;
                _selectedTags = new List<string>(_savedTags);

                // 恢复视图
                UpdateViewModeButton();
                // Rebinds the restored list without any request. Metadata already written to these
                // article objects stays, because the objects themselves are shared with the
                // snapshot.
                UpdateArticlesView();

                // 稍微延迟一下再滚动到保存的位置，确保数据已绑定
                await Task.Delay(100);
                // Runs after a 100 ms pause so that the items are laid out and the extent is tall
                // enough for the saved offset.
                ArticlesScrollViewer.ScrollToVerticalOffset(_savedScrollOffset);
            }
            else
            {
                // 首次加载
                await LoadArticles(resetPage: true);
            }

            // 订阅主题变化事件
            ModernWpf.ThemeManager.Current.ActualApplicationThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Saves everything Loaded restores, then detaches all three handlers so this instance no
        /// longer reacts to theme, user or scroll changes while it is not shown.
        /// </summary>
        private void TallaNexStorePage_Unloaded(object sender, RoutedEventArgs e)
        {
            // 保存当前状态
            _savedScrollOffset = ArticlesScrollViewer.VerticalOffset;
            _savedPage = _currentPage;
            _savedTotalPages = _totalPages;
            // A shallow copy: the snapshot and this instance keep sharing the article objects, but
            // not the list.
            _savedArticles = new List<TallaNexArticle>(_allArticles);
            _savedIsGridView = _isGridView;
            _savedSort = _currentSort;
            _savedSearch = _searchQuery;
            _savedTags = new List<string>(_selectedTags);
            // From now on, a new instance of this page restores this snapshot instead of fetching
            // page 1. Only a change of user state clears the flag.
            _hasState = true;

            // 取消订阅
            ModernWpf.ThemeManager.Current.ActualApplicationThemeChanged -= OnThemeChanged;
            // Removed here and added again in Loaded, so a page that is out of view relies only on
            // the static handler, which just invalidates the snapshot.
            UserStateManager.UserStateChanged -= OnUserStateChanged;
            ArticlesScrollViewer.ScrollChanged -= ArticlesScrollViewer_ScrollChanged;
        }

        /// <summary>
        /// 主题变化时刷新文章列表
        /// </summary>
        private void OnThemeChanged(ModernWpf.ThemeManager sender, object args)
        {
            // 延迟刷新以确保资源已更新
            Dispatcher.InvokeAsync(() => UpdateArticlesView(), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// 用户状态变化时处理
        /// </summary>
        private async void OnUserStateChanged(object? sender, EventArgs e)
        {
            // The event may be raised from code that is not on the UI thread. All work is
            // therefore marshalled to the dispatcher, because it touches controls and the page's
            // lists. The empty catch drops any failure without a message.
            try
            {
                await Dispatcher.InvokeAsync(async () =>
                {
                    // 关键：域名切换时必须实际切换 API 域名，不仅仅是刷新数据
                    var userState = UserStateManager.LoadUserState();
                    // With no stored state, or no domain, for example after logout, the client
                    // falls back to a fixed default domain. The switch happens before the reload,
                    // so the new list comes from the new domain.
                    var newDomain = userState?.CurrentDomain ?? "vrmoo.net";
                    TallaNexApiClient.SwitchDomain(newDomain);

                    // 如果是退出登录，且当前是"我的收藏"视图，切换到"全部"视图
                    if (_showOnlyFavorites)
                    {
                        // Only a logout leaves favourites mode. A domain switch while still logged
                        // in keeps favourites mode, and the reload below fetches that user's
                        // favourites.
                        if (userState == null || !userState.IsLoggedIn)
                        {
                            // 退出登录，自动切换到"全部"视图
                            _showOnlyFavorites = false;
                            UpdateFavoritesFilterButton();
                        }
                    }

                    // 登录/登出/切换域名状态变化后刷新文章列表
                    _hasState = false; // 清除保存的状态，强制重新加载
                    // LoadArticles clears these again on a reset load. Clearing them here empties
                    // the list before the dispatcher yields to the awaited request.
                    _allArticles.Clear();
                    _currentPage = 1;
                    // LoadArticles also shows the loading panel itself and hides it on success.
                    // The ShowLoading(false) after the await still hides the panel when
                    // LoadArticles returns early without doing so.
                    ShowLoading(true); // 显示加载指示器
                    await LoadArticles(resetPage: true);
                    ShowLoading(false); // 隐藏加载指示器

                    // 显示提示：根据登录状态显示不同消息
                    string message = (userState != null && userState.IsLoggedIn)
                        ? $"✅ 已切换到 {newDomain} 并刷新"
                        : $"✅ 已退出登录并刷新";
                    // The message depends only on the login state read above. A domain switch
                    // while logged in and a fresh login both give the "switched to domain" text.
                    ShowNotification(message);
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The null-conditional covers a click arriving before the named control exists.
        /// </summary>
        private void ScrollToTopButton_Click(object sender, RoutedEventArgs e)
        {
            ArticlesScrollViewer?.ScrollToTop();
        }

        /// <summary>
        /// ScrollChanged also fires when the extent changes, for example after new items are
        /// appended. A short page can therefore trigger the next load without further scrolling.
        /// Example: extent 2000, offset 1450, viewport 480 gives a distance of 70, which is below
        /// 100, so the next page loads.
        /// </summary>
        private async void ArticlesScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer == null) return;

            // 处理滚动到顶部按钮的显示
            double verticalOffset = scrollViewer.VerticalOffset;
            double viewportHeight = scrollViewer.ViewportHeight;

            if (ScrollToTopButton != null)
            {
                // The scroll-to-top button is visible only after more than 200 device-independent
                // pixels of scrolling.
                ScrollToTopButton.Visibility = verticalOffset > 200 ? Visibility.Visible : Visibility.Collapsed;
            }

            // 检查是否滚动到底部（剩余内容不足 100 像素时加载更多）
            double distanceFromBottom = scrollViewer.ExtentHeight - (verticalOffset + viewportHeight);

            // All four conditions must hold. In particular, a running load of any kind blocks
            // this, and so does being on the last known page.
            if (distanceFromBottom < 100 && !_isLoadingMore && _hasMorePages && _currentPage < _totalPages)
            {
                // The page number is raised before the request. On failure LoadArticles lowers it
                // again, so the same page is asked for on the next scroll.
                _currentPage++;
                await LoadArticles(resetPage: false); // 不清空现有数据，加载更多
            }
        }

        /// <summary>
        /// Fetches _currentPage (forced to 1 on reset), appends the result to _allArticles, updates
        /// the page counters and the view, and then starts the metadata fill without awaiting it.
        /// Failures show either an error panel (reset) or a message box (next page). Expired or
        /// missing logins in favourites mode fall back to "all" mode.
        /// </summary>
        private async Task LoadArticles(bool resetPage = false)
        {
            // A next-page load returns at once while any load is running. A reset load always
            // goes ahead (a refresh, filter or user change must not be dropped), and the page of
            // any load started before it is discarded. The flag is set inside the try, and the
            // finally below clears it unless a newer reset load now holds it.
            if (_isLoadingMore && !resetPage) return;
            // Example: _loadGeneration is 3 and reset load A takes 4. Before A's page arrives,
            // reset load B takes 5. A then sees 4 against 5 and drops its page, and A's finally
            // leaves _isLoadingMore set for B, whose finally clears it. A next-page load reuses
            // the current number and only goes stale if a reset starts while it waits.
            int generation = resetPage ? ++_loadGeneration : _loadGeneration;

            try
            {
                // Set inside the try so that the finally below always runs for it, whichever
                // branch returns.
                _isLoadingMore = true;

                if (resetPage)
                {
                    // Any page the caller set is overridden here. JumpToPage therefore calls with
                    // resetPage false to keep its chosen page.
                    _currentPage = 1;
                    _allArticles.Clear();
                    ShowLoading(true);
                    HideError();
                }
                else
                {
                    // 显示加载更多指示器
                    Dispatcher.Invoke(() => LoadingMorePanel.Visibility = Visibility.Visible);
                }

                ArticleListResult result;

                // The favourites branch sends only the page, the user id and the token. Search,
                // sort and tag filters are not passed to it.
                if (_showOnlyFavorites)
                {
                    // 检查登录状态
                    var userState = UserStateManager.LoadUserState();
                    // All four values are needed: login flag, token, login data and its Id. If any
                    // is missing, the favourites request is never sent.
                    if (userState == null || !userState.IsLoggedIn ||
                        string.IsNullOrEmpty(userState.Token) ||
                        string.IsNullOrEmpty(userState.LoginData?.Id))
                    {
                        if (resetPage)
                        {
                            ShowError("请先登录后查看收藏");
                            ShowLoading(false);
                        }
                        else
                        {
                            Dispatcher.Invoke(() => LoadingMorePanel.Visibility = Visibility.Collapsed);
                        }
                        // Cleared here directly, and the finally clears it again when the
                        // generation still matches. After this early return the list stays as the
                        // reset left it: empty, with the error panel shown.
                        _isLoadingMore = false;

                        // 自动切换回"全部"视图
                        _showOnlyFavorites = false;
                        UpdateFavoritesFilterButton();
                        return;
                    }

                    try
                    {
                        // 调用获取收藏列表 API（需要登录）
                        result = await TallaNexApiClient.GetUserFavorites(_currentPage, userState.LoginData.Id, userState.Token);
                    }
                    catch (TokenExpiredException)
                    {
                        // Token 过期，切换回"全部"视图
                        if (resetPage)
                        {
                            // On a reset load the expiry message goes to the error panel. On a
                            // next-page load only the indicator is hidden, and favourites mode is
                            // dropped in both cases.
                            ShowError("登录已过期，请重新登录");
                            ShowLoading(false);
                        }
                        else
                        {
                            Dispatcher.Invoke(() => LoadingMorePanel.Visibility = Visibility.Collapsed);
                        }

                        // 自动切换回"全部"视图
                        _showOnlyFavorites = false;
                        UpdateFavoritesFilterButton();

                        _isLoadingMore = false;
                        return;
                    }
                }
                else
                {
                    // 调用获取文章列表 API（支持搜索和筛选）
                    result = await TallaNexApiClient.GetArticles(
                        page: _currentPage,
                        sortOrder: _currentSort,
                        searchKeyword: string.IsNullOrWhiteSpace(_searchQuery) ? null : _searchQuery,
                        downloadTags: _selectedTags.ElementAtOrDefault(0),
                        experienceTags: _selectedTags.ElementAtOrDefault(1),
                        typeTags: _selectedTags.ElementAtOrDefault(2),
                        modeTags: _selectedTags.ElementAtOrDefault(3),
                        languageTags: _selectedTags.ElementAtOrDefault(4)
                    );
                }

                // 期间有新的重置加载：这一页属于旧列表，丢弃
                if (generation != _loadGeneration)
                {
                    // Only a next-page load owns the "loading more" indicator. A dropped reset
                    // page leaves the main loading panel to the newer reset load that replaced it.
                    if (!resetPage)
                        Dispatcher.Invoke(() => LoadingMorePanel.Visibility = Visibility.Collapsed);
                    return;
                }

                // Example: _currentPage 3 and TotalPages 3 make _hasMorePages false, so scrolling
                // fetches no more. A later result with a higher total reopens it.
                _totalPages = result.TotalPages;
                _hasMorePages = _currentPage < _totalPages;
                // On a reset load the list was cleared above, so this is page 1. On a next-page
                // load, the new page follows the earlier ones. JumpToPage clears the list itself,
                // so its chosen page is the only one.
                _allArticles.AddRange(result.Articles);

                // 后台加载额外数据，不阻塞列表显示
                if (_showOnlyFavorites)
                {
                    // Not awaited, so the list shows at once and the fields fill in later on the
                    // same article objects. Favourites only get version, size, format and rating.
                    // They get no tags, categories, date or favourite flag.
                    LoadFavoritesAdditionalData(result.Articles);
                }
                else
                {
                    // Also not awaited. The batched fill refreshes the item views itself as
                    // batches finish.
                    LoadArticlesMetadata(result.Articles);
                }

                // _allArticles is a plain List, which raises no change notifications, so the view
                // is rebound to show the appended items. It also rebuilds the panel and item
                // templates each time.
                UpdateArticlesView();
                UpdatePageNavigation();

                if (resetPage)
                {
                    ShowLoading(false);
                }
                else
                {
                    // 隐藏加载更多指示器
                    Dispatcher.Invoke(() => LoadingMorePanel.Visibility = Visibility.Collapsed);
                }
            }
            catch (Exception ex)
            {
                // A failure of a request that a newer reset has already replaced changes nothing
                // but its own indicator, so the newer load's panels and messages stay intact.
                if (generation != _loadGeneration)
                {
                    // 旧请求的失败不影响新的加载
                    if (!resetPage)
                        Dispatcher.Invoke(() => LoadingMorePanel.Visibility = Visibility.Collapsed);
                }
                else if (resetPage)
                {
                    // Only the newest reset load reports here, and only its message replaces the
                    // list area.
                    ShowError($"加载失败: {ex.Message}");
                    ShowLoading(false);
                }
                else
                {
                    // 隐藏加载更多指示器并显示错误
                    Dispatcher.Invoke(() => LoadingMorePanel.Visibility = Visibility.Collapsed);
                    // The page number goes back, so the next scroll asks for the same page again.
                    _currentPage--;
                    // The next-page error is a modal box, and the list keeps the pages already
                    // loaded.
                    ModernMessageBox.ShowError($"加载更多失败: {ex.Message}", owner: Window.GetWindow(this));
                }
            }
            finally
            {
                // A load made stale by a newer reset leaves the flag alone, because that newer
                // load owns it now.
                if (generation == _loadGeneration)
                    _isLoadingMore = false;
            }
        }

        /// <summary>
        /// 加载收藏列表的额外数据（版本、容量、格式、评分）
        /// </summary>
        private async Task LoadFavoritesAdditionalData(List<TallaNexArticle> articles)
        {
            // Handles articles one at a time, each with up to four requests in sequence. An
            // exception for one article is swallowed and the loop moves on to the next. No view
            // refresh follows.
            foreach (var article in articles)
            {
                try
                {
                    // 获取下载数据（包含版本、容量、格式）
                    var downloadDataList = await TallaNexApiClient.GetDownloadData(article.Id);

                    // Only the first download entry is read. Its attributes are matched by exact
                    // name against the three labels version, size and format. Other names are
                    // ignored, and fields with no match keep their previous values.
                    if (downloadDataList != null && downloadDataList.Count > 0)
                    {
                        // 从属性中获取版本、容量、格式
                        foreach (var attr in downloadDataList[0].Attrs)
                        {
                            switch (attr.Name)
                            {
                                case "版本":
                                    article.Version = attr.Value;
                                    break;
                                case "容量":
                                    article.FileSize = attr.Value;
                                    break;
                                case "格式":
                                    article.Format = attr.Value;
                                    break;
                            }
                        }
                    }

                    // 获取 VRDB 评分和版本信息（如果还未加载）
                    if (!article.IsRatingLoaded)
                    {
                        // The rating takes two calls in a chain: article id to package name, then
                        // package name to app details. IsRatingLoaded becomes true only when
                        // details come back, so an article without them is asked again on each
                        // later load.
                        try
                        {
                            // 获取包名
                            var packageName = await TallaNexApiClient.GetPackageNameByPostId(article.Id);

                            // A null or empty package name stops the chain, leaving PackageName,
                            // AppId and the rating fields untouched.
                            if (!string.IsNullOrEmpty(packageName))
                            {
                                article.PackageName = packageName;

                                // 通过包名获取应用信息
                                var appDetails = await TallaNexApiClient.GetAppDetailsByPackageName(packageName);

                                if (appDetails != null)
                                {
                                    // 保存应用ID
                                    article.AppId = appDetails.Id;

                                    // 更新评分信息
                                    article.VrdbRating = appDetails.QualityRatingAggregate;
                                    article.VrdbRatingCount = appDetails.RatingCount;
                                    // Set last, after all rating fields are written, so a failure
                                    // part-way through leaves the flag false and allows a retry.
                                    article.IsRatingLoaded = true;
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 加载文章的额外数据（Tags、Cats、版本、容量、格式）
        /// </summary>
        private async Task LoadArticlesMetadata(List<TallaNexArticle> articles, bool skipFavoriteStatus = false)
        {
            // The user state is read once and shared by every article in this call. When
            // skipFavoriteStatus is true it is not read at all, and the favourite flags are left
            // as they are.
            var userState = skipFavoriteStatus ? null : UserStateManager.LoadUserState();
            // At most four articles are processed at once. Each article starts two requests
            // together, and then up to two more in sequence.
            const int MAX_CONCURRENT = 4;

            // Example: 10 articles give skips 0, 4 and 8, so the batches hold 4, 4 and 2 articles.
            // Each batch waits until all of its articles finish before the next one starts.
            for (int skip = 0; skip < articles.Count; skip += MAX_CONCURRENT)
            {
                var batch = articles.Skip(skip).Take(MAX_CONCURRENT).ToList();
                var tasks = batch.Select(article => LoadSingleArticleMetadata(article, userState, skipFavoriteStatus));
                await Task.WhenAll(tasks);

                // 每 16 个文章刷新一次
                if ((skip + MAX_CONCURRENT) % 16 == 0 || (skip + MAX_CONCURRENT) >= articles.Count)
                {
                    // Example with 20 articles: after skip 12 the sum is 16, a multiple of 16, so
                    // the view refreshes. After skip 16 the sum is 20, which is at least 20, so it
                    // refreshes again. Items.Refresh regenerates the item views, so values written
                    // to the articles appear.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        ArticlesGrid.Items.Refresh();
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
            }
        }

        /// <summary>
        /// 加载单个文章的元数据
        /// </summary>
        private async Task LoadSingleArticleMetadata(TallaNexArticle article, UserState? userState, bool skipFavoriteStatus)
        {
            // Every failure of this article is swallowed, so one bad article never fails its
            // batch's WhenAll or stops the other articles.
            try
            {
                // 同时获取文章元数据和下载数据
                var metaTask = TallaNexApiClient.GetArticleMeta(article.Id);
                // Both requests are started before anything is awaited, so they run at the same
                // time.
                var downloadTask = TallaNexApiClient.GetDownloadData(article.Id);

                // If either request throws, WhenAll throws and the outer catch skips every later
                // step for this article, including the rating and favourite lookups.
                await Task.WhenAll(metaTask, downloadTask);

                // Reading Result is safe here because WhenAll has completed without a fault, so it
                // neither blocks nor throws.
                var metaData = metaTask.Result;
                if (metaData != null)
                {
                    // 从元数据中获取 Tags
                    if (metaData.Tags != null && metaData.Tags.Count > 0)
                    {
                        // Tags and categories are replaced only when the response has at least one
                        // entry, so an empty list never erases values already present.
                        article.Tags = metaData.Tags.Select(t => t.Name).ToList();
                    }

                    // 从元数据中获取 Cats（类别）
                    if (metaData.Cats != null && metaData.Cats.Count > 0)
                    {
                        article.Categories = metaData.Cats.Select(c => c.Name).ToList();
                    }

                    // 获取日期
                    if (!string.IsNullOrEmpty(metaData.DateNormal))
                    {
                        // Only a non-empty date replaces the existing one.
                        article.Date = metaData.DateNormal;
                    }
                }

                // The same first-entry attribute mapping as the favourites path: version, size and
                // format by exact label.
                var downloadDataList = downloadTask.Result;
                if (downloadDataList != null && downloadDataList.Count > 0)
                {
                    // 从属性中获取版本、容量、格式
                    foreach (var attr in downloadDataList[0].Attrs)
                    {
                        switch (attr.Name)
                        {
                            case "版本":
                                article.Version = attr.Value;
                                break;
                            case "容量":
                                article.FileSize = attr.Value;
                                break;
                            case "格式":
                                article.Format = attr.Value;
                                break;
                        }
                    }
                }

                // 获取 VRDB 评分和版本信息（如果还未加载）
                if (!article.IsRatingLoaded)
                {
                    // This inner catch keeps a failed rating lookup from skipping the
                    // favourite-status step below.
                    try
                    {
                        // 获取包名
                        var packageName = await TallaNexApiClient.GetPackageNameByPostId(article.Id);

                        if (!string.IsNullOrEmpty(packageName))
                        {
                            article.PackageName = packageName;

                            // 通过包名获取应用信息
                            var appDetails = await TallaNexApiClient.GetAppDetailsByPackageName(packageName);

                            if (appDetails != null)
                            {
                                // 保存应用ID
                                article.AppId = appDetails.Id;

                                // 更新评分信息
                                article.VrdbRating = appDetails.QualityRatingAggregate;
                                article.VrdbRatingCount = appDetails.RatingCount;
                                article.IsRatingLoaded = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // 只在登录状态下获取收藏状态
                if (!skipFavoriteStatus)
                {
                    // Needs both the login flag and a token. Otherwise the article is marked as
                    // not favourite, so a logged-out user never sees stale favourite icons from a
                    // snapshot.
                    if (userState != null && userState.IsLoggedIn && !string.IsNullOrEmpty(userState.Token))
                    {
                        try
                        {
                            var isFavorite = await TallaNexApiClient.GetFavoriteStatus(article.Id, userState.Token);
                            article.IsFavorite = isFavorite;
                        }
                        catch (Exception)
                        {
                            // A failed status request counts as "not favourite" rather than
                            // keeping the old value.
                            article.IsFavorite = false;
                        }
                    }
                    else
                    {
                        // 未登录时设置为未收藏
                        article.IsFavorite = false;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // 视觉树查找方法
        private T? FindVisualChild<T>(DependencyObject parent, Func<T, bool>? predicate = null) where T : DependencyObject
        {
            // A depth-first search in pre-order: each child is tested before its own descendants.
            // The first match in that order is returned, or null if there is none. Example: if a
            // Grid's first child holds no match and its second child is a match, the whole subtree
            // of the first child is searched before the second child is checked.
            if (parent == null) return null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var result = child as T;

                if (result != null)
                {
                    if (predicate == null || predicate(result))
                    {
                        return result;
                    }
                }

                // Recursing before moving on to the next sibling is what gives the depth-first
                // order.
                T? childResult = FindVisualChild<T>(child, predicate);
                if (childResult != null)
                {
                    return childResult;
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds the items panel and item template from the current view mode, then rebinds the
        /// list. It is called after each page, on a view toggle, on restore and on a theme change.
        /// </summary>
        private void UpdateArticlesView()
        {
            // 清除绑定源，确保旧数据被清理
            ArticlesGrid.ItemsSource = null;

            // 根据视图模式设置模板
            if (_isGridView)
            {
                // 网格视图模式
                var gridPanelTemplate = new ItemsPanelTemplate();
                // Grid mode uses a horizontal WrapPanel, so 300-wide cards flow into as many
                // columns as the width allows. A WrapPanel does not virtualize, so every card is
                // created.
                var gridFactory = new FrameworkElementFactory(typeof(WrapPanel));
                gridFactory.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal);
                gridPanelTemplate.VisualTree = gridFactory;
                ArticlesGrid.ItemsPanel = gridPanelTemplate;
                ArticlesGrid.ItemTemplate = CreateGridItemTemplate();
            }
            else
            {
                // 列表视图模式
                var listPanelTemplate = new ItemsPanelTemplate();
                // List mode uses a VirtualizingStackPanel, so only rows near the viewport get
                // visual trees.
                var listFactory = new FrameworkElementFactory(typeof(VirtualizingStackPanel));
                listFactory.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Vertical);
                listPanelTemplate.VisualTree = listFactory;
                ArticlesGrid.ItemsPanel = listPanelTemplate;
                ArticlesGrid.ItemTemplate = CreateListItemTemplate();
            }

            // 设置数据源
            ArticlesGrid.ItemsSource = _allArticles;
        }

        /// <summary>
        /// The card is built with FrameworkElementFactory. Brushes are read from application
        /// resources when the template is built, not looked up later. A theme change therefore only
        /// takes effect when OnThemeChanged rebuilds the templates.
        /// </summary>
        private DataTemplate CreateGridItemTemplate()
        {
            var template = new DataTemplate();
            var factory = new FrameworkElementFactory(typeof(Border));

            // Border 容器样式 - 固定宽度确保一致性
            factory.SetValue(FrameworkElement.WidthProperty, 300.0);
            factory.SetValue(FrameworkElement.MarginProperty, new Thickness(10));
            factory.SetValue(Border.BackgroundProperty, System.Windows.Application.Current.Resources["SystemControlBackgroundAltHighBrush"]);
            factory.SetValue(Border.BorderBrushProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseMediumLowBrush"]);
            factory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            factory.SetValue(Border.ClipToBoundsProperty, true);
            factory.SetValue(Border.CursorProperty, System.Windows.Input.Cursors.Hand);
            // The card's Tag is bound to the article itself, and ArticleCard_Click reads the
            // article from it.
            factory.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding());
            // The handler is attached to the card's left mouse button down, not to a click.
            // Buttons inside the card are filtered out in ArticleCard_Click by walking up the
            // visual tree.
            factory.AddHandler(Border.MouseLeftButtonDownEvent, new System.Windows.Input.MouseButtonEventHandler(ArticleCard_Click));

            // 使用 Grid 作为根容器，结构更清晰
            var grid = new FrameworkElementFactory(typeof(Grid));

            // 定义行：图片区域 + 内容区域
            var rowDef1 = new FrameworkElementFactory(typeof(RowDefinition));
            rowDef1.SetValue(RowDefinition.HeightProperty, new GridLength(168.75));  // 频道视图图片区域固定高度 (300 * 9/16 = 168.75)
            grid.AppendChild(rowDef1);

            var rowDef2 = new FrameworkElementFactory(typeof(RowDefinition));
            rowDef2.SetValue(RowDefinition.HeightProperty, GridLength.Auto);
            grid.AppendChild(rowDef2);

            // ===== 行 0: 图片区域 (固定 16:9) =====
            var imageContainer = new FrameworkElementFactory(typeof(Grid));
            imageContainer.SetValue(Grid.RowProperty, 0);
            // Clipping makes the UniformToFill image below cut off its overflow rather than spill
            // outside the fixed-height row.
            imageContainer.SetValue(Border.ClipToBoundsProperty, true);

            // 图片容器 Border
            var imageBorder = new FrameworkElementFactory(typeof(Border));
            imageBorder.SetValue(Border.ClipToBoundsProperty, true);
            imageBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(7, 7, 0, 0));
            imageBorder.SetValue(FrameworkElement.MarginProperty, new Thickness(0));

            // 图片 - 使用 UniformToFill 保持比例并填满区域
            var image = new FrameworkElementFactory(typeof(Image));
            // UniformToFill keeps the aspect ratio and crops whatever does not fit the 300 by
            // 168.75 area.
            image.SetValue(Image.StretchProperty, Stretch.UniformToFill);
            var imageBinding = new Binding("ThumbnailUrl");
            imageBinding.Converter = new AsyncImageConverter();
            imageBinding.Mode = BindingMode.OneWay;
            image.SetBinding(Image.SourceProperty, imageBinding);
            imageBorder.AppendChild(image);

            imageContainer.AppendChild(imageBorder);

            // 视频标签（左上角）
            var tagOverlay = new FrameworkElementFactory(typeof(Border));
            tagOverlay.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            tagOverlay.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            tagOverlay.SetValue(Border.CornerRadiusProperty, new CornerRadius(8, 0, 6, 0));
            tagOverlay.SetValue(Border.PaddingProperty, new Thickness(10, 4, 10, 4));
            tagOverlay.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
            var bgBinding = new Binding("TagColor");
            bgBinding.Converter = new ColorNameConverter();
            tagOverlay.SetBinding(Border.BackgroundProperty, bgBinding);

            var tagText = new FrameworkElementFactory(typeof(TextBlock));
            tagText.SetBinding(TextBlock.TextProperty, new Binding("Tag"));
            tagText.SetValue(TextBlock.FontSizeProperty, 10.0);
            tagText.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            tagText.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
            tagOverlay.AppendChild(tagText);

            var visibilityBinding = new Binding("Tag");
            visibilityBinding.Converter = new EmptyStringToVisibilityConverter();
            tagOverlay.SetBinding(Border.VisibilityProperty, visibilityBinding);
            imageContainer.AppendChild(tagOverlay);

            // 插入图片区域
            grid.AppendChild(imageContainer);

            // ===== 行 1: 内容区域 =====
            var contentPanel = new FrameworkElementFactory(typeof(StackPanel));
            contentPanel.SetValue(Grid.RowProperty, 1);
            contentPanel.SetValue(FrameworkElement.MarginProperty, new Thickness(14, 12, 14, 14));

            // 标题 - 单行显示，超出部分省略
            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new Binding("DisplayTitle"));
            title.SetValue(TextBlock.FontSizeProperty, 16.0);
            title.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            // Trimming with an ellipsis works together with NoWrap and the 24 px MaxHeight to keep
            // the title on one line.
            title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis); // 超出显示省略号
            title.SetValue(FrameworkElement.MaxHeightProperty, 24.0); // 限制为一行 (16px * 1.5行距)
            title.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap); // 不换行
            title.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseHighBrush"]);
            title.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 12));
            contentPanel.AppendChild(title);

            // 标签 - 最多3个标签
            var tagsList = new FrameworkElementFactory(typeof(ItemsControl));
            // Tags are bound through LimitItemsConverter with MaxItems 3, so the card asks for no
            // more than three tag chips.
            tagsList.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Tags")
            {
                Converter = new LimitItemsConverter { MaxItems = 3 } // 最多显示3个标签
            });
            tagsList.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 10));

            var tagsPanel = new FrameworkElementFactory(typeof(WrapPanel));
            tagsPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal);
            var itemsPanelTemplate = new ItemsPanelTemplate();
            itemsPanelTemplate.VisualTree = tagsPanel;
            tagsList.SetValue(ItemsControl.ItemsPanelProperty, itemsPanelTemplate);

            var tagItemTemplate = new DataTemplate();
            var tagItemBorder = new FrameworkElementFactory(typeof(Border));
            tagItemBorder.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(33, 150, 243)));
            tagItemBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            tagItemBorder.SetValue(Border.PaddingProperty, new Thickness(8, 3, 8, 3));
            tagItemBorder.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 4));

            var tagItemText = new FrameworkElementFactory(typeof(TextBlock));
            tagItemText.SetBinding(TextBlock.TextProperty, new Binding());
            tagItemText.SetValue(TextBlock.FontSizeProperty, 11.0);
            tagItemText.SetValue(TextBlock.FontWeightProperty, FontWeights.Medium);
            tagItemText.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
            tagItemBorder.AppendChild(tagItemText);

            tagItemTemplate.VisualTree = tagItemBorder;
            tagsList.SetValue(ItemsControl.ItemTemplateProperty, tagItemTemplate);
            contentPanel.AppendChild(tagsList);

            // 评分信息区域 - VRDB评分 (仅网格视图)
            var ratingPanel = new FrameworkElementFactory(typeof(StackPanel));
            ratingPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ratingPanel.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 8));
            ratingPanel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            // VRDB图标
            var vrdbIcon = new FrameworkElementFactory(typeof(Image));
            // A relative URI to an application resource image. Each template build creates a new
            // BitmapImage for it.
            vrdbIcon.SetValue(Image.SourceProperty, new System.Windows.Media.Imaging.BitmapImage(new Uri("/assets/drawable/ic_stapler.png", UriKind.Relative)));
            vrdbIcon.SetValue(FrameworkElement.WidthProperty, 14.0);
            vrdbIcon.SetValue(FrameworkElement.HeightProperty, 14.0);
            vrdbIcon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            vrdbIcon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            ratingPanel.AppendChild(vrdbIcon);

            // VRDB评分
            var vrdbRating = new FrameworkElementFactory(typeof(TextBlock));
            // DisplayRating and DisplayRatingCount are article properties computed elsewhere. In
            // grid view this panel is always visible, while the list template hides its rating
            // group when DisplayRating is empty.
            vrdbRating.SetBinding(TextBlock.TextProperty, new Binding("DisplayRating"));
            vrdbRating.SetValue(TextBlock.FontSizeProperty, 12.0);
            vrdbRating.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            vrdbRating.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(255, 152, 0)));
            vrdbRating.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            vrdbRating.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            ratingPanel.AppendChild(vrdbRating);

            // VRDB评论数
            var vrdbRatingCount = new FrameworkElementFactory(typeof(TextBlock));
            vrdbRatingCount.SetBinding(TextBlock.TextProperty, new Binding("DisplayRatingCount"));
            vrdbRatingCount.SetValue(TextBlock.FontSizeProperty, 12.0);
            vrdbRatingCount.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseMediumBrush"]);
            vrdbRatingCount.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            ratingPanel.AppendChild(vrdbRatingCount);

            contentPanel.AppendChild(ratingPanel);

            // 接近底部：版本、容量 + 按钮行
            var bottomRow = new FrameworkElementFactory(typeof(Grid));
            bottomRow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 0));

            // 列定义
            var bottomCol1 = new FrameworkElementFactory(typeof(ColumnDefinition));
            // The star column takes the space left after the two Auto columns for the install and
            // favourite buttons, so version and size shrink first.
            bottomCol1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            bottomRow.AppendChild(bottomCol1);
            var bottomCol2 = new FrameworkElementFactory(typeof(ColumnDefinition));
            bottomCol2.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
            bottomRow.AppendChild(bottomCol2);
            var bottomCol3 = new FrameworkElementFactory(typeof(ColumnDefinition));
            bottomCol3.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
            bottomRow.AppendChild(bottomCol3);

            // 左侧：版本、容量
            var mainInfoStack = new FrameworkElementFactory(typeof(StackPanel));
            mainInfoStack.SetValue(Grid.ColumnProperty, 0);
            mainInfoStack.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            var versionLabelPanel = new FrameworkElementFactory(typeof(StackPanel));
            versionLabelPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            versionLabelPanel.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4));

            var versionLabel = new FrameworkElementFactory(typeof(TextBlock));
            versionLabel.SetValue(TextBlock.TextProperty, "版本：");
            versionLabel.SetValue(TextBlock.FontSizeProperty, 12.0);
            versionLabel.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            versionLabel.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseMediumBrush"]);
            versionLabelPanel.AppendChild(versionLabel);

            var versionText = new FrameworkElementFactory(typeof(TextBlock));
            versionText.SetBinding(TextBlock.TextProperty, new Binding("Version"));
            versionText.SetValue(TextBlock.FontSizeProperty, 12.0);
            versionText.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            versionText.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseMediumBrush"]);
            versionLabelPanel.AppendChild(versionText);
            mainInfoStack.AppendChild(versionLabelPanel);

            var sizeLabelPanel = new FrameworkElementFactory(typeof(StackPanel));
            sizeLabelPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            var sizeLabel = new FrameworkElementFactory(typeof(TextBlock));
            sizeLabel.SetValue(TextBlock.TextProperty, "容量：");
            sizeLabel.SetValue(TextBlock.FontSizeProperty, 12.0);
            sizeLabel.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            sizeLabel.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseMediumBrush"]);
            sizeLabelPanel.AppendChild(sizeLabel);

            var sizeText = new FrameworkElementFactory(typeof(TextBlock));
            sizeText.SetBinding(TextBlock.TextProperty, new Binding("FileSize"));
            sizeText.SetValue(TextBlock.FontSizeProperty, 12.0);
            sizeText.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            sizeText.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(76, 175, 80)));
            sizeLabelPanel.AppendChild(sizeText);
            mainInfoStack.AppendChild(sizeLabelPanel);

            bottomRow.AppendChild(mainInfoStack);

            // 下载按钮（右侧，不拉伸）
            var downloadButton = new FrameworkElementFactory(typeof(Button));
            downloadButton.SetValue(Grid.ColumnProperty, 1);
            downloadButton.SetValue(ContentControl.ContentProperty, "安装");
            downloadButton.SetValue(FrameworkElement.WidthProperty, 64.0);
            downloadButton.SetValue(FrameworkElement.HeightProperty, 32.0);
            downloadButton.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            downloadButton.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 0, 0));
            downloadButton.SetValue(Control.FontSizeProperty, 13.0);
            downloadButton.SetValue(Control.FontWeightProperty, FontWeights.Bold);
            downloadButton.SetValue(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0, 120, 212)));
            downloadButton.SetValue(Control.ForegroundProperty, System.Windows.Media.Brushes.White);
            downloadButton.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            downloadButton.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
            // The button's Tag carries the article, which DownloadButton_Click reads, with
            // DataContext as a fallback.
            downloadButton.SetBinding(FrameworkElement.TagProperty, new Binding());
            // Marking the Click event handled does not stop the card's earlier
            // MouseLeftButtonDown. The card handler skips these buttons by checking the click
            // source instead.
            downloadButton.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(DownloadButton_Click));

            var downloadButtonTemplate = new ControlTemplate(typeof(Button));
            var downloadButtonBorder = new FrameworkElementFactory(typeof(Border));
            // The custom template draws only a rounded border bound to the button's Background, so
            // the blue set above is what shows.
            downloadButtonBorder.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            downloadButtonBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            var downloadContentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            downloadContentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            downloadContentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            downloadButtonBorder.AppendChild(downloadContentPresenter);
            downloadButtonTemplate.VisualTree = downloadButtonBorder;
            downloadButton.SetValue(Control.TemplateProperty, downloadButtonTemplate);

            bottomRow.AppendChild(downloadButton);

            // 收藏按钮（下载按钮右侧，不拉伸）
            var favoriteButton = new FrameworkElementFactory(typeof(Button));
            favoriteButton.SetValue(Grid.ColumnProperty, 2);
            favoriteButton.SetValue(FrameworkElement.WidthProperty, 32.0);
            favoriteButton.SetValue(FrameworkElement.HeightProperty, 32.0);
            favoriteButton.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            favoriteButton.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
            favoriteButton.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            favoriteButton.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            favoriteButton.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
            favoriteButton.SetBinding(FrameworkElement.TagProperty, new Binding());
            favoriteButton.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(FavoriteButton_Click));

            var favoriteButtonTemplate = new ControlTemplate(typeof(Button));
            var favoriteButtonBorder = new FrameworkElementFactory(typeof(Border));
            favoriteButtonBorder.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);

            var favoriteIcon = new FrameworkElementFactory(typeof(Image));
            favoriteIcon.SetValue(FrameworkElement.WidthProperty, 20.0);
            favoriteIcon.SetValue(FrameworkElement.HeightProperty, 20.0);
            favoriteIcon.SetValue(Image.StretchProperty, Stretch.Uniform);
            favoriteIcon.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            favoriteIcon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            // 绑定收藏状态到图标源
            var favoriteIconBinding = new Binding("IsFavorite");
            // The icon source comes from IsFavorite through a converter. FavoriteButton_Click sets
            // IsFavorite and then refreshes the items, so the new icon appears.
            favoriteIconBinding.Converter = new Converters.BooleanToFavoriteIconConverter();
            favoriteIcon.SetBinding(Image.SourceProperty, favoriteIconBinding);
            favoriteIcon.SetValue(FrameworkElement.TagProperty, "FavoriteIcon");

            favoriteButtonBorder.AppendChild(favoriteIcon);
            favoriteButtonTemplate.VisualTree = favoriteButtonBorder;
            favoriteButton.SetValue(Control.TemplateProperty, favoriteButtonTemplate);

            bottomRow.AppendChild(favoriteButton);
            contentPanel.AppendChild(bottomRow);

            grid.AppendChild(contentPanel);

            factory.AppendChild(grid);
            template.VisualTree = factory;
            return template;
        }

        /// <summary>
        /// Builds a fixed 150-high row: a 240-wide image column on the left, and title, buttons,
        /// tags, rating, version, size and date on the right. It shares the resource lookup at
        /// build time, the Tag binding and the click handlers with the grid template.
        /// </summary>
        private DataTemplate CreateListItemTemplate()
        {
            var template = new DataTemplate();
            var factory = new FrameworkElementFactory(typeof(Border));

            // Border 容器样式 - 固定高度确保一致性
            factory.SetValue(FrameworkElement.HeightProperty, 150.0);
            factory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 6));
            factory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            factory.SetValue(Border.BackgroundProperty, System.Windows.Application.Current.Resources["SystemControlBackgroundAltHighBrush"]);
            factory.SetValue(Border.BorderBrushProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseMediumLowBrush"]);
            factory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            factory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            factory.SetValue(Border.ClipToBoundsProperty, true);
            factory.SetValue(Border.CursorProperty, System.Windows.Input.Cursors.Hand);
            factory.SetBinding(FrameworkElement.TagProperty, new System.Windows.Data.Binding());
            factory.AddHandler(Border.MouseLeftButtonDownEvent, new System.Windows.Input.MouseButtonEventHandler(ArticleCard_Click));

            // 使用 Grid 作为根容器，结构更清晰
            var grid = new FrameworkElementFactory(typeof(Grid));

            // 定义列：固定宽度的图片区域 + 自适应宽度的内容区域
            var colDef1 = new FrameworkElementFactory(typeof(ColumnDefinition));
            // A fixed 240-wide first column. The star column gives the rest of the row width to
            // the text area.
            colDef1.SetValue(ColumnDefinition.WidthProperty, new GridLength(240));
            grid.AppendChild(colDef1);

            var colDef2 = new FrameworkElementFactory(typeof(ColumnDefinition));
            colDef2.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            grid.AppendChild(colDef2);

            // ===== 列 0: 图片区域 (固定 16:9) =====
            var imageContainer = new FrameworkElementFactory(typeof(Grid));
            imageContainer.SetValue(Grid.ColumnProperty, 0);
            imageContainer.SetValue(FrameworkElement.WidthProperty, 240.0);
            imageContainer.SetValue(FrameworkElement.HeightProperty, 150.0);
            // The image area is fixed at 240 by 150 and clipped, so UniformToFill crops the
            // thumbnail to that box.
            imageContainer.SetValue(Border.ClipToBoundsProperty, true);

            // 图片容器 Border
            var imageBorder = new FrameworkElementFactory(typeof(Border));
            imageBorder.SetValue(Border.ClipToBoundsProperty, true);
            // Only the left corners are rounded, matching the outer border's radius minus its 1 px
            // edge.
            imageBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(7, 0, 0, 7));
            imageBorder.SetValue(FrameworkElement.MarginProperty, new Thickness(0));

            // 图片 - 使用 UniformToFill 保持比例并填满区域
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetValue(Image.StretchProperty, Stretch.UniformToFill);
            var imageBinding = new Binding("ThumbnailUrl");
            imageBinding.Converter = new AsyncImageConverter();
            imageBinding.Mode = BindingMode.OneWay;
            image.SetBinding(Image.SourceProperty, imageBinding);
            imageBorder.AppendChild(image);

            imageContainer.AppendChild(imageBorder);

            // 视频标签（左上角）
            var tagOverlay = new FrameworkElementFactory(typeof(Border));
            tagOverlay.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            tagOverlay.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            tagOverlay.SetValue(Border.CornerRadiusProperty, new CornerRadius(8, 0, 6, 0));
            tagOverlay.SetValue(Border.PaddingProperty, new Thickness(10, 4, 10, 4));
            tagOverlay.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
            var bgBinding = new Binding("TagColor");
            bgBinding.Converter = new ColorNameConverter();
            tagOverlay.SetBinding(Border.BackgroundProperty, bgBinding);

            var tagText = new FrameworkElementFactory(typeof(TextBlock));
            tagText.SetBinding(TextBlock.TextProperty, new Binding("Tag"));
            tagText.SetValue(TextBlock.FontSizeProperty, 10.0);
            tagText.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            tagText.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
            tagOverlay.AppendChild(tagText);

            var visibilityBinding = new Binding("Tag");
            visibilityBinding.Converter = new EmptyStringToVisibilityConverter();
            tagOverlay.SetBinding(Border.VisibilityProperty, visibilityBinding);
            imageContainer.AppendChild(tagOverlay);

            // 插入图片区域
            grid.AppendChild(imageContainer);

            // ===== 列 1: 内容区域 =====
            var contentPanel = new FrameworkElementFactory(typeof(StackPanel));
            contentPanel.SetValue(Grid.ColumnProperty, 1);
            contentPanel.SetValue(FrameworkElement.MarginProperty, new Thickness(14));
            // Top alignment keeps the content at the top of the fixed 150 row when the text is
            // shorter than the row.
            contentPanel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);

            // 标题行 - 使用 Grid 布局
            var titleRow = new FrameworkElementFactory(typeof(Grid));
            titleRow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 10));

            var titleCol1 = new FrameworkElementFactory(typeof(ColumnDefinition));
            titleCol1.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star));
            titleRow.AppendChild(titleCol1);
            var titleCol2 = new FrameworkElementFactory(typeof(ColumnDefinition));
            titleCol2.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
            titleRow.AppendChild(titleCol2);

            // 标题文本（不自动换行，最多一行）
            var title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetValue(Grid.ColumnProperty, 0);
            title.SetBinding(TextBlock.TextProperty, new Binding("DisplayTitle"));
            title.SetValue(TextBlock.FontSizeProperty, 17.0);
            title.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            title.SetValue(FrameworkElement.MaxHeightProperty, 24.0); // 限制为一行
            title.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            title.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseHighBrush"]);
            title.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
            titleRow.AppendChild(title);

            // 右侧按钮组：安装按钮 + 收藏按钮（不拉伸）
            var buttonPanel = new FrameworkElementFactory(typeof(StackPanel));
            // The button group sits in the Auto column beside the title, so a long title is
            // trimmed before the buttons are pushed out.
            buttonPanel.SetValue(Grid.ColumnProperty, 1);
            buttonPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            buttonPanel.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);

            // 安装按钮
            var downloadButton = new FrameworkElementFactory(typeof(Button));
            downloadButton.SetValue(ContentControl.ContentProperty, "安装");
            downloadButton.SetValue(FrameworkElement.WidthProperty, 72.0);
            downloadButton.SetValue(FrameworkElement.HeightProperty, 34.0);
            downloadButton.SetValue(Control.FontSizeProperty, 13.0);
            downloadButton.SetValue(Control.FontWeightProperty, FontWeights.Bold);
            downloadButton.SetValue(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(0, 120, 212)));
            downloadButton.SetValue(Control.ForegroundProperty, System.Windows.Media.Brushes.White);
            downloadButton.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            downloadButton.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
            downloadButton.SetBinding(FrameworkElement.TagProperty, new Binding());
            downloadButton.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(DownloadButton_Click));

            var downloadButtonTemplate = new ControlTemplate(typeof(Button));
            var downloadButtonBorder = new FrameworkElementFactory(typeof(Border));
            downloadButtonBorder.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            downloadButtonBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            var downloadContentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            downloadContentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            downloadContentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            downloadButtonBorder.AppendChild(downloadContentPresenter);
            downloadButtonTemplate.VisualTree = downloadButtonBorder;
            downloadButton.SetValue(Control.TemplateProperty, downloadButtonTemplate);

            buttonPanel.AppendChild(downloadButton);

            // 收藏按钮
            var favoriteButton = new FrameworkElementFactory(typeof(Button));
            favoriteButton.SetValue(FrameworkElement.WidthProperty, 34.0);
            favoriteButton.SetValue(FrameworkElement.HeightProperty, 34.0);
            favoriteButton.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
            favoriteButton.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            favoriteButton.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            favoriteButton.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
            favoriteButton.SetBinding(FrameworkElement.TagProperty, new Binding());
            favoriteButton.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(FavoriteButton_Click));

            var favoriteButtonTemplate = new ControlTemplate(typeof(Button));
            var favoriteButtonBorder = new FrameworkElementFactory(typeof(Border));
            favoriteButtonBorder.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);

            var favoriteIcon = new FrameworkElementFactory(typeof(Image));
            favoriteIcon.SetValue(FrameworkElement.WidthProperty, 20.0);
            favoriteIcon.SetValue(FrameworkElement.HeightProperty, 20.0);
            favoriteIcon.SetValue(Image.StretchProperty, Stretch.Uniform);
            favoriteIcon.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            favoriteIcon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            // 绑定收藏状态到图标源
            var favoriteIconBinding = new Binding("IsFavorite");
            favoriteIconBinding.Converter = new Converters.BooleanToFavoriteIconConverter();
            favoriteIcon.SetBinding(Image.SourceProperty, favoriteIconBinding);
            favoriteIcon.SetValue(FrameworkElement.TagProperty, "FavoriteIcon");

            favoriteButtonBorder.AppendChild(favoriteIcon);
            favoriteButtonTemplate.VisualTree = favoriteButtonBorder;
            favoriteButton.SetValue(Control.TemplateProperty, favoriteButtonTemplate);

            buttonPanel.AppendChild(favoriteButton);

            titleRow.AppendChild(buttonPanel);

            contentPanel.AppendChild(titleRow);

            // 标签 - 最多3个标签
            var tags = new FrameworkElementFactory(typeof(ItemsControl));
            tags.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Tags")
            {
                Converter = new LimitItemsConverter { MaxItems = 3 } // 最多显示3个标签
            });
            tags.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 10));
            var tagsPanel = new FrameworkElementFactory(typeof(WrapPanel));
            tagsPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal);
            var tagsItemsPanelTemplate = new ItemsPanelTemplate();
            tagsItemsPanelTemplate.VisualTree = tagsPanel;
            tags.SetValue(ItemsControl.ItemsPanelProperty, tagsItemsPanelTemplate);

            var tagsItemTemplate = new DataTemplate();
            var itemBorder = new FrameworkElementFactory(typeof(Border));
            itemBorder.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromRgb(33, 150, 243)));
            itemBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            itemBorder.SetValue(Border.PaddingProperty, new Thickness(8, 3, 8, 3));
            itemBorder.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 4));

            var itemText = new FrameworkElementFactory(typeof(TextBlock));
            itemText.SetBinding(TextBlock.TextProperty, new Binding());
            itemText.SetValue(TextBlock.FontSizeProperty, 11.0);
            itemText.SetValue(TextBlock.FontWeightProperty, FontWeights.Medium);
            itemText.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
            itemBorder.AppendChild(itemText);

            tagsItemTemplate.VisualTree = itemBorder;
            tags.SetValue(ItemsControl.ItemTemplateProperty, tagsItemTemplate);
            contentPanel.AppendChild(tags);

            // 评分和版本容量行（图标-评分-人数-版本-容量）
            var ratingAndInfoPanel = new FrameworkElementFactory(typeof(StackPanel));
            ratingAndInfoPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ratingAndInfoPanel.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 0));

            // 左侧：评分信息（图标 + VR评分）- 无评分时自动隐藏
            var ratingGroup = new FrameworkElementFactory(typeof(StackPanel));
            ratingGroup.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ratingGroup.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 16, 0));
            ratingGroup.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            ratingGroup.SetBinding(FrameworkElement.VisibilityProperty, new Binding("DisplayRating")
            {
                Converter = new EmptyStringToVisibilityConverter()
            });  // 关键：只有当DisplayRating不为空时才显示  

            // VRDB图标
            var vrdbRatingIcon = new FrameworkElementFactory(typeof(Image));
            vrdbRatingIcon.SetValue(Image.SourceProperty, new System.Windows.Media.Imaging.BitmapImage(new Uri("/assets/drawable/ic_stapler.png", UriKind.Relative)));
            vrdbRatingIcon.SetValue(FrameworkElement.WidthProperty, 14.0);
            vrdbRatingIcon.SetValue(FrameworkElement.HeightProperty, 14.0);
            vrdbRatingIcon.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            vrdbRatingIcon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            ratingGroup.AppendChild(vrdbRatingIcon);

            // VRDB评分
            var vrdbRating = new FrameworkElementFactory(typeof(TextBlock));
            vrdbRating.SetBinding(TextBlock.TextProperty, new Binding("DisplayRating"));
            vrdbRating.SetValue(TextBlock.FontSizeProperty, 12.0);
            vrdbRating.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            vrdbRating.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(255, 152, 0)));
            vrdbRating.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
            vrdbRating.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            ratingGroup.AppendChild(vrdbRating);

            // VRDB评论数
            var vrdbRatingCount = new FrameworkElementFactory(typeof(TextBlock));
            vrdbRatingCount.SetBinding(TextBlock.TextProperty, new Binding("DisplayRatingCount"));
            vrdbRatingCount.SetValue(TextBlock.FontSizeProperty, 12.0);
            vrdbRatingCount.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            vrdbRatingCount.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseMediumBrush"]);
            vrdbRatingCount.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            ratingGroup.AppendChild(vrdbRatingCount);

            ratingAndInfoPanel.AppendChild(ratingGroup);

            // 右侧：版本、容量信息（水平排列）
            var versionPanel = new FrameworkElementFactory(typeof(StackPanel));
            versionPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            versionPanel.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 16, 0));
            versionPanel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            var versionLabelRight = new FrameworkElementFactory(typeof(TextBlock));
            versionLabelRight.SetValue(TextBlock.TextProperty, "版本：");
            versionLabelRight.SetValue(TextBlock.FontSizeProperty, 12.0);
            versionLabelRight.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            versionLabelRight.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseMediumBrush"]);
            versionPanel.AppendChild(versionLabelRight);

            var versionText = new FrameworkElementFactory(typeof(TextBlock));
            versionText.SetBinding(TextBlock.TextProperty, new Binding("Version"));
            versionText.SetValue(TextBlock.FontSizeProperty, 12.0);
            versionText.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            versionText.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseMediumBrush"]);
            versionPanel.AppendChild(versionText);

            ratingAndInfoPanel.AppendChild(versionPanel);

            var sizePanel = new FrameworkElementFactory(typeof(StackPanel));
            sizePanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            sizePanel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

            var sizeLabelRight = new FrameworkElementFactory(typeof(TextBlock));
            sizeLabelRight.SetValue(TextBlock.TextProperty, "容量：");
            sizeLabelRight.SetValue(TextBlock.FontSizeProperty, 12.0);
            sizeLabelRight.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            sizeLabelRight.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseMediumBrush"]);
            sizePanel.AppendChild(sizeLabelRight);

            var sizeText = new FrameworkElementFactory(typeof(TextBlock));
            sizeText.SetBinding(TextBlock.TextProperty, new Binding("FileSize"));
            sizeText.SetValue(TextBlock.FontSizeProperty, 12.0);
            sizeText.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            sizeText.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(76, 175, 80)));
            sizePanel.AppendChild(sizeText);

            ratingAndInfoPanel.AppendChild(sizePanel);
            contentPanel.AppendChild(ratingAndInfoPanel);

            // 底部：发布时间
            var date = new FrameworkElementFactory(typeof(TextBlock));
            // The date is shown as received from the metadata's DateNormal, and is empty until
            // that fill completes.
            date.SetBinding(TextBlock.TextProperty, new Binding("Date"));
            date.SetValue(TextBlock.FontSizeProperty, 11.0);
            date.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            date.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 8, 0, 0));
            date.SetValue(TextBlock.ForegroundProperty, System.Windows.Application.Current.Resources["SystemControlForegroundBaseMediumBrush"]);
            contentPanel.AppendChild(date);

            grid.AppendChild(contentPanel);

            factory.AppendChild(grid);
            template.VisualTree = factory;
            return template;
        }

        /// <summary>
        /// Opens the article detail page for a click on the card, except when the click landed
        /// inside one of the card's buttons. Any exception is swallowed silently.
        /// </summary>
        private void ArticleCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // 获取 Border 的 Tag（包含文章数据）
                var border = sender as Border;
                if (border == null)
                {
                    return;
                }

                // 检查点击位置是否在按钮上（如果是按钮则不处理，让按钮自己处理）
                var originalSource = e.OriginalSource as DependencyObject;
                // Example: clicking the heart image walks from Image to Border to Button and
                // returns there. Clicking the title walks up to the card border without meeting a
                // Button, and then navigates.
                while (originalSource != null && originalSource != border)
                {
                    if (originalSource is Button)
                    {
                        // 点击的是按钮，不处理卡片点击事件
                        return;
                    }
                    originalSource = System.Windows.Media.VisualTreeHelper.GetParent(originalSource);
                }

                // 获取文章数据：优先使用 Tag，如果 Tag 为 null 则尝试获取 DataContext
                var article = border.Tag as TallaNexArticle ?? border.DataContext as TallaNexArticle;
                if (article == null)
                {
                    return;
                }

                NavigateToArticleDetail(article.Id);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Guards against repeated clicks per article Id, swaps the button content for a spinner
        /// and disables the button, awaits StartDownload, then always restores the button. Errors
        /// that escape are shown as a download failure.
        /// </summary>
        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 阻止事件冒泡，防止触发父容器的点击
                e.Handled = true;

                var button = sender as Button;
                // Tag first, then DataContext, as in the card handler. A button with neither does
                // nothing.
                var article = button?.Tag as TallaNexArticle ?? button?.DataContext as TallaNexArticle;

                if (article != null)
                {
                    // 防止重复点击：如果该文章正在下载加载中，直接返回
                    if (_downloadingArticles.Contains(article.Id))
                    {
                        return;
                    }

                    // 标记该文章为下载中
                    _downloadingArticles.Add(article.Id);

                    // 禁用按钮并显示 ProgressRing
                    button.IsEnabled = false;
                    // The original content (the install label) is kept so the finally can put it
                    // back after the spinner.
                    var originalContent = button.Content;

                    var loadingStack = new StackPanel
                    {
                        Orientation = Orientation.Horizontal
                    };

                    var progressRing = new ModernWpf.Controls.ProgressRing
                    {
                        Width = 16,
                        Height = 16,
                        IsActive = true,
                        Margin = new Thickness(0, 0, 6, 0)
                    };
                    var loadingText = new System.Windows.Controls.TextBlock
                    {
                        Text = "加载",
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = System.Windows.Media.Brushes.White
                    };

                    loadingStack.Children.Add(progressRing);
                    loadingStack.Children.Add(loadingText);
                    button.Content = loadingStack;

                    // The finally restores the button and removes the Id even when StartDownload
                    // throws. The exception then reaches the outer catch and its message box.
                    try
                    {
                        // 直接开始下载，StartDownload 里的 GetDownloadUrl 会触发服务器校验
                        // 如果 token 过期，会抛出 TokenExpiredException
                        await StartDownload(article);
                    }
                    finally
                    {
                        // 恢复按钮状态
                        button.Content = originalContent;
                        button.IsEnabled = true;

                        // 移除下载中标记
                        _downloadingArticles.Remove(article.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"下载失败: {ex.Message}", owner: Window.GetWindow(this));
            }
        }

        // 收藏按钮点击事件
        private async void FavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 阻止事件冒泡，防止触发父容器的点击
                e.Handled = true;

                var button = sender as Button;
                // The same Tag-then-DataContext lookup as the install button.
                var article = button?.Tag as TallaNexArticle ?? button?.DataContext as TallaNexArticle;

                if (article == null) return;

                // 检查登录状态
                var userState = UserStateManager.LoadUserState();
                // Without a login the user may log in through a modal window. Declining, or a
                // failed login, ends the click with no request.
                if (userState == null || !userState.IsLoggedIn || string.IsNullOrEmpty(userState.Token))
                {
                    // 未登录，提示用户登录
                    var result = ModernMessageBox.ShowQuestion("收藏需要登录，是否现在登录？", "提示", owner: Window.GetWindow(this));
                    if (result)
                    {
                        var loginWindow = new TallaNexLoginWindow
                        {
                            Owner = Window.GetWindow(this)
                        };

                        // The user state is read again only after a confirmed login, so the token
                        // below comes from the new session.
                        if (loginWindow.ShowDialog() == true && loginWindow.LoginSuccessful)
                        {
                            // 用户登录成功后，重新加载用户状态获取最新token
                            userState = UserStateManager.LoadUserState();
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

                // The button stays disabled while the toggle request runs, which blocks double
                // toggles on this button. The finally re-enables it.
                button.IsEnabled = false;

                // The article Id is parsed as an int for the toggle request. A non-numeric Id
                // throws FormatException, which the general catch below reports as a failed
                // favourite action.
                try
                {
                    // 调用收藏/取消收藏 API
                    var isFavorite = await TallaNexApiClient.ToggleFavorite(int.Parse(article.Id), userState.Token);

                    // 直接更新文章的收藏状态（会自动触发 UI 更新）
                    article.IsFavorite = isFavorite;

                    // 刷新当前列表项显示  
                    Dispatcher.Invoke(() =>
                    {
                        // Regenerates the item views so the changed IsFavorite shows through the
                        // icon converter.
                        ArticlesGrid.Items.Refresh();
                    });

                    // 使用通知区而不是 MessageBox
                    string message = isFavorite ? "✅ 已添加到收藏" : "✅ 已取消收藏";
                    ShowNotification(message);
                }
                catch (TokenExpiredException)
                {
                    // 收藏操作时 token 过期，提示用户重新登录
                    ModernMessageBox.ShowWarning(
                        "登录已过期，请重新登录",
                        "提示",
                        owner: Window.GetWindow(this));
                    // 不清除 token，保留原有数据，用户重新登录时自动更新
                }
                catch (Exception ex)
                {
                    // Other failures leave IsFavorite unchanged, since it is set only after the
                    // request succeeds.
                    ModernMessageBox.ShowError($"收藏操作失败: {ex.Message}", owner: Window.GetWindow(this));
                }
                finally
                {
                    button.IsEnabled = true;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates a new detail page for each click. Leaving this page through navigation raises
        /// Unloaded, which saves the snapshot. When the page is not hosted by a navigation service,
        /// the null-conditional makes this do nothing.
        /// </summary>
        private void NavigateToArticleDetail(string articleId)
        {
            try
            {
                // 创建新的详情页面实例
                var detailPage = new TallaNexArticleDetailPage(articleId);

                // 使用 NavigationService 导航（Frame.Navigate）
                NavigationService?.Navigate(detailPage);
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"打开详情失败: {ex.Message}", owner: Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Runs three stages: make sure there is a login, check that the token is still valid, then
        /// fetch the download options and show them in a modal dialog. Each stage may end the flow
        /// quietly when the user declines or the login fails.
        /// </summary>
        private async Task StartDownload(TallaNexArticle article)
        {
            try
            {
                // 检查登录状态
                var userState = UserStateManager.LoadUserState();
                // The same login prompt as for favourites. After a successful login the state is
                // read again before the token check.
                if (userState == null || !userState.IsLoggedIn || string.IsNullOrEmpty(userState.Token))
                {
                    var result = ModernMessageBox.ShowQuestion("下载需要登录，是否现在登录？", "提示", owner: Window.GetWindow(this));
                    if (result)
                    {
                        var loginWindow = new TallaNexLoginWindow
                        {
                            Owner = Window.GetWindow(this)
                        };

                        if (loginWindow.ShowDialog() == true && loginWindow.LoginSuccessful)
                        {
                            // 用户登录成功后，重新加载用户状态获取最新token
                            userState = UserStateManager.LoadUserState();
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

                // 如果有保存的 token，先检查是否有效
                if (userState != null && !string.IsNullOrEmpty(userState.Token))
                {
                    // A token is checked before the download request. On an invalid token the
                    // stored state is cleared and the user is asked to log in again.
                    var isTokenValid = await TallaNexApiClient.ValidateToken(userState.Token);
                    if (!isTokenValid)
                    {
                        // Token 已过期，提示用户重新登录
                        UserStateManager.ClearUserState();
                        var reLoginResult = ModernMessageBox.ShowQuestion("登录已过期，请重新登录后继续下载", "登录过期", owner: Window.GetWindow(this));
                        if (!reLoginResult)
                        {
                            return;
                        }

                        var loginWindow = new TallaNexLoginWindow
                        {
                            Owner = Window.GetWindow(this)
                        };

                        if (loginWindow.ShowDialog() == true && loginWindow.LoginSuccessful)
                        {
                            // 重新登录成功，重新加载用户状态获取最新 token，继续执行下载逻辑
                            userState = UserStateManager.LoadUserState();
                        }
                        else
                        {
                            return;
                        }
                    }
                }

                // 获取下载链接
                var downloadOptions = await TallaNexApiClient.GetDownloadUrl(article.Id, userState.Token);
                // A null or empty result is reported as a warning rather than an error, suggesting
                // a missing permission.
                if (downloadOptions == null || !downloadOptions.Any())
                {
                    ModernMessageBox.ShowWarning("未找到下载链接。\n可能需要VIP权限或评论后才能下载。", "提示", owner: Window.GetWindow(this));
                    return;
                }

                // 显示下载选择对话框
                var dialog = new DownloadSelectionDialog(article, downloadOptions)
                {
                    Owner = Window.GetWindow(this)
                };
                // The dialog is modal, so the caller's button stays in its loading state until the
                // dialog closes.
                dialog.ShowDialog();

            }
            catch (TokenExpiredException)
            {
                // 被服务器校验拦截，token 确实过期了
                ModernMessageBox.ShowError("登录已过期，请重新登录。", "错误", owner: Window.GetWindow(this));
                // Raised when the server rejects the token during the download request itself. The
                // stored state is cleared after the message.
                UserStateManager.ClearUserState();
            }
            catch (Exception ex)
            {
                ModernMessageBox.ShowError($"获取下载链接失败：{ex.Message}", owner: Window.GetWindow(this));
            }
        }

        /// <summary>
        /// Shows "page current/total". Because _currentPage rises with each scroll-triggered load,
        /// this is the last page fetched, not the page under the viewport.
        /// </summary>
        private void UpdatePageNavigation()
        {
            // 更新页码显示
            if (PageInfo != null)
            {
                PageInfo.Text = $"第 {_currentPage}/{_totalPages} 页";
            }
        }

        private void PageInfo_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // With one page or less there is nothing to jump to, so no dialog opens.
            if (_totalPages <= 1)
                return;

            var dialog = new QuestCastingTool.Windows.PageJumpDialog(_currentPage, _totalPages)
            {
                Owner = Window.GetWindow(this)
            };

            // Only a confirmed dialog jumps. JumpToPage checks the bounds again.
            if (dialog.ShowDialog() == true)
            {
                JumpToPage(dialog.TargetPage);
            }
        }

        /// <summary>
        /// Shows one chosen page in place of the whole list. Scrolling afterwards appends the pages
        /// that follow it.
        /// </summary>
        private async void JumpToPage(int targetPage)
        {
            // Example: with 12 pages and page 3 current, targets 0, 13 and 3 are ignored, while 7
            // loads page 7.
            if (targetPage < 1 || targetPage > _totalPages || targetPage == _currentPage)
                return;

            _currentPage = targetPage;
            _allArticles.Clear();
            // resetPage false keeps _currentPage at the target, since a reset would force page 1.
            // The list is cleared just above, so only the target page shows.
            await LoadArticles(resetPage: false);
            // Scrolls to the top after the await, so the new page is shown from its first item.
            ArticlesScrollViewer.ScrollToTop();
        }

        /// <summary>
        /// Runs through Dispatcher.Invoke so that loads can call it from any thread. The loading
        /// panel and the list swap visibility, so exactly one of them is shown.
        /// </summary>
        private void ShowLoading(bool show)
        {
            Dispatcher.Invoke(() =>
            {
                if (LoadingPanel != null && ArticlesScrollViewer != null)
                {
                    LoadingPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    ArticlesScrollViewer.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// The error panel hides the list as well. Only HideError, called at the start of each
        /// reset load, removes it. The list comes back when ShowLoading(false) runs after a
        /// successful load.
        /// </summary>
        private void ShowError(string message)
        {
            Dispatcher.Invoke(() =>
            {
                if (ErrorText != null && ErrorPanel != null && ArticlesScrollViewer != null)
                {
                    ErrorText.Text = message;
                    ErrorPanel.Visibility = Visibility.Visible;
                    ArticlesScrollViewer.Visibility = Visibility.Collapsed;
                }
            });
        }

        /// <summary>
        /// Touches only the error panel. The list's visibility is left to ShowLoading.
        /// </summary>
        private void HideError()
        {
            Dispatcher.Invoke(() =>
            {
                if (ErrorPanel != null)
                {
                    ErrorPanel.Visibility = Visibility.Collapsed;
                }
            });
        }

        // 显示通知消息（自动淡出消失）
        private void ShowNotification(string message)
        {
            // Queued with InvokeAsync, so the caller does not wait for it. Each call adds its own
            // banner, which fades in, stays for 3 seconds, fades out and is removed. Two calls
            // within that time put their banners at the same spot.
            Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // 获取页面根Grid（包含RowDefinitions）
                    var pageGrid = Content as System.Windows.Controls.Grid;
                    // The banner needs the page's root element to be a Grid. With any other root,
                    // nothing is shown.
                    if (pageGrid == null) return;

                    // 创建通知容器
                    var notificationBorder = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(76, 175, 80)), // 绿色背景
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(16, 12, 16, 12),
                        MaxWidth = 400,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Top,
                        Margin = new Thickness(0, 16, 0, 0),
                        Opacity = 0
                    };

                    // 添加阴影效果
                    notificationBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = System.Windows.Media.Colors.Black,
                        Opacity = 0.3,
                        ShadowDepth = 4,
                        BlurRadius = 12
                    };

                    // 创建文本块
                    var textBlock = new System.Windows.Controls.TextBlock
                    {
                        Text = message,
                        Foreground = new SolidColorBrush(System.Windows.Media.Colors.White),
                        FontSize = 14,
                        FontWeight = FontWeights.Medium,
                        TextAlignment = System.Windows.TextAlignment.Center,
                        TextWrapping = System.Windows.TextWrapping.Wrap
                    };

                    notificationBorder.Child = textBlock;

                    // 将通知放在页面最上方
                    Grid.SetRowSpan(notificationBorder, pageGrid.RowDefinitions.Count > 0 ? pageGrid.RowDefinitions.Count : 1);
                    // The banner spans every row and column so it can sit top-centre over the
                    // whole page. Example: 3 row definitions give a span of 3, and none gives 1.
                    // ZIndex 999 keeps it above the other children.
                    Grid.SetColumnSpan(notificationBorder, pageGrid.ColumnDefinitions.Count > 0 ? pageGrid.ColumnDefinitions.Count : 1);
                    Panel.SetZIndex(notificationBorder, 999);

                    // 添加到页面Grid
                    pageGrid.Children.Add(notificationBorder);

                    // 淡入动画
                    var fadeInAnimation = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(300)
                    };

                    // 下滑动画
                    var slideInAnimation = new System.Windows.Media.Animation.ThicknessAnimation
                    {
                        From = new Thickness(0, -50, 0, 0),
                        To = new Thickness(0, 16, 0, 0),
                        Duration = TimeSpan.FromMilliseconds(300),
                        EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                    };

                    // The fade-in and the slide-in run together for 300 ms. The slide moves the
                    // top margin from -50 to 16 with an ease-out curve.
                    notificationBorder.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
                    notificationBorder.BeginAnimation(FrameworkElement.MarginProperty, slideInAnimation);

                    // 3秒后淡出
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(3)
                    };

                    // The timer is stopped on its first tick, so it fires only once per banner.
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();

                        // 淡出动画
                        var fadeOutAnimation = new System.Windows.Media.Animation.DoubleAnimation
                        {
                            From = 1,
                            To = 0,
                            Duration = TimeSpan.FromMilliseconds(300)
                        };

                        // The banner is removed only after the fade-out completes, so it
                        // disappears smoothly. Any failure of the removal is swallowed.
                        fadeOutAnimation.Completed += (sender, args) =>
                        {
                            try
                            {
                                pageGrid.Children.Remove(notificationBorder);
                            }
                            catch { }
                        };

                        notificationBorder.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
                    };

                    timer.Start();
                }
                catch (Exception)
                {
                }
            });
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // A full reset: page 1 with the current mode, search, sort and filters.
            await LoadArticles(resetPage: true);
        }

        /// <summary>
        /// Switching the view mode only rebuilds the templates and rebinds the list already loaded.
        /// No request is made.
        /// </summary>
        private void ViewModeToggleButton_Click(object sender, RoutedEventArgs e)
        {
            _isGridView = !_isGridView;
            UpdateViewModeButton();
            UpdateArticlesView();
        }

        private void UpdateViewModeButton()
        {
            if (ViewModeToggleButton == null) return;

            // 切换图标
            if (ViewModeToggleButton.Content is TextBlock textBlock)
            {
                // The icon and tooltip change only when the button's content is a TextBlock.
                // Otherwise the button is left unchanged.
                textBlock.Text = _isGridView ? "▦" : "☰";
                ViewModeToggleButton.ToolTip = _isGridView ? "切换到列表视图" : "切换到网格视图";
            }
        }

        /// <summary>
        /// Toggles between "all" and favourites mode. A logged-out user is asked to log in first.
        /// LoadArticles reads the new login state itself and checks it again.
        /// </summary>
        private async void FavoritesFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // 检查用户是否已登录
            var userState = UserStateManager.LoadUserState();
            if (userState == null || !userState.IsLoggedIn || string.IsNullOrEmpty(userState.Token))
            {
                // 未登录，提示用户登录
                var result = ModernMessageBox.ShowQuestion("查看收藏需要登录，是否现在登录？", "提示", owner: Window.GetWindow(this));
                if (result)
                {
                    var loginWindow = new TallaNexLoginWindow
                    {
                        Owner = Window.GetWindow(this)
                    };

                    // No reload of the state is needed here, because the favourites branch of
                    // LoadArticles reads the user state on each call.
                    if (loginWindow.ShowDialog() == true && loginWindow.LoginSuccessful)
                    {
                        // 登录成功，继续切换到收藏视图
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

            // 切换收藏过滤状态
            _showOnlyFavorites = !_showOnlyFavorites;
            // The button's look is updated before the reload. If the reload finds no valid login,
            // it turns the mode off again and restores the look.
            UpdateFavoritesFilterButton();

            // 重新加载文章
            await LoadArticles(resetPage: true);

            // 显示提示消息
            string message = _showOnlyFavorites ? "✅ 已切换到\"我的收藏\"视图" : "✅ 已切换到\"全部内容\"视图";
            // The message is picked after the load, so if the load dropped favourites mode, the
            // notification says "all content".
            ShowNotification(message);
        }

        /// <summary>
        /// Favourites mode gets a blue background and the filled heart image. "All" mode gets the
        /// theme brush and the empty heart. The image swap happens only when the button's content
        /// is an Image.
        /// </summary>
        private void UpdateFavoritesFilterButton()
        {
            if (FavoritesFilterButton == null) return;

            // 更新按钮外观反映当前状态
            if (_showOnlyFavorites)
            {
                // 显示当前是"我的收藏"模式
                FavoritesFilterButton.Background = new SolidColorBrush(Color.FromRgb(0, 120, 212));
                if (FavoritesFilterButton.Content is Image image)
                {
                    image.Source = new BitmapImage(new Uri("/assets/drawable/ic_love_1.png", UriKind.Relative));
                }
            }
            else
            {
                // 用户处于"全部"模式，恢复按钮外观
                FavoritesFilterButton.Background = System.Windows.Application.Current.Resources["SystemControlBackgroundChromeMediumLowBrush"] as Brush;
                if (FavoritesFilterButton.Content is Image image)
                {
                    image.Source = new BitmapImage(new Uri("/assets/drawable/ic_love_0.png", UriKind.Relative));
                }
            }
        }

        /// <summary>
        /// A filter item's Tag has the form "slot,value". Example: "2,xyz" sets _selectedTags[2] to
        /// "xyz", while "2," sets it to null, clearing that filter. The slot number must be 0 to 4
        /// to address the five filter slots.
        /// </summary>
        private async void FilterComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selectedItem = (sender as ComboBox)?.SelectedItem as ComboBoxItem;
            if (selectedItem != null)
            {
                var tag = selectedItem.Tag?.ToString();
                if (!string.IsNullOrEmpty(tag))
                {
                    var parts = tag.Split(',');
                    // Exactly two parts are required, so a value containing a comma, or a Tag
                    // without a comma, is ignored without a reload.
                    if (parts.Length == 2 && int.TryParse(parts[0], out var index))
                    {
                        _selectedTags[index] = string.IsNullOrEmpty(parts[1]) ? null : parts[1];
                        await LoadArticles(resetPage: true);
                    }
                }
            }
        }

        /// <summary>
        /// Only shows or hides the clear button. A search runs only on Enter or on the search
        /// button.
        /// </summary>
        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // 当搜索框文本改变时，更新清除按钮的显示状态
            if (ClearSearchButton != null)
            {
                ClearSearchButton.Visibility = string.IsNullOrEmpty(SearchBox.Text) ?
                    Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// In favourites mode, clearing drops only the search term. In "all" mode it also resets
        /// the page, all filter slots and the sort to "new" before reloading.
        /// </summary>
        private async void ClearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            // 清空搜索框内容
            SearchBox.Text = "";

            // 清空搜索查询
            _searchQuery = "";

            // 根据当前是否处于"我的收藏"模式，决定是否重新加载
            if (_showOnlyFavorites)
            {
                // 在"我的收藏"模式下，清除搜索只是去掉搜索条件，继续显示收藏
                await LoadArticles(resetPage: true);
            }
            else
            {
                // 在"全部"模式下，清除搜索会回到全部文章
                _currentPage = 1;
                _selectedTags = new List<string> { null, null, null, null, null };
                _currentSort = "new";
                await LoadArticles(resetPage: true);
            }
        }

        private void SearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                PerformSearch();
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            PerformSearch();
        }

        /// <summary>
        /// The text is trimmed first, so a query of only spaces counts as empty. An empty query
        /// resets the search, filters and sort, and leaves favourites mode before reloading.
        /// </summary>
        private async void PerformSearch()
        {
            var searchText = SearchBox.Text.Trim();
            if (string.IsNullOrEmpty(searchText))
            {
                // 清空搜索框，表示恢复正常浏览
                _searchQuery = "";
                _currentPage = 1;
                _selectedTags = new List<string> { null, null, null, null, null };
                _currentSort = "new";
                _showOnlyFavorites = false;
                UpdateFavoritesFilterButton();  // 清空搜索时回到"全部"模式
                await LoadArticles(resetPage: true);
                return;
            }

            // A non-empty query is stored as is and the list reloads from page 1 in the current
            // mode.
            _searchQuery = searchText;

            // 直接搜索，不自动切换到收藏视图
            // 用户的模式保持不变，搜索只是在当前模式下进行过滤
            await LoadArticles(resetPage: true);
        }

        private async void SortComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var selectedItem = (sender as ComboBox)?.SelectedItem as ComboBoxItem;
            if (selectedItem != null)
            {
                // The item's Tag is sent as the sort order. An item without a Tag falls back to
                // "new".
                _currentSort = selectedItem.Tag?.ToString() ?? "new";
                await LoadArticles(resetPage: true);
            }
        }
    }
}
