/*
 * Plain data passed from clash and saved-view sources to the exporter, plus the enums its settings
 * use. Sources fill these objects; the exporter reads them to build titles, descriptions, keys and
 * viewpoints and doesn't keep them after the export.
 */
using System;
using System.Collections.Generic;
using Bcf.Core.Conversion;
using Bcf.Core.Geometry;
using Bcf.Core.Model;

namespace Bcf.Core.Clash
{
    // Данные, которые источники (Clash Detective, сохранённые виды) отдают экспортёру.

    public sealed class ClashDocumentInfo
    {
        public string Title { get; set; }
        public string FilePath { get; set; }
        public LengthUnit Units { get; set; }
        public List<ClashModelInfo> Models { get; } = new List<ClashModelInfo>();
    }

    public sealed class ClashModelInfo
    {
        public string FileName { get; set; }
        public DateTimeOffset? Date { get; set; }
    }

    public sealed class ClashTestInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }

        // Позиция в коллекции тестов источника.
        public int Index { get; set; }
        public int ClashCount { get; set; }
    }

    public sealed class ClashItem
    {
        /// <summary>
        /// Part of every bucket key and group key, so it separates topics of different tests.
        /// </summary>
        public string TestId { get; set; }
        public string TestName { get; set; }

        // Путь группы Clash Detective ("A / B"); null — коллизия вне групп.
        public string GroupName { get; set; }
        /// <summary>
        /// Part of per-clash bucket keys and viewpoint GUID keys; a rename gives new GUIDs on
        /// re-export.
        /// </summary>
        public string DisplayName { get; set; }
        public string Status { get; set; }
        public string AssignedTo { get; set; }
        public string ApprovedBy { get; set; }

        // Объект хоста, по которому источник строит вид.
        public object SourceHandle { get; set; }
        public DateTimeOffset? CreatedDate { get; set; }
        public double DistanceMeters { get; set; }
        public Vector3 CenterMeters { get; set; }
        public string GridLocation { get; set; }
        /// <summary>
        /// Used both for ByLevel grouping and in the description text.
        /// </summary>
        public string LevelName { get; set; }
        public List<ClashElementInfo> Elements { get; } = new List<ClashElementInfo>();
        public List<ClashCommentInfo> Comments { get; } = new List<ClashCommentInfo>();
    }

    public enum ElementIdOrigin { None, IfcGuidFromNative, IfcGuidFromUniqueId, IfcGuidFromInstanceGuid }

    public sealed class ClashElementInfo
    {
        /// <summary>
        /// Matched by discipline rules and written as the component's originating system.
        /// </summary>
        public string ModelFileName { get; set; }

        // Путь в дереве модели.
        public string Path { get; set; }
        public string ElementId { get; set; }

        // Откуда взят ElementId (имя свойства или категории).
        public string ElementIdSource { get; set; }
        /// <summary>
        /// Without it the element never appears as a viewpoint component.
        /// </summary>
        public string IfcGuid { get; set; }
        public ElementIdOrigin Origin { get; set; }
    }

    public sealed class ClashCommentInfo
    {
        public string Author { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Written in round-trip form into the comment GUID key, so a changed offset changes the
        /// GUID.
        /// </summary>
        public DateTimeOffset Date { get; set; }
        public string Status { get; set; }
    }

    public sealed class SavedViewpointInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FolderPath { get; set; }
        /// <summary>
        /// For example, folder "Coordination" and name "L2" give "Coordination / L2".
        /// </summary>
        public string FullName => string.IsNullOrEmpty(FolderPath) ? Name : FolderPath + " / " + Name;
        public bool HasVisibilityOverrides { get; set; }
        public object SourceHandle { get; set; }
        public List<ClashCommentInfo> Comments { get; } = new List<ClashCommentInfo>();
        public DateTimeOffset? CreatedDate { get; set; }
    }

    // Вид для замечания: камера и снимок (PNG).
    public sealed class ClashViewpointData
    {
        public BcfCamera Camera { get; set; }
        public byte[] Snapshot { get; set; }
        /// <summary>
        /// Counted only when Snapshot isn't null.
        /// </summary>
        public bool SnapshotIsEmpty { get; set; }
        public string Warning { get; set; }
    }

    public sealed class SnapshotRequest
    {
        /// <summary>
        /// False when snapshots are off or the MaxSnapshots limit has been reached.
        /// </summary>
        public bool Enabled { get; set; }
        public SnapshotMode Mode { get; set; }
        public SnapshotIsolation Isolation { get; set; }
        public bool IncludeOverlay { get; set; }
        public double BoxMarginMeters { get; set; }
        public double TimeBudgetSeconds { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public enum SnapshotMode { AimAtClash, Builtin }

    public enum SnapshotIsolation { None, SectionBox, HideOthers, SectionBoxAndHideOthers, Ghost }

    public enum BcfUpdateMode { Overwrite, MergeNew, MergeAll }

    public enum ClashGroupingMode { PerCollisionGroup, PerClash, ByLevel }

    public sealed class BcfExportProgress
    {
        // Доля выполненного, от 0 до 1.
        public double Fraction { get; set; }
    }
}
