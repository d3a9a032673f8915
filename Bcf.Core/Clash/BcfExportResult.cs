/*
 * Outcome and counters of one export, filled by the exporter as it goes and finished by Write.
 * Export sets exactly one of Succeeded, Cancelled or Error. Failed builds an error result for
 * callers that fail without running an export. ToString gives a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Bcf.Core.Serialization;

namespace Bcf.Core.Clash
{
    public sealed class BcfExportResult
    {
        public bool Succeeded { get; set; }
        public bool Cancelled { get; internal set; }
        public Exception Error { get; set; }

        public List<string> Warnings { get; } = new List<string>();

        // Потери при записи архива (2.1: угол обзора, отношение сторон).
        public BcfWriteReport WriteReport { get; internal set; }

        /// <summary>
        /// Counts all written new topics, including those that replaced an old one.
        /// </summary>
        public int TopicsCreated { get; internal set; }
        public int TopicsUpdated { get; internal set; }
        public int TopicsKept { get; internal set; }
        /// <summary>
        /// Also counts topics later skipped by MergeNew, since the GUID is looked up before
        /// merging.
        /// </summary>
        public int TopicsReused { get; internal set; }
        public int ViewpointTopicsCreated { get; internal set; }
        public int ClashesProcessed { get; internal set; }
        public int ClashesSkippedByStatus { get; internal set; }
        public int ClashesSkippedByError { get; internal set; }
        /// <summary>
        /// Also read during the export to enforce MaxSnapshots.
        /// </summary>
        public int SnapshotsCaptured { get; internal set; }
        public int SnapshotsEmpty { get; internal set; }
        /// <summary>
        /// Such elements are counted but never become viewpoint components.
        /// </summary>
        public int ElementsWithoutGuid { get; internal set; }

        // Источник ElementId → число элементов.
        public Dictionary<string, int> ElementIdSources { get; } = new Dictionary<string, int>(StringComparer.Ordinal);

        // "IfcProperty", "RevitUniqueId", "InstanceGuid" → число элементов.
        public Dictionary<string, int> ElementIdOrigins { get; } = new Dictionary<string, int>(StringComparer.Ordinal);

        public static BcfExportResult Failed(Exception error)
        {
            return new BcfExportResult { Error = error };
        }

        // Одинаковое предупреждение попадает в список один раз.
        public void AddWarning(string warning)
        {
            // Duplicates are found by case-sensitive comparison.
            if (!string.IsNullOrEmpty(warning) && !Warnings.Contains(warning))
                Warnings.Add(warning);
        }

        public override string ToString()
        {
            // Invariant culture keeps number formatting the same on every machine.
            return string.Format(CultureInfo.InvariantCulture,
                "Замечаний: {0} (обновлено {1}, перенесено {2}, прежних ID {3}, по видам {4}); коллизий: {5}, пропущено по статусу {6}, по ошибке {7}; снимков: {8}, пустых {9}; элементов без GUID: {10}; предупреждений: {11}.",
                TopicsCreated, TopicsUpdated, TopicsKept, TopicsReused, ViewpointTopicsCreated,
                ClashesProcessed, ClashesSkippedByStatus, ClashesSkippedByError,
                SnapshotsCaptured, SnapshotsEmpty, ElementsWithoutGuid, Warnings.Count);
        }
    }
}
