/*
 * Holds a level's name, deserialized by Newtonsoft.Json from the "name" key.
 */
using Newtonsoft.Json;

namespace QuestCastingTool.TallaNex
{
    public class LevelInfo
    {
        /// <summary>
        /// Stays empty when the JSON has no "name" key.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; } = "";
    }
}
