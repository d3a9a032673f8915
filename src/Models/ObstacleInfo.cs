/*
 * Data for one model and its element ids, read from the JSON keys model_name and ids; Ids starts
 * as an empty list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LorroFen.Models
{
    public class ObstacleInfo
    {
        [JsonProperty("model_name")]
        public string ModelName { get; set; }

        [JsonProperty("ids")]
        public List<long> Ids { get; set; } = new List<long>();
    }
}
