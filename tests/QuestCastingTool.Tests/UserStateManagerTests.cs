/*
 * Checks that the static UserStateManager writes a login state and reads it back, treats an old
 * login as absent, and clears the login while raising its change event. It also checks that
 * settings saved through its Instance are read back and land in settings.json. Each test saves its
 * own state first, so none relies on what an earlier test left behind.
 */
using System;
using System.IO;
using Xunit;

namespace QuestCastingTool.Tests
{
    /// <summary>
    /// The saved login and settings (jobs 5, 6, 7 and 9 rest on them). One collection, since all
    /// tests share the one state file.
    /// </summary>
    [Collection("UserState")]
    public class UserStateManagerTests
    {
        /// <summary>
        /// Builds a logged-in state with every nested level, VIP and extend-data field set, so the
        /// round trip can check deep values; loginTime lets a test place the login inside or
        /// outside the expiry window.
        /// </summary>
        private static UserState VipState(DateTime loginTime) => new UserState
        {
            IsLoggedIn = true,
            Token = "tok",
            Username = "alice",
            CurrentDomain = "vrmoo.net",
            LoginTime = loginTime,
            LoginData = new LoginData
            {
                Id = "42",
                Level = new UserLevel
                {
                    Lv = new UserLevelDetail { Name = "Lv3" },
                    Vip = new VipDetail { Lv = "vip1", Name = "年费会员", Time = "2027-01-01" }
                },
                ExtendData = new ExtendData { Followers = 7, PostCount = "3" }
            }
        };

        [Fact]
        public void SavedLoginWithVipRoundTrips()
        {
            UserStateManager.SaveUserState(VipState(DateTime.Now));

            var loaded = UserStateManager.LoadUserState();

            Assert.True(loaded.IsLoggedIn);
            Assert.Equal("tok", loaded.Token);
            Assert.Equal("vrmoo.net", loaded.CurrentDomain);
            Assert.Equal("年费会员", loaded.LoginData.Level.Vip.Name);
            Assert.Equal("2027-01-01", loaded.LoginData.Level.Vip.Time);
            Assert.Equal("Lv3", loaded.LoginData.Level.Lv.Name);
            Assert.Equal(7, loaded.LoginData.ExtendData.Followers);
        }

        [Fact]
        public void LoginOlderThanThirtyDaysReadsAsLoggedOut()
        {
            // Thirty-one days back is one day past the thirty-day limit, so loading yields null
            // rather than a logged-out object.
            UserStateManager.SaveUserState(VipState(DateTime.Now.AddDays(-31)));

            Assert.Null(UserStateManager.LoadUserState());
        }

        [Fact]
        public void ClearUserStateLogsOutAndRaisesTheEvent()
        {
            UserStateManager.SaveUserState(VipState(DateTime.Now));
            int raised = 0;
            EventHandler handler = (s, e) => raised++;
            // The event is static, so the handler is removed in finally; otherwise it would keep
            // counting in later tests even if ClearUserState threw.
            UserStateManager.UserStateChanged += handler;
            try
            {
                UserStateManager.ClearUserState();
            }
            finally
            {
                UserStateManager.UserStateChanged -= handler;
            }

            Assert.Null(UserStateManager.LoadUserState());
            // Exactly one raise is expected for one clear.
            Assert.Equal(1, raised);
        }

        [Fact]
        public void SavedSettingIsReadBackAndWrittenToDisk()
        {
            UserStateManager.Instance.SaveSetting("DownloadPath", "/tmp/qct-downloads");

            Assert.Equal("/tmp/qct-downloads", UserStateManager.Instance.GetSetting("DownloadPath"));
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuestCastingTool", "settings.json");
            Assert.Contains("/tmp/qct-downloads", File.ReadAllText(file));
            // Confirms the settings path resolves under the test root, so the test never touches
            // the real user's application data.
            Assert.StartsWith(TestEnvironment.Root, file);
        }
    }
}
