/*
 * Calls the static TallaNexApiClient the way the pages do and plays the site's answers through the
 * shared TestSite, which receives the client's https requests through the proxy, with the host
 * taken from the tunnel. Each test installs a handler with Serve that picks an answer from the
 * path, host, form fields or Authorization header. It then makes one or more calls and checks both
 * what was sent and what was parsed. The client keeps its current domain as static state, so the
 * constructor resets it before every test. Covered are login, the store list, favourites, article
 * details, signed download links, user info and the rating and review chain.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QuestCastingTool.TallaNex;
using Xunit;

namespace QuestCastingTool.Tests
{
    /// <summary>
    /// The store and account jobs (5 to 8, 18 to 21) through TallaNexApiClient, as the pages call
    /// it, with the site's answers played by the loopback test site.
    /// </summary>
    [Collection("Site")]
    public class TallaNexApiClientTests
    {
        private readonly TestSite _site;

        public TallaNexApiClientTests(TestSite site)
        {
            _site = site;
            // The chosen domain outlasts a test (the login test switches away), so resetting it
            // here keeps later host checks independent of test order.
            TallaNexApiClient.SwitchDomain("vrmoo.net");
        }

        [Fact]
        public async Task LoginSendsTheFormToTheChosenDomainAndReadsTheToken()
        {
            // The password picks the answer: "right" gives a token with nested level data,
            // "locked" gives a 403 with its own message, and anything else gives a 401 with an
            // empty body.
            _site.Serve(r => r.Form["password"] == "right"
                ? TestResponse.Json("{\"token\":\"jwt-1\",\"name\":\"Alice\",\"id\":\"42\",\"lv\":{\"vip\":{\"name\":\"年费会员\",\"lv\":\"vip2\"},\"lv\":{\"name\":\"Lv3\"}}}")
                : r.Form["password"] == "locked"
                    ? TestResponse.Json("{\"code\":\"locked\",\"message\":\"账户已锁定\"}", 403)
                    : TestResponse.Json("", 401));

            TallaNexApiClient.SwitchDomain("vrmoo.vip");
            var login = await TallaNexApiClient.Login("alice@example.com", "right");

            // Serve cleared earlier requests, so exactly one was recorded.
            var request = _site.Requests.Single();
            Assert.Equal("www.vrmoo.vip", request.Host);
            Assert.Equal("POST", request.Method);
            Assert.Equal("/wp-json/jwt-auth/v1/token", request.Path);
            Assert.Equal("alice@example.com", request.Form["username"]);
            Assert.Equal("jwt-1", login.Token);
            // The nested lv.vip and lv.lv objects surface as Lv.Vip and Lv.Level.
            Assert.Equal("年费会员", login.Lv.Vip.Name);
            Assert.Equal("Lv3", login.Lv.Level.Name);

            TallaNexApiClient.SwitchDomain("vrmoo.net");
            // The 403's message field reaches the thrown exception's message.
            var locked = await Assert.ThrowsAnyAsync<System.Exception>(() => TallaNexApiClient.Login("alice", "locked"));
            Assert.Contains("账户已锁定", locked.Message);
            // The 401 has no body to read, so the message checked here is the client's own
            // wrong-credentials text.
            var wrong = await Assert.ThrowsAnyAsync<System.Exception>(() => TallaNexApiClient.Login("alice", "wrong"));
            Assert.Contains("用户名或密码错误", wrong.Message);
            // Every request after the first went to the domain switched back to.
            Assert.All(_site.Requests.Skip(1), r => Assert.Equal("www.vrmoo.net", r.Host));
        }

        [Fact]
        public async Task StoreListCarriesTheFiltersAndParsesTheArticles()
        {
            // The HTML holds three items. The first has a member tag, a lazy image whose data-src
            // differs from its src, an absolute link and an &amp; entity. The second has a plain
            // src and a relative link. The third has no title link and is expected to be left out.
            const string html =
                "<ul><li class=\"post-list-item item-post-style-1\"><div class=\"thumb-arg\">会员专享</div>" +
                "<img class=\"lazy\" data-src=\"https://img.example/a.jpg\" src=\"https://img.example/blank.gif\">" +
                "<h2 class=\"entry-title\"><a href=\"https://www.vrmoo.net/subject/59870.html\">Beat &amp; Saber</a></h2></li>" +
                "<li class=\"post-list-item\"><img src=\"https://img.example/b.jpg\">" +
                "<h2 class=\"entry-title\"><a href=\"/subject/123.html\">Second</a></h2></li>" +
                "<li class=\"post-list-item\"><p>no title</p></li></ul>";
            // The list answer is JSON with pages, count, and the items' HTML in data.
            _site.Serve(r => TestResponse.Json(Newtonsoft.Json.JsonConvert.SerializeObject(new { pages = 7, count = 2, data = html })));

            var result = await TallaNexApiClient.GetArticles(page: 3, sortOrder: "week", searchKeyword: "saber", downloadTags: "direct", typeTags: "game");

            var form = _site.Requests.Single().Form;
            Assert.Equal("/wp-json/b2/v1/getPostList", _site.Requests.Single().Path);
            // The page number goes out twice, as post_paged and as paged.
            Assert.Equal("3", form["post_paged"]);
            Assert.Equal("3", form["paged"]);
            Assert.Equal("week", form["post_order"]);
            Assert.Equal("saber", form["search"]);
            // downloadTags fills tags[1] and typeTags fills tags[3]; no tags[2] field is sent.
            Assert.Equal("direct", form["tags[1]"]);
            Assert.Equal("game", form["tags[3]"]);
            Assert.False(form.ContainsKey("tags[2]"));
            Assert.Equal(7, result.TotalPages);
            Assert.Equal(2, result.Articles.Count);
            var first = result.Articles[0];
            // The id comes from the number in the link, the entity is decoded, data-src is
            // preferred over src, and the tag text gets the colour green.
            Assert.Equal(("59870", "Beat & Saber", "https://img.example/a.jpg", "会员专享", "green"), (first.Id, first.Title, first.ThumbnailUrl, first.Tag, first.TagColor));
            // A relative link still yields its id, and a plain src is used as the thumbnail.
            Assert.Equal(("123", "https://img.example/b.jpg"), (result.Articles[1].Id, result.Articles[1].ThumbnailUrl));
        }

        [Fact]
        public async Task FavouritesAreListedToggledAndReadWithTheToken()
        {
            const string favourite =
                "{\"id\":\"59870\",\"thumb\":\"https://img.example/a.jpg\",\"title\":{\"name\":\"Beat Saber\",\"link\":\"https://www.vrmoo.net/subject/59870.html\"}," +
                "\"data\":{\"meta\":{\"date_normal\":\"2026-01-02\",\"tags\":[{\"name\":\"节奏\"}],\"cats\":[{\"name\":\"游戏\"}]}}}";
            // user_id 16 returns 16 copies of one favourite and any other id returns a single one.
            // The toggle answers 401 for the "expired" token and [null, true] otherwise.
            _site.Serve(r => r.Path switch
            {
                "/wp-json/xmw/v1/getUserFollowData" => TestResponse.Json(
                    "[" + string.Join(",", Enumerable.Repeat(favourite, r.Form["user_id"] == "16" ? 16 : 1)) + "]"),
                "/wp-json/b2/v1/userFavorites" => r.Headers["Authorization"] == "Bearer expired" ? TestResponse.Json("{}", 401) : TestResponse.Json("[null, true]"),
                "/wp-json/b2/v1/getPostFavorites" => TestResponse.Json("{\"favorites_isset\": true}"),
                _ => TestResponse.Json("{}", 404)
            });

            var favourites = await TallaNexApiClient.GetUserFavorites(1, "42", "jwt-1");
            var nowFavourite = await TallaNexApiClient.ToggleFavorite(59870, "jwt-1");
            var status = await TallaNexApiClient.GetFavoriteStatus("59870", "jwt-1");

            var article = favourites.Articles.Single();
            // Items from the favourites list are marked IsFavorite, and Date comes from
            // data.meta.date_normal.
            Assert.Equal(("59870", "Beat Saber", true, "2026-01-02"), (article.Id, article.Title, article.IsFavorite, article.Date));
            Assert.Equal(new[] { "节奏" }, article.Tags);
            Assert.Equal(new[] { "游戏" }, article.Categories);
            Assert.Equal("42", _site.Requests.First().Form["user_id"]);
            Assert.True(nowFavourite);
            Assert.Equal("59870", _site.Requests.ElementAt(1).Form["post_id"]);
            Assert.True(status);
            // All three calls sent the token as a Bearer Authorization header.
            Assert.All(_site.Requests, r => Assert.Equal("Bearer jwt-1", r.Headers["Authorization"]));
            // A 401 on the toggle becomes TokenExpiredException.
            await Assert.ThrowsAsync<TokenExpiredException>(() => TallaNexApiClient.ToggleFavorite(59870, "expired"));

            // The list gives no total: a full page of 16 means there may be a next page.
            Assert.Equal(1, favourites.TotalPages);
            // Page 2 with a full 16 items gives 3 pages (one more than the page asked for), while
            // page 1 with a single item gives 1.
            Assert.Equal(3, (await TallaNexApiClient.GetUserFavorites(2, "16", "jwt-1")).TotalPages);
        }

        [Fact]
        public async Task ArticleDetailReadsUpdatesIntroVideoAndScreenshots()
        {
            // Two of the bracketed paragraphs are expected in UpdateDetails, joined by <br><br>;
            // the plain paragraph between them is dropped.
            const string content =
                "<p>【版本】v1.2</p><p>普通段落</p><p>【大小】2.1G</p><p>【说明】安装说明</p><p>【之后】不读</p>" +
                "<h2>关于这款游戏</h2><p>一款节奏游戏</p><p>&nbsp;</p><ul><li>光剑</li></ul><p>预览视频</p>" +
                "<div class=\"b2-player\" data-video='{\"url\":\"\\/\\/cdn.example\\/v.mp4\"}'></div>" +
                "<img class=\"alignnone\" src=\"https://img.example/s1.jpg\"><img src=\"https://img.example/logo.png\">";
            // The second post has a protocol-relative iframe instead of a player div.
            const string iframeOnly = "<p>【版本】v2</p><iframe src=\"//player.bilibili.com/player.html?bvid=BV1\"></iframe><img src=\"https://img.example/s2.jpg\">";
            // The last segment of the path picks which content the single handler returns.
            _site.Serve(r => TestResponse.Json(Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                id = r.Path.EndsWith("/7") ? 7 : 8,
                date = "2026-02-03T10:00:00",
                title = new { rendered = "Beat Saber" },
                content = new { rendered = r.Path.EndsWith("/7") ? content : iframeOnly }
            })));

            var detail = await TallaNexApiClient.GetArticleDetails("7");
            var older = await TallaNexApiClient.GetArticleDetails("8");

            // Details are read from the posts endpoint by id.
            Assert.Equal("/wp-json/wp/v2/posts/7", _site.Requests.First().Path);
            Assert.Equal("【版本】v1.2<br><br>【大小】2.1G", detail.UpdateDetails);
            // The intro starts at the h2 and keeps the list item, but leaves out the &nbsp;
            // paragraph and the caption before the player.
            Assert.Equal("<h2>关于这款游戏</h2><br>一款节奏游戏<br><li>光剑</li>", detail.GameIntro);
            // The player's data-video JSON, with escaped slashes and a // address, yields an https
            // URL.
            Assert.Equal(new[] { "https://cdn.example/v.mp4" }, detail.VideoUrls);
            // Only the alignnone image counts as a screenshot; the other image is skipped.
            Assert.Equal(new[] { "https://img.example/s1.jpg" }, detail.ImageUrls);
            // The iframe's // address also gains https, and the post's image becomes ThumbnailUrl.
            Assert.Equal(new[] { "https://player.bilibili.com/player.html?bvid=BV1" }, older.VideoUrls);
            Assert.Equal("https://img.example/s2.jpg", older.ThumbnailUrl);
        }

        [Fact]
        public async Task DownloadLinksComeBackAuthenticatedOrExplainWhyNot()
        {
            // Post 7 has one group of three links; any other post returns an empty list, which
            // leads to the error checked at the end.
            _site.Serve(r => r.Form["post_id"] == "7"
                ? TestResponse.Json("[{\"name\":\"下载\",\"url\":[{\"name\":\"直链\",\"url\":\"https://dl.files.example/g/game.apk\"},{\"name\":\"CDN\",\"url\":\"https://vip.123pan.cn/1/game.zip\"},{\"name\":\"夸克\",\"url\":\"https://pan.quark.cn/s/abc\"}]}]")
                : TestResponse.Json("[]"));

            // The signing keys are read from saved settings, so they are stored before the call.
            UserStateManager.Instance.SaveSetting("HmacSecretKey", "hmac-secret");
            UserStateManager.Instance.SaveSetting("Pan123PrivateKey", "pan-secret");

            var options = await TallaNexApiClient.GetDownloadUrl("7", "jwt-1");

            Assert.Equal("Bearer jwt-1", _site.Requests.First().Headers["Authorization"]);
            var links = options.Single().Url;
            // Both links are signed with the keys from the settings.
            var hmac = Regex.Match(links[0].Url, @"^https://dl\.files\.example(:443)?/g/game\.apk\?auth=(.+)&timestamp=(\d+)&signature=([0-9a-f]{64})$");
            Assert.True(hmac.Success, links[0].Url);
            // Recomputes the signature as HMAC-SHA256, keyed by the saved secret, over
            // "path-timestamp-auth", and compares it as lower-case hex.
            var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes("hmac-secret"), Encoding.UTF8.GetBytes($"/g/game.apk-{hmac.Groups[3].Value}-{hmac.Groups[2].Value}"));
            Assert.Equal(Convert.ToHexString(expected).ToLowerInvariant(), hmac.Groups[4].Value);
            // The second link gets an auth_key of the form number-number-rest, followed by a
            // 32-hex MD5 suffix.
            var pan = Regex.Match(links[1].Url, @"^https://vip\.123pan\.cn(:443)?/1/game\.zip\?auth_key=(\d+-\d+-.+)-([0-9a-f]{32})$");
            Assert.True(pan.Success, links[1].Url);
            // The MD5 covers the path, the auth_key without its hash, and the private key, joined
            // with dashes.
            expected = MD5.HashData(Encoding.UTF8.GetBytes($"/1/game.zip-{pan.Groups[2].Value}-pan-secret"));
            Assert.Equal(Convert.ToHexString(expected).ToLowerInvariant(), pan.Groups[3].Value);
            // Links that match neither signing scheme come back unchanged.
            Assert.Equal("https://pan.quark.cn/s/abc", links[2].Url);
            var none = await Assert.ThrowsAnyAsync<System.Exception>(() => TallaNexApiClient.GetDownloadUrl("8", "jwt-1"));
            Assert.Contains("无下载权限", none.Message);
        }

        [Fact]
        public async Task UserInfoSendsTheBearerTokenAndAnExpiredTokenIsRefused()
        {
            // Only the jwt-1 bearer gets user data; any other token gets a 401.
            _site.Serve(r => r.Headers["Authorization"] == "Bearer jwt-1"
                ? TestResponse.Json("{\"user_data\":{\"id\":42,\"name\":\"Alice\",\"credit\":\"120\",\"lv\":{\"vip\":{\"name\":\"月费会员\",\"time\":\"2027-01-01\"}}}}")
                : TestResponse.Json("{}", 401));

            var info = await TallaNexApiClient.GetUserInfo("jwt-1");

            Assert.Equal("/wp-json/b2/v1/getUserInfo", _site.Requests.First().Path);
            // Credit stays a string, as sent.
            Assert.Equal(("Alice", "120", "月费会员"), (info.UserData.Name, info.UserData.Credit, info.UserData.Lv.Vip.Name));
            // ValidateToken answers false for a refused token instead of throwing.
            Assert.True(await TallaNexApiClient.ValidateToken("jwt-1"));
            Assert.False(await TallaNexApiClient.ValidateToken("expired"));
            // GetUserInfo itself throws TokenExpiredException on the 401.
            await Assert.ThrowsAsync<TokenExpiredException>(() => TallaNexApiClient.GetUserInfo("expired"));
        }

        [Fact]
        public async Task RatingAndReviewsGoFromThePostToThePackageToItsReviews()
        {
            // The handler answers by host, so each step of the chain must reach its own host.
            _site.Serve(r => r.Host switch
            {
                "www.vrmoo.net" => TestResponse.Json("{\"success\":true,\"package_name\":\"com.beatgames.beatsaber\"}"),
                "appinfo.example" => TestResponse.Json("{\"id\":\"2448060205267927\",\"display_name\":\"Beat Saber\",\"quality_rating_aggregate\":4.7,\"rating_count\":120000}"),
                "reviews.example" => TestResponse.Json("{\"total\":2,\"reviews\":[{\"id\":\"r1\",\"author_display_name\":\"Bob\",\"score\":5,\"review_title\":\"Great\"}]}"),
                _ => TestResponse.Json("{}", 404)
            });

            var package = await TallaNexApiClient.GetPackageNameByPostId("59870");
            var app = await TallaNexApiClient.GetAppDetailsByPackageName(package);
            var reviews = await TallaNexApiClient.GetAppReviews(app.Id);

            var requests = _site.Requests.ToArray();
            // The post id gives the package name, the package gives the app and its rating, and
            // the app id gives the first five reviews sorted by helpfulness.
            Assert.Equal("/wp-json/pnm/v1/package?post_id=59870", requests[0].Path);
            Assert.Equal("/api/v1/oculusgames/com.beatgames.beatsaber", requests[1].Path);
            Assert.Equal("/?appId=2448060205267927&limit=5&offset=0&sortBy=helpful", requests[2].Path);
            // The reviews request carries its own User-Agent.
            Assert.Equal("YAAS/1.1.0", requests[2].Headers["User-Agent"]);
            // The rating arrives as a float.
            Assert.Equal((4.7f, 120000), (app.QualityRatingAggregate, app.RatingCount));
            Assert.Equal(2, reviews.Total);
            Assert.Equal("Bob", reviews.Reviews.Single().AuthorDisplayName);
        }
    }
}
