/*
 * Turns clash-test results and saved views into BCF topics and writes them as a new archive, or
 * merges them into an earlier one. Export resets the per-run fields, reads the previous archive
 * when merging, groups the selected clashes into buckets, and builds one topic per bucket. It then
 * cross-links topics that share a collision group, adds one topic per selected saved view, and
 * hands everything to Write. Topic GUIDs come from the shared TopicGuidMap, while viewpoint and
 * comment GUIDs are derived from the same bucket key, so a repeat export lands on the same
 * objects. Failures and cancellation end up in the returned BcfExportResult instead of being
 * thrown. Export overwrites the instance fields, so two calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Bcf.Core.Conversion;
using Bcf.Core.Model;
using Bcf.Core.Serialization;
using Bcf.Core.Vocabulary;

namespace Bcf.Core.Clash
{
    /// <summary>
    /// Коллизии и сохранённые виды → архив BCF. Один экземпляр — одна выгрузка.
    /// </summary>
    public sealed class BcfClashExporter
    {
        /// <summary>
        /// Used as both the title and a key part for clashes with no level, so in ByLevel mode all
        /// such clashes of a test share one topic.
        /// </summary>
        private const string NoLevel = "Без уровня";

        private readonly IClashSource _source;
        private readonly TopicGuidMap _topicGuids;
        /// <summary>
        /// May be null; SelectedViews then returns no views, so ViewTopic never reaches it.
        /// </summary>
        private readonly ISavedViewpointSource _viewpoints;

        private BcfExportSettings _settings;
        private BcfExportResult _result;
        private IProgress<BcfExportProgress> _progress;
        /// <summary>
        /// Checked in every loop so that a cancel surfaces as OperationCanceledException, which
        /// Export turns into Cancelled.
        /// </summary>
        private CancellationToken _token;
        /// <summary>
        /// Captured once per export, so every topic with no creation date gets the same timestamp.
        /// </summary>
        private DateTimeOffset _now;
        /// <summary>
        /// Counts finished clashes and views; ReportProgress divides it by _total.
        /// </summary>
        private int _done;
        private int _total;

        public BcfClashExporter(IClashSource source, TopicGuidMap topicGuids, ISavedViewpointSource viewpoints)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _topicGuids = topicGuids ?? throw new ArgumentNullException(nameof(topicGuids));
            _viewpoints = viewpoints;
        }

        /// <param name="existing">Прежний архив для MergeNew / MergeAll; null — писать заново.</param>
        public BcfExportResult Export(Stream output, Stream existing, BcfExportSettings settings,
            IProgress<BcfExportProgress> progress, CancellationToken cancellationToken)
        {
            // A null settings object throws out of Export, because this check runs before the try
            // that catches everything else.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _result = new BcfExportResult();
            _progress = progress;
            _token = cancellationToken;
            _now = DateTimeOffset.Now;

            try
            {
                // In Overwrite mode the existing stream is ignored even when one is given, and no
                // old topic is kept.
                BcfArchive previous = existing != null && settings.UpdateMode != BcfUpdateMode.Overwrite
                    ? BcfArchiveReader.Read(existing)
                    : null;
                // Previous topics are copied into an archive written with settings.Version, so a
                // version mismatch is rejected before any clash is read.
                if (previous != null && previous.Version != settings.Version)
                {
                    throw new InvalidOperationException("Файл записан в формате BCF " + previous.Version.ToVersionId() +
                        ", а выбрана версия " + settings.Version.ToVersionId() + ": объединять можно только одну версию.");
                }

                var buckets = CollectClashes();
                var views = SelectedViews();
                // For example, buckets of 4, 2 and 1 clashes plus 2 views give 9, and each clash
                // or view advances the progress by 1/9.
                _total = buckets.Sum(b => b.Clashes.Count) + views.Count;

                var topics = new List<BcfTopic>();
                // Keyed by test id + "\n" + group name; ClashTopic fills it only for topics that
                // were actually produced.
                var groups = new Dictionary<string, List<BcfTopic>>(StringComparer.Ordinal);
                foreach (var bucket in buckets)
                {
                    var topic = ClashTopic(bucket, groups);
                    // A bucket whose clashes all failed yields null and adds no topic.
                    if (topic != null) topics.Add(topic);
                }
                // Runs after every clash topic has its GUID, because RelatedTopics stores GUIDs.
                if (settings.LinkGroupTopics) Link(groups.Values);

                // Used only to count how many written topics came from saved views.
                var viewTopics = new HashSet<Guid>();
                foreach (var view in views)
                {
                    var topic = ViewTopic(view);
                    topics.Add(topic);
                    viewTopics.Add(topic.Guid);
                }

                Write(output, previous, topics, viewTopics);
                _progress?.Report(new BcfExportProgress { Fraction = 1 });
                _result.Succeeded = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from any step, including reading the old archive, lands here.
                // Succeeded stays false, so exactly one of Succeeded, Cancelled or Error is set.
                _result.Cancelled = true;
            }
            catch (Exception ex)
            {
                _result.Error = ex;
            }
            return _result;
        }

        // Коллизии выбранных тестов с нужными статусами, разложенные по будущим замечаниям.
        private List<Bucket> CollectClashes()
        {
            // The dictionary finds a bucket by key, and the list keeps first-seen order, so topics
            // follow the source's enumeration order.
            var buckets = new Dictionary<string, Bucket>(StringComparer.Ordinal);
            var result = new List<Bucket>();
            // An empty selection means every test.
            var selected = _settings.SelectedTestIds ?? new List<string>();

            foreach (var test in _source.GetTests().Where(t => selected.Count == 0 || selected.Contains(t.Id)))
            {
                foreach (var clash in _source.EnumerateClashes(test, _token))
                {
                    _token.ThrowIfCancellationRequested();
                    // Case-sensitive match against the status list in the settings.
                    if (!_settings.IncludedClashStatuses.Contains(clash.Status))
                    {
                        _result.ClashesSkippedByStatus++;
                        continue;
                    }

                    string name;
                    var key = BucketKey(clash, out name);
                    // For example, ["clash", "T1", "Clash3"] becomes "clash\nT1\nClash3" for
                    // lookup.
                    string id = string.Join("\n", key);
                    Bucket bucket;
                    if (!buckets.TryGetValue(id, out bucket))
                    {
                        // The title is taken from the first clash; every key contains TestId, so a
                        // bucket never mixes tests.
                        bucket = new Bucket { Key = key, Title = name + " — " + clash.TestName };
                        buckets.Add(id, bucket);
                        result.Add(bucket);
                    }
                    bucket.Clashes.Add(clash);
                }
            }
            return result;
        }

        private string[] BucketKey(ClashItem clash, out string name)
        {
            // PerCollisionGroup falls back to a per-clash key when a clash has no group. The key
            // shape feeds TopicGuid, so changing it gives existing topics new GUIDs on the next
            // export.
            if (_settings.Grouping == ClashGroupingMode.PerCollisionGroup && !string.IsNullOrEmpty(clash.GroupName))
            {
                name = clash.GroupName;
                return new[] { "group", clash.TestId, clash.GroupName };
            }
            if (_settings.Grouping == ClashGroupingMode.ByLevel)
            {
                name = string.IsNullOrEmpty(clash.LevelName) ? NoLevel : clash.LevelName;
                return new[] { "level", clash.TestId, name };
            }
            name = clash.DisplayName;
            return new[] { "clash", clash.TestId, clash.DisplayName };
        }

        private List<SavedViewpointInfo> SelectedViews()
        {
            if (!_settings.IncludeSavedViewpoints || _viewpoints == null)
                return new List<SavedViewpointInfo>();

            var selected = _settings.SelectedViewpointIds ?? new List<string>();
            return _viewpoints.GetSavedViewpoints().Where(v => selected.Count == 0 || selected.Contains(v.Id)).ToList();
        }

        // Замечание по группе коллизий; null, если ни одна коллизия не выгрузилась.
        private BcfTopic ClashTopic(Bucket bucket, Dictionary<string, List<BcfTopic>> groups)
        {
            // lines starts with one header line; only a clash that succeeds adds a second one.
            var topic = NewTopic(bucket.Title);
            var lines = new List<string> { "Проверка: " + bucket.Clashes[0].TestName };
            var groupKeys = new HashSet<string>(StringComparer.Ordinal);
            DateTimeOffset? created = null;
            // Set only after CreateViewpoint returns, so if the call throws, the next clash tries
            // again.
            bool viewpointTaken = false;

            foreach (var clash in bucket.Clashes)
            {
                _token.ThrowIfCancellationRequested();
                try
                {
                    ClashViewpointData data = null;
                    // Without ViewpointPerClash only the first successful call produces camera and
                    // snapshot data; later clashes share that viewpoint.
                    if (_settings.ViewpointPerClash || !viewpointTaken)
                    {
                        data = _source.CreateViewpoint(clash, SnapshotRequest(), _token);
                        viewpointTaken = true;
                    }
                    lines.Add(Describe(clash));

                    // The viewpoint key is the bucket key plus the clash name. With
                    // ViewpointPerClash on and no data, elements are counted but attached to no
                    // viewpoint.
                    var viewpoint = data != null
                        ? AddViewpoint(topic, data, bucket.Key.Concat(new[] { clash.DisplayName }))
                        : (_settings.ViewpointPerClash ? null : topic.Viewpoints.FirstOrDefault());
                    AddElements(topic, viewpoint, clash.Elements);

                    // MapStatus returns null for a null status, so the first clash with a non-null
                    // status sets the topic status.
                    if (topic.TopicStatus == null) topic.TopicStatus = MapStatus(clash.Status);
                    if (_settings.CarryAssignedTo && string.IsNullOrEmpty(topic.AssignedTo)) topic.AssignedTo = clash.AssignedTo;
                    // Keeps the earliest clash date; for example, dates 5 May and 2 May give 2
                    // May.
                    if (clash.CreatedDate.HasValue && (!created.HasValue || clash.CreatedDate < created)) created = clash.CreatedDate;
                    if (!string.IsNullOrEmpty(clash.GroupName))
                    {
                        groupKeys.Add(clash.TestId + "\n" + clash.GroupName);
                        if (_settings.GroupNameAsLabel) AddDistinct(topic.Labels, clash.GroupName);
                    }
                    // Comment GUIDs use the bucket key, so equal author, date and text produce the
                    // same GUID anywhere in this topic.
                    if (_settings.IncludeComments) AddComments(topic, clash.Comments, bucket.Key);
                    _result.ClashesProcessed++;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation must stop the export, not count as a skipped clash.
                    throw;
                }
                catch (Exception)
                {
                    // Only this clash is skipped. Anything already added to the topic or to lines
                    // before the failure stays.
                    _result.ClashesSkippedByError++;
                }
                // Called for skipped clashes too, so progress still reaches _total.
                ReportProgress();
            }

            // Ни одна коллизия не выгрузилась — замечания нет.
            if (lines.Count == 1)
                return null;

            // The GUID is requested only for a produced topic, so failed buckets add no entries to
            // the map.
            topic.Guid = TopicGuid(bucket.Key);
            topic.CreationDate = created ?? _now;
            topic.Description = string.Join(Environment.NewLine, lines);
            // The topic joins every group its clashes belong to. In PerClash mode one group's
            // clashes end up in separate topics that Link then connects.
            foreach (var key in groupKeys)
            {
                List<BcfTopic> members;
                if (!groups.TryGetValue(key, out members)) groups.Add(key, members = new List<BcfTopic>());
                members.Add(topic);
            }
            return topic;
        }

        private BcfTopic ViewTopic(SavedViewpointInfo view)
        {
            _token.ThrowIfCancellationRequested();
            var key = new[] { "view", view.Id };
            var topic = NewTopic(view.FullName);
            topic.Guid = TopicGuid(key);
            // Saved-view topics always start from the mapped "New" status, and their comments are
            // added whether or not IncludeComments is set.
            topic.TopicStatus = MapStatus("New");
            topic.CreationDate = view.CreatedDate ?? _now;
            topic.Description = "Сохранённый вид: " + view.FullName;
            AddComments(topic, view.Comments, key);

            // Can't be null here, because SelectedViews returns nothing when there is no
            // saved-view source.
            var data = _viewpoints.CreateViewpoint(view, SnapshotRequest(), _token);
            if (data != null) AddViewpoint(topic, data, key);

            ReportProgress();
            return topic;
        }

        private BcfTopic NewTopic(string title)
        {
            var topic = new BcfTopic
            {
                Title = title,
                TopicType = _settings.TopicType,
                Priority = _settings.Priority,
                Stage = _settings.Stage,
                CreationAuthor = _settings.Author
            };
            foreach (var label in _settings.Labels ?? new List<string>()) AddDistinct(topic.Labels, label);
            return topic;
        }

        private SnapshotRequest SnapshotRequest()
        {
            // Enabled is recomputed on every call from the current count. With MaxSnapshots 10,
            // requests after the tenth captured snapshot are disabled; 0 or a negative value means
            // no limit.
            return new SnapshotRequest
            {
                Enabled = _settings.IncludeSnapshots &&
                          (_settings.MaxSnapshots <= 0 || _result.SnapshotsCaptured < _settings.MaxSnapshots),
                Mode = _settings.SnapshotMode,
                Isolation = _settings.SnapshotIsolation,
                IncludeOverlay = _settings.SnapshotIncludeOverlay,
                BoxMarginMeters = _settings.SnapshotBoxMarginMeters,
                TimeBudgetSeconds = _settings.SnapshotTimeBudgetSeconds,
                Width = _settings.SnapshotWidth,
                Height = _settings.SnapshotHeight
            };
        }

        private BcfViewpoint AddViewpoint(BcfTopic topic, ClashViewpointData data, IEnumerable<string> key)
        {
            // For a clash topic the key ends with the clash name, so each clash's viewpoint keeps
            // its own stable GUID across exports.
            var viewpoint = new BcfViewpoint
            {
                Guid = StableGuid(key.Concat(new[] { "viewpoint" })),
                Camera = data.Camera,
                Snapshot = data.Snapshot
            };
            topic.Viewpoints.Add(viewpoint);

            // This count drives the MaxSnapshots check in SnapshotRequest.
            if (data.Snapshot != null) _result.SnapshotsCaptured++;
            if (data.Snapshot != null && data.SnapshotIsEmpty) _result.SnapshotsEmpty++;
            // AddWarning drops empty and repeated warnings.
            _result.AddWarning(data.Warning);
            return viewpoint;
        }

        // Элементы коллизии: счёт источников ID и выделение в виде по IfcGuid.
        private void AddElements(BcfTopic topic, BcfViewpoint viewpoint, IEnumerable<ClashElementInfo> elements)
        {
            foreach (var element in elements)
            {
                // Counting happens for every element, including ones later skipped for lacking a
                // GUID.
                if (!string.IsNullOrEmpty(element.ElementIdSource)) Count(_result.ElementIdSources, element.ElementIdSource);
                string origin = OriginKey(element.Origin);
                if (origin != null) Count(_result.ElementIdOrigins, origin);

                foreach (var rule in _settings.DisciplineLabelRules ?? new List<DisciplineLabelRule>())
                {
                    // A rule matches when its fragment appears anywhere in the file name, ignoring
                    // case; for example, "_AR" matches "Tower_AR_v2.nwc" and adds that rule's
                    // label.
                    if (!string.IsNullOrEmpty(rule.FileNameFragment) && element.ModelFileName != null &&
                        element.ModelFileName.IndexOf(rule.FileNameFragment, StringComparison.OrdinalIgnoreCase) >= 0)
                        AddDistinct(topic.Labels, rule.Label);
                }

                if (string.IsNullOrEmpty(element.IfcGuid))
                {
                    _result.ElementsWithoutGuid++;
                    continue;
                }
                // Components are compared by exact IfcGuid, so a shared viewpoint collects each
                // element once across clashes.
                if (viewpoint != null && viewpoint.Components.All(c => c.IfcGuid != element.IfcGuid))
                {
                    viewpoint.Components.Add(new BcfComponent
                    {
                        IfcGuid = element.IfcGuid,
                        AuthoringToolId = element.ElementId,
                        OriginatingSystem = element.ModelFileName
                    });
                }
            }
        }

        private void AddComments(BcfTopic topic, IEnumerable<ClashCommentInfo> comments, IEnumerable<string> key)
        {
            foreach (var comment in comments)
            {
                topic.Comments.Add(new BcfComment
                {
                    Guid = StableGuid(key.Concat(new[] { "comment", comment.Author, comment.Date.ToString("o"), comment.Text })),
                    Date = comment.Date,
                    Author = comment.Author,
                    Text = comment.Text
                });
            }
        }

        private string Describe(ClashItem clash)
        {
            var parts = new List<string>
            {
                clash.DisplayName + ": " + string.Join(" ↔ ", clash.Elements.Select(ElementText))
            };
            if (_settings.IncludeDistance)
                parts.Add(string.Format(CultureInfo.InvariantCulture, "расстояние {0:0.###} м", clash.DistanceMeters));
            if (!string.IsNullOrEmpty(clash.GridLocation)) parts.Add("сетка " + clash.GridLocation);
            if (!string.IsNullOrEmpty(clash.LevelName)) parts.Add("уровень " + clash.LevelName);
            return string.Join(", ", parts);
        }

        private string ElementText(ClashElementInfo element)
        {
            if (_settings.IncludeElementPaths && !string.IsNullOrEmpty(element.Path))
                return element.Path;
            // With no element id the plain file name is used.
            return string.IsNullOrEmpty(element.ElementId)
                ? element.ModelFileName
                : element.ModelFileName + " [ID " + element.ElementId + "]";
        }

        // Выбор пользователя, иначе соответствие по умолчанию, иначе статус как есть.
        private string MapStatus(string status)
        {
            string value;
            if (status == null) return null;
            // User mapping wins over the built-in table; an unknown status passes through
            // unchanged.
            if (_settings.StatusMapping != null && _settings.StatusMapping.TryGetValue(status, out value)) return value;
            if (BcfVocabulary.NavisworksStatusToBcf.TryGetValue(status, out value)) return value;
            return status;
        }

        // Замечания с коллизиями одной группы Clash Detective ссылаются друг на друга.
        private static void Link(IEnumerable<List<BcfTopic>> groups)
        {
            foreach (var members in groups)
            {
                foreach (var topic in members)
                {
                    // For a group of three topics each gets the other two GUIDs. A topic in
                    // several groups collects the union without duplicates.
                    foreach (var other in members.Where(m => m != topic && !topic.RelatedTopics.Contains(m.Guid)))
                        topic.RelatedTopics.Add(other.Guid);
                }
            }
        }

        private void Write(Stream output, BcfArchive previous, List<BcfTopic> topics, HashSet<Guid> viewTopics)
        {
            var fresh = new List<BcfTopic>();
            var replaced = new HashSet<Guid>();
            // Old topics with an empty GUID never match and so are always copied. Duplicate GUIDs
            // make ToDictionary throw, which Export reports as Error.
            var old = previous?.Topics.Where(t => t.Guid != Guid.Empty).ToDictionary(t => t.Guid)
                      ?? new Dictionary<Guid, BcfArchiveTopic>();

            foreach (var topic in topics)
            {
                BcfArchiveTopic kept;
                // Only merge modes reach here, since Overwrite leaves previous null.
                if (old.TryGetValue(topic.Guid, out kept))
                {
                    // MergeNew не трогает прежние замечания; MergeAll — те, где приёмник оставил своё.
                    if (_settings.UpdateMode == BcfUpdateMode.MergeNew ||
                        _settings.KeepReceiverChanges && HasReceiverChanges(kept, topic))
                        continue;
                    // Marks the old topic as not to be copied, because the new one takes its
                    // place.
                    replaced.Add(topic.Guid);
                }
                fresh.Add(topic);
            }

            // Every old topic that wasn't replaced is copied, including those this export didn't
            // produce. For example, with old T1, T2, T3 and new T1, T4 in MergeAll with no
            // receiver changes: fresh is T1, T4, replaced is T1, and copied is T2, T3.
            var copied = previous?.Topics.Where(t => !replaced.Contains(t.Guid)).ToList() ?? new List<BcfArchiveTopic>();
            _result.WriteReport = BcfArchiveWriter.Write(output, _settings.Version, fresh, copied, previous?.Extensions);
            // Includes replaced topics, so in the example above TopicsCreated is 2 and
            // TopicsUpdated is 1.
            _result.TopicsCreated = fresh.Count;
            _result.TopicsUpdated = replaced.Count;
            _result.TopicsKept = copied.Count;
            _result.ViewpointTopicsCreated = fresh.Count(t => viewTopics.Contains(t.Guid));
        }

        // В прежнем замечании есть то, чего выгрузка не пишет: чужой комментарий, другой вид или файл.
        private bool HasReceiverChanges(BcfArchiveTopic kept, BcfTopic topic)
        {
            // File names the writer would emit for the new topic; any other file in the old topic
            // counts as added by the receiver.
            var files = new HashSet<string>(BcfArchiveWriter.FileNames(topic), StringComparer.OrdinalIgnoreCase);
            // The configured author counts as one's own, so only comments by other authors block
            // the update.
            var authors = new HashSet<string>(topic.Comments.Select(c => c.Author)) { _settings.Author };
            return kept.Files.Keys.Any(f => !files.Contains(f)) || kept.CommentAuthors.Any(a => !authors.Contains(a));
        }

        private Guid TopicGuid(string[] key)
        {
            bool reused;
            var guid = _topicGuids.GetOrAdd(StableTopicKey.Compute(key), out reused);
            // A hit means the key was already in the map, for example one loaded from an earlier
            // export's file.
            if (reused) _result.TopicsReused++;
            return guid;
        }

        // Виды и комментарии получают GUID из ключа замечания: повторная выгрузка их не плодит.
        private static Guid StableGuid(IEnumerable<string> parts)
        {
            // The first 32 characters must form a valid 32-digit GUID string, or the Guid
            // constructor throws. Unlike topic GUIDs, these are never stored in the map.
            return new Guid(StableTopicKey.Compute(parts.ToArray()).Substring(0, 32));
        }

        private static string OriginKey(ElementIdOrigin origin)
        {
            switch (origin)
            {
                case ElementIdOrigin.IfcGuidFromNative: return "IfcProperty";
                case ElementIdOrigin.IfcGuidFromUniqueId: return "RevitUniqueId";
                case ElementIdOrigin.IfcGuidFromInstanceGuid: return "InstanceGuid";
                // None and any other value are not counted.
                default: return null;
            }
        }

        private void ReportProgress()
        {
            _done++;
            // Max(1, _total) avoids dividing by zero when nothing was selected; Min caps the
            // fraction at 1.
            _progress?.Report(new BcfExportProgress { Fraction = Math.Min(1.0, (double)_done / Math.Max(1, _total)) });
        }

        private static void Count(Dictionary<string, int> counts, string key)
        {
            int count;
            // A missing key leaves count at 0, so the first hit stores 1.
            counts.TryGetValue(key, out count);
            counts[key] = count + 1;
        }

        private static void AddDistinct(List<string> list, string value)
        {
            if (!string.IsNullOrEmpty(value) && !list.Contains(value)) list.Add(value);
        }

        private sealed class Bucket
        {
            /// <summary>
            /// Also the prefix for viewpoint and comment GUIDs of this topic.
            /// </summary>
            public string[] Key;
            public string Title;
            public readonly List<ClashItem> Clashes = new List<ClashItem>();
        }
    }
}
