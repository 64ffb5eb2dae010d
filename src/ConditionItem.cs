/*
 * Holds one condition entry read from JSON: its numeric id, name and description.
 */
using Newtonsoft.Json;

namespace dravofen
{
    public class ConditionItem
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("desc")]
        public string Desc { get; set; } = "";
    }
}
