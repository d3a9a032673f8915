/*
 * Options for one export, with defaults that apply when a saved JSON file omits a value. The
 * exporter reads them throughout a run, and Clone copies them through the same JSON round trip.
 */
using System;
using System.Collections.Generic;
using Bcf.Core.Conversion;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Bcf.Core.Clash
{
    // Настройки одной выгрузки; хранятся в JSON (перечисления — именами, читаются и числа).
    public sealed class BcfExportSettings
    {
        public string OutputPath { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public BcfVersion Version { get; set; } = BcfVersion.V30;

        [JsonConverter(typeof(StringEnumConverter))]
        public ClashGroupingMode Grouping { get; set; } = ClashGroupingMode.PerCollisionGroup;

        [JsonConverter(typeof(StringEnumConverter))]
        public BcfUpdateMode UpdateMode { get; set; } = BcfUpdateMode.Overwrite;

        // MergeAll: замечание, в которое приёмник добавил своё, переносится без изменений.
        public bool KeepReceiverChanges { get; set; } = true;

        // Пустой список — все тесты.
        public List<string> SelectedTestIds { get; set; } = new List<string>();

        // Replace: иначе сохранённый список дописался бы к списку по умолчанию.
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> IncludedClashStatuses { get; set; } = new List<string> { "New", "Active", "Reviewed" };

        /// <summary>
        /// Has no effect when the exporter has no saved-view source.
        /// </summary>
        public bool IncludeSavedViewpoints { get; set; }

        // Пустой список — все виды.
        public List<string> SelectedViewpointIds { get; set; } = new List<string>();

        public string TopicType { get; set; } = "Clash";
        public string Priority { get; set; } = "Normal";
        public string Stage { get; set; } = "Design";
        public List<string> Labels { get; set; } = new List<string>();
        public List<DisciplineLabelRule> DisciplineLabelRules { get; set; } = new List<DisciplineLabelRule>();

        // Статус Clash Detective → статус топика, выбранный пользователем.
        public Dictionary<string, string> StatusMapping { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

        public bool IncludeSnapshots { get; set; } = true;

        [JsonConverter(typeof(StringEnumConverter))]
        public SnapshotMode SnapshotMode { get; set; } = SnapshotMode.AimAtClash;

        [JsonConverter(typeof(StringEnumConverter))]
        public SnapshotIsolation SnapshotIsolation { get; set; } = SnapshotIsolation.SectionBox;

        public double SnapshotBoxMarginMeters { get; set; } = 2.5;
        /// <summary>
        /// Passed unchanged to the source in each SnapshotRequest.
        /// </summary>
        public double SnapshotTimeBudgetSeconds { get; set; } = 5;
        public bool SnapshotIncludeOverlay { get; set; }
        public int SnapshotWidth { get; set; } = 800;
        public int SnapshotHeight { get; set; } = 600;

        // 0 — без ограничения.
        public int MaxSnapshots { get; set; }

        /// <summary>
        /// Used as creation author and treated as one's own comment author when checking for
        /// receiver changes.
        /// </summary>
        public string Author { get; set; }
        public bool CarryAssignedTo { get; set; }
        /// <summary>
        /// When false, each topic gets a viewpoint only from its first clash whose viewpoint call
        /// completes.
        /// </summary>
        public bool ViewpointPerClash { get; set; } = true;
        public bool LinkGroupTopics { get; set; } = true;
        public bool GroupNameAsLabel { get; set; }
        public bool IncludeComments { get; set; } = true;
        public bool IncludeDistance { get; set; }
        public bool IncludeElementPaths { get; set; }

        // Глубокая копия через тот же JSON, в котором настройки хранятся.
        public BcfExportSettings Clone()
        {
            return JsonConvert.DeserializeObject<BcfExportSettings>(JsonConvert.SerializeObject(this));
        }
    }
}
