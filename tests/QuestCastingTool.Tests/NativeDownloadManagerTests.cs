/*
 * Runs the NativeDownloadManager singleton against the shared TestSite. Each test sets a handler
 * with Serve, adds download tasks, polls with Until until they reach a status, then checks the
 * saved files, task fields and raised events. Instance is one object for the whole process, so the
 * constructor points its download path at a fresh folder for every test. Handlers added to its
 * events are removed in finally so they do not keep firing during later tests. The cases are file
 * naming, pause and resume with and without Range support, a 404, forwarded headers and deletion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using QuestCastingTool.Utils;
using Xunit;

namespace QuestCastingTool.Tests
{
    /// <summary>
    /// The download manager as the store, 下载管理 and the update download use it (jobs 8, 21, 22).
    /// </summary>
    [Collection("Site")]
    public class NativeDownloadManagerTests
    {
        private readonly TestSite _site;
        private readonly NativeDownloadManager _manager = NativeDownloadManager.Instance;
        private readonly string _folder = TestEnvironment.NewFolder("downloads");

        public NativeDownloadManagerTests(TestSite site)
        {
            _site = site;
            // xUnit builds a new instance of the class for each test, so each test downloads into
            // its own empty folder.
            _manager.SetDownloadPath(_folder);
        }

        /// <summary>
        /// Byte i is i*7 wrapped to 0-255; for example, i = 40 gives 280, which is stored as 24. A
        /// file whose bytes are shifted or misplaced therefore does not compare equal.
        /// </summary>
        private static byte[] Bytes(int count) => Enumerable.Range(0, count).Select(i => (byte)(i * 7)).ToArray();

        private static async Task Until(Func<bool> condition)
        {
            // Polls at most 500 times, 20 ms apart, which is about 10 seconds; the final assert
            // fails the test with "timed out" instead of letting it hang.
            for (int i = 0; i < 500 && !condition(); i++)
                await Task.Delay(20);
            Assert.True(condition(), "timed out");
        }

        [Fact]
        public async Task DownloadCompletesWithTheFileNameFromTheResponseOrTheUrl()
        {
            var content = Bytes(300_000);
            _site.Serve(request =>
            {
                var response = new TestResponse { Body = content };
                // Only /get answers carry Content-Disposition, so one task is named from the
                // header and the other from its URL.
                if (request.Path.StartsWith("/get"))
                    response.Headers["Content-Disposition"] = "attachment; filename=\"Beat Game.apk\"";
                return response;
            });
            var added = new ConcurrentBag<string>();
            var completed = new ConcurrentBag<string>();
            var updates = new ConcurrentBag<DownloadTaskInfo>();
            EventHandler<DownloadTaskInfo> onAdded = (s, t) => added.Add(t.Id);
            EventHandler<DownloadTaskInfo> onUpdated = (s, t) => { updates.Add(t); if (t.Status == DownloadStatus.Completed) completed.Add(t.Id); };
            _manager.TaskAdded += onAdded;
            _manager.TaskUpdated += onUpdated;
            try
            {
                var named = _manager.AddTask($"{_site.BaseUrl}/get?id=7", null, "Beat Game", "https://img.example/t.jpg");
                // No title is passed, so the percent-encoded last segment is expected back decoded
                // as both FileName and Title.
                var unnamed = _manager.AddTask($"{_site.BaseUrl}/files/%E6%B8%B8%E6%88%8F.zip");
                await Until(() => completed.Contains(named.Id) && completed.Contains(unnamed.Id));

                Assert.Equal("Beat Game.apk", named.FileName);
                Assert.Equal(Path.Combine(_folder, "Beat Game.apk"), named.FilePath);
                Assert.Equal("Beat Game", named.Title);
                Assert.Equal(content, File.ReadAllBytes(named.FilePath));
                Assert.Equal(100, named.Progress);
                Assert.Equal("游戏.zip", unnamed.FileName);
                Assert.Equal("游戏.zip", unnamed.Title);
                Assert.Equal(content, File.ReadAllBytes(unnamed.FilePath));
                Assert.Contains(named.Id, added);
                // Only the update that ends the download shows Completed, so the page installs once
                Assert.Same(named, Assert.Single(updates, t => t.Id == named.Id && t.Status == DownloadStatus.Completed));
                // Filtered to these two ids, GetAllTasks lists them in the order they were added.
                Assert.Equal(new[] { named.Id, unnamed.Id }, _manager.GetAllTasks().Select(t => t.Id).Where(id => id == named.Id || id == unnamed.Id));
            }
            finally
            {
                _manager.TaskAdded -= onAdded;
                _manager.TaskUpdated -= onUpdated;
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task PausedDownloadResumesWithARangeOrStartsOverOnA200(bool serverHonoursRange)
        {
            // Without a usable Range the whole million bytes go out in 16 384-byte pieces 15 ms
            // apart: 62 writes, close to a second, which leaves time to pause mid-download.
            var content = Bytes(1_000_000);
            _site.Serve(request =>
            {
                var range = request.Headers.GetValueOrDefault("Range");
                if (range == null || !serverHonoursRange)
                    return new TestResponse { Body = content, ChunkSize = 16_384, ChunkDelay = TimeSpan.FromMilliseconds(15) };
                // Reads N from "bytes=N-" and answers 206 with the rest of the body and a matching
                // Content-Range.
                long from = RangeHeaderValue.Parse(range).Ranges.First().From.Value;
                var partial = new TestResponse { Status = 206, Body = content.Skip((int)from).ToArray() };
                partial.Headers["Content-Range"] = $"bytes {from}-{content.Length - 1}/{content.Length}";
                return partial;
            });
            var savePath = Path.Combine(_folder, "update.exe");

            var task = _manager.AddTask(url: $"{_site.BaseUrl}/update.exe", savePath: savePath, name: "更新包", headers: null);
            // Pausing only after 100 000 bytes means part of the file is already on disk when the
            // task restarts.
            await Until(() => task.DownloadedSize > 100_000);
            _manager.PauseTask(task.Id);
            Assert.Equal(DownloadStatus.Paused, task.Status);
            await _manager.StartTaskAsync(task.Id);
            await Until(() => task.Status == DownloadStatus.Completed);

            var rangeHeader = _site.Requests.Last().Headers.GetValueOrDefault("Range");
            // The resumed request always asks from a non-zero offset. When the server ignores it
            // and sends 200, the file must still match byte for byte, so the manager starts over
            // instead of appending.
            Assert.Matches(@"^bytes=[1-9]\d*-$", rangeHeader);
            Assert.Equal(savePath, task.FilePath);
            Assert.Equal(content, File.ReadAllBytes(savePath));
            // TotalSize is the full length even after a 206 that carried only the remainder.
            Assert.Equal(content.Length, task.TotalSize);
        }

        [Fact]
        public async Task NotFoundEndsInErrorAndDeleteRemovesTheTaskAndItsFile()
        {
            // Only /missing.apk gets a 404; any other path gets a 1 000-byte file.
            _site.Serve(request => request.Path == "/missing.apk"
                ? TestResponse.Json("{}", 404)
                : new TestResponse { Body = Bytes(1000) });
            var removed = new ConcurrentBag<string>();
            EventHandler<DownloadTaskInfo> onRemoved = (s, t) => removed.Add(t.Id);
            _manager.TaskRemoved += onRemoved;
            try
            {
                var missing = _manager.AddTask($"{_site.BaseUrl}/missing.apk");
                var done = _manager.AddTask($"{_site.BaseUrl}/ok.apk", headers: new Dictionary<string, string> { ["Referer"] = "https://www.vrmoo.net/" });
                await Until(() => missing.Status == DownloadStatus.Error && done.Status == DownloadStatus.Completed);

                // The failed task keeps the HTTP status code in its InstallMessage.
                Assert.Contains("404", missing.InstallMessage);
                // Headers passed to AddTask are sent with the download request.
                Assert.Equal("https://www.vrmoo.net/", _site.Requests.First(r => r.Path == "/ok.apk").Headers["Referer"]);

                // With deleteFile set to true the file on disk goes too, and TaskRemoved fires for
                // the task.
                await _manager.DeleteTaskAsync(done.Id, deleteFile: true);

                Assert.False(File.Exists(done.FilePath));
                Assert.Contains(done.Id, removed);
                Assert.DoesNotContain(_manager.GetAllTasks(), t => t.Id == done.Id);
            }
            finally
            {
                _manager.TaskRemoved -= onRemoved;
            }
        }
    }
}
