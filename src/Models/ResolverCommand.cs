/*
 * Defines the JSON form of resolver commands and the export wrapper that lists them under a
 * project name and date, using Newtonsoft.Json with snake_case keys. Each command names a model,
 * an action and the element IDs it touches; offset, bypass and obstacle fields are optional and
 * left out of the JSON when null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorroFen.Models
{
    public class ResolverCommand
    {
        [JsonProperty("model_name")]
        public string ModelName { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Each new command gets a fresh GUID; when deserializing, an "id" value in the JSON
        /// replaces it.
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; } = Guid.NewGuid();

        [JsonProperty("offset_x", NullValueHandling = NullValueHandling.Ignore)]
        public double? OffsetX { get; set; }

        [JsonProperty("offset_y", NullValueHandling = NullValueHandling.Ignore)]
        public double? OffsetY { get; set; }

        [JsonProperty("offset_z", NullValueHandling = NullValueHandling.Ignore)]
        public double? OffsetZ { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new command shows a count of 0 in DisplayText.
        /// </summary>
        [JsonProperty("revit_ids")]
        public List<long> RevitIds { get; set; } = new List<long>();

        [JsonProperty("bypass_offset", NullValueHandling = NullValueHandling.Ignore)]
        public double? BypassOffset { get; set; }

        [JsonProperty("bypass_direction", NullValueHandling = NullValueHandling.Ignore)]
        public string BypassDirection { get; set; }

        [JsonProperty("obstacles", NullValueHandling = NullValueHandling.Ignore)]
        public List<ObstacleInfo> Obstacles { get; set; }

        /// <summary>
        /// Not written to JSON; for example, Action "Move", Description "shift" and two IDs give
        /// "Move: shift (2 эл.)".
        /// </summary>
        [JsonIgnore]
        public string DisplayText => $"{Action}: {Description} ({RevitIds.Count} эл.)";
    }

    public enum ResolverAction
    {
        Move,
        Delete,
        Bypass
    }

    public enum BypassDirection
    {
        Up,
        Down,
        Left,
        Right
    }

    public class ResolverExportData
    {
        [JsonProperty("project")]
        public string ProjectName { get; set; }

        [JsonProperty("date")]
        public string ExportDate { get; set; }

        [JsonProperty("commands")]
        public List<ResolverCommand> Commands { get; set; } = new List<ResolverCommand>();
    }
}
