using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace QuestCastingTool.Tests
{
    /// <summary>
    /// Points the application-data and user folders at a temporary folder before any test runs,
    /// so UserStateManager and the download manager never touch the real user's files.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "QuestCastingTool.Tests", Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialize()
        {
            // GetFolderPath answers "" for a folder that does not exist, so both are made first.
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            Directory.CreateDirectory(Path.Combine(Root, "home"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
            Environment.SetEnvironmentVariable("USERPROFILE", Path.Combine(Root, "home"));
        }

        public static string NewFolder(string name)
        {
            var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
