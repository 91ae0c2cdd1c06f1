using System;
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace QuestCastingTool.Tests
{
    /// <summary>
    /// Gives a test its own stand-in headset (stubs/adb) in a fresh folder and lets it change the
    /// headset's state file. ADB_STUB_DEVICE is process-wide, so tests that use it share the "Adb"
    /// collection and never run at the same time.
    /// </summary>
    internal sealed class StandInHeadset
    {
        public string Folder { get; }

        public StandInHeadset()
        {
            Folder = TestEnvironment.NewFolder("headset");
            Environment.SetEnvironmentVariable("ADB_STUB_DEVICE", Folder);
        }

        private string StatePath => Path.Combine(Folder, "state.json");

        /// <summary>Changes the state file; the stand-in writes it on its first run.</summary>
        public void Change(Action<JsonObject> change)
        {
            var state = JsonNode.Parse(File.ReadAllText(StatePath)).AsObject();
            change(state);
            File.WriteAllText(StatePath, state.ToJsonString());
        }
    }

    [CollectionDefinition("Adb", DisableParallelization = true)]
    public class AdbCollection { }
}
