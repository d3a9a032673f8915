/*
 * Tests drive BcfClashExporter with a fixed in-memory clash source and a one-view saved-viewpoint
 * source, then inspect what it wrote. Each export goes into a MemoryStream, which Read turns back
 * into a BcfArchive. Topic, Title, Markup and Load then reach each topic's markup.bcf and .bcfv
 * files as XDocuments. The merge tests export twice with one shared TopicGuidMap, so both runs
 * agree on topic GUIDs. They pass the first archive back in as the existing stream, and the second
 * run decides per topic whether to keep, update or create it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Bcf.Core;
using Bcf.Core.Clash;
using Bcf.Core.Conversion;
using Bcf.Core.Model;
using Bcf.Core.Serialization;
using Xunit;

namespace LorroFen.Tests
{
    public class BcfClashExporterTests
    {
        /// <summary>
        /// The counts come from the clash list in FakeClashes. The three topics are the G1 group,
        /// C4 and the saved view. The three processed clashes are C1, C2 and C4. C3 is skipped by
        /// status, and "Сбой" is skipped because its viewpoint throws. C4's element has no IfcGuid,
        /// which gives the one element without a GUID. The four snapshots are C1, C2, C4 and the
        /// saved view, and only C4 sets a warning.
        /// </summary>
        [Fact]
        public void ExportsGroupsOfTwoTestsWithSavedViewFilteredAndMapped()
        {
            var settings = Settings();
            settings.Labels.Add("ClashDetective");
            settings.StatusMapping["Reviewed"] = "Closed";
            settings.DisciplineLabelRules.Add(new DisciplineLabelRule { FileNameFragment = "_AR", Label = "Architecture" });
            settings.DisciplineLabelRules.Add(new DisciplineLabelRule { FileNameFragment = "_OV", Label = "HVAC" });
            settings.IncludeSavedViewpoints = true;

            var output = new MemoryStream();
            var result = Export(settings, new TopicGuidMap(), output);

            Assert.True(result.Succeeded);
            Assert.Equal(3, result.TopicsCreated);
            Assert.Equal(1, result.ViewpointTopicsCreated);
            Assert.Equal(3, result.ClashesProcessed);
            Assert.Equal(1, result.ClashesSkippedByStatus);
            Assert.Equal(1, result.ClashesSkippedByError);
            Assert.Equal(1, result.ElementsWithoutGuid);
            Assert.Equal(4, result.SnapshotsCaptured);
            Assert.Equal(4, result.ElementIdOrigins["IfcProperty"]);
            Assert.Equal(new[] { "Вид построен по точке." }, result.Warnings);

            var archive = Read(output);
            Assert.Equal(BcfVersion.V30, archive.Version);
            // Titles are "group or clash name — test name", and saved views are titled "folder /
            // view name".
            Assert.Equal(new[] { "C4 — КР-ВК", "G1 — АР-ОВ", "Этаж 1 / Вид 1" }, archive.Topics.Select(Title).OrderBy(t => t));

            var group = Markup(archive, "G1 — АР-ОВ").Root.Element("Topic");
            Assert.Equal("Open", (string)group.Attribute("TopicStatus"));
            Assert.Equal(new[] { "ClashDetective", "Architecture", "HVAC" }, group.Descendants("Label").Select(l => l.Value));
            // The author comes from the comment that the FakeClashes constructor adds to C1.
            Assert.Equal("Иванов", (string)group.Descendants("Author").Single());
            // C4's "Reviewed" status goes out as "Closed" through StatusMapping.
            Assert.Equal("Closed", (string)Markup(archive, "C4 — КР-ВК").Root.Element("Topic").Attribute("TopicStatus"));

            // Вид на каждую коллизию группы, выделены её элементы по IfcGuid.
            var components = Topic(archive, "G1 — АР-ОВ").Files.Where(f => f.Key.EndsWith(".bcfv"))
                .Select(f => string.Join(",", Load(f.Value).Descendants("Component").Select(c => (string)c.Attribute("IfcGuid"))))
                .OrderBy(c => c);
            // One viewpoint per clash in the group, each selecting just that clash's two elements.
            Assert.Equal(new[] { "0000000000000000000001,0000000000000000000002", "0000000000000000000003,0000000000000000000004" }, components);
        }

        /// <summary>
        /// PerClash turns C1 and C2 into separate topics. Because both carry GroupName "G1", C1
        /// lists C2 as its single related topic. C4 has no group, so it has none.
        /// </summary>
        [Fact]
        public void GroupsPerClashWithLinkedTopicsAndByLevel()
        {
            var settings = Settings();
            settings.Grouping = ClashGroupingMode.PerClash;
            var output = new MemoryStream();
            Export(settings, new TopicGuidMap(), output);
            var archive = Read(output);

            Assert.Equal(new[] { "C1 — АР-ОВ", "C2 — АР-ОВ", "C4 — КР-ВК" }, archive.Topics.Select(Title).OrderBy(t => t));
            // C1 и C2 из одной группы Clash Detective ссылаются друг на друга.
            Assert.Equal(Topic(archive, "C2 — АР-ОВ").Guid.ToString(),
                (string)Markup(archive, "C1 — АР-ОВ").Descendants("RelatedTopic").Single().Attribute("Guid"));
            Assert.Empty(Markup(archive, "C4 — КР-ВК").Descendants("RelatedTopic"));

            // ByLevel merges the clashes on level "L1" into one topic, and C4, whose LevelName is
            // null, gets the "Без уровня" title.
            settings.Grouping = ClashGroupingMode.ByLevel;
            output = new MemoryStream();
            Export(settings, new TopicGuidMap(), output);
            Assert.Equal(new[] { "L1 — АР-ОВ", "Без уровня — КР-ВК" }, Read(output).Topics.Select(Title).OrderBy(t => t));
        }

        [Fact]
        public void SecondExportWithSavedMapReusesTopicGuids()
        {
            // A fresh GUID-named temp folder means ReadFile starts from a path with no file and
            // still returns a usable map.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "model.bcfmap.json");
            var map = TopicGuidMap.ReadFile(path);
            var first = new MemoryStream();
            Export(Settings(), map, first);
            // New topic GUIDs mark the map dirty, and WriteFile persists them for the reload
            // below.
            Assert.True(map.IsDirty);
            map.WriteFile(path);

            map = TopicGuidMap.ReadFile(path);
            var second = new MemoryStream();
            var result = Export(Settings(), map, second);

            // Settings() leaves IncludeSavedViewpoints off, so the two reused topics are G1 and
            // C4. Nothing new is assigned, so the reloaded map stays clean.
            Assert.Equal(2, result.TopicsReused);
            Assert.False(map.IsDirty);
            Assert.Equal(Read(first).Topics.Select(t => t.Guid).OrderBy(g => g), Read(second).Topics.Select(t => t.Guid).OrderBy(g => g));

            // A file that is not a map must make ReadFile throw rather than return an empty map.
            File.WriteAllText(path, "не карта");
            Assert.ThrowsAny<Exception>(() => TopicGuidMap.ReadFile(path));
            // The temp folder is removed only if every assertion above passed.
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void MergeNewKeepsOldTopicsByteForByteAndAddsNewOnes()
        {
            var map = new TopicGuidMap();
            var settings = Settings();
            // The first export covers test A only, so the old archive holds just the G1 topic.
            settings.SelectedTestIds.Add("A");
            var old = new MemoryStream();
            Export(settings, map, old);
            var oldMarkup = Topic(Read(old), "G1 — АР-ОВ").Files["markup.bcf"];

            settings = Settings();
            settings.UpdateMode = BcfUpdateMode.MergeNew;
            settings.Priority = "Critical";
            var output = new MemoryStream();
            // Priority changes to "Critical", yet MergeNew keeps G1's markup identical byte for
            // byte. Only the new C4 topic carries the new priority.
            var result = Export(settings, map, output, new MemoryStream(old.ToArray()));

            Assert.Equal(1, result.TopicsKept);
            Assert.Equal(1, result.TopicsCreated);
            var archive = Read(output);
            Assert.Equal(oldMarkup, Topic(archive, "G1 — АР-ОВ").Files["markup.bcf"]);
            Assert.Equal("Critical", (string)Markup(archive, "C4 — КР-ВК").Descendants("Priority").Single());
        }

        [Fact]
        public void MergeAllKeepsTopicWithReceiverCommentAndUpdatesOthers()
        {
            var map = new TopicGuidMap();
            var old = new MemoryStream();
            Export(Settings(), map, old);
            // G1 gets a comment by another author, as if the receiver had answered it.
            var edited = AddReceiverComment(Read(old), "G1 — АР-ОВ");

            var settings = Settings();
            settings.UpdateMode = BcfUpdateMode.MergeAll;
            settings.Priority = "Critical";
            var output = new MemoryStream();
            var result = Export(settings, map, output, edited);

            // Under MergeAll the commented G1 is kept as it was: it still has its "Normal"
            // priority and the receiver's comment. C4 has no such comment, so it is rewritten with
            // "Critical".
            Assert.Equal(1, result.TopicsKept);
            Assert.Equal(1, result.TopicsUpdated);
            var archive = Read(output);
            Assert.Contains("Приёмник", Markup(archive, "G1 — АР-ОВ").Descendants("Author").Select(a => a.Value));
            Assert.Equal("Normal", (string)Markup(archive, "G1 — АР-ОВ").Descendants("Priority").Single());
            Assert.Equal("Critical", (string)Markup(archive, "C4 — КР-ВК").Descendants("Priority").Single());
        }

        [Fact]
        public void CancellationGivesCancelledResult()
        {
            using (var cancellation = new CancellationTokenSource())
            {
                // The first progress report cancels the token. Progress.Report calls the handler
                // on the exporting thread, so the cancellation lands while the export is still
                // running.
                var progress = new Progress(p => cancellation.Cancel());
                var result = new BcfClashExporter(new FakeClashes(), new TopicGuidMap(), new FakeViews())
                    .Export(new MemoryStream(), null, Settings(), progress, cancellation.Token);

                Assert.True(result.Cancelled);
                Assert.False(result.Succeeded);
            }
        }

        private static BcfExportSettings Settings()
        {
            // Only Author is set, so every other test starts from the exporter's defaults.
            return new BcfExportSettings { Author = "bim@example.com" };
        }

        /// <summary>
        /// A null existing stream means a fresh export with no merge, and a null progress means no
        /// reports.
        /// </summary>
        private static BcfExportResult Export(BcfExportSettings settings, TopicGuidMap map, MemoryStream output,
            Stream existing = null)
        {
            return new BcfClashExporter(new FakeClashes(), map, new FakeViews())
                .Export(output, existing, settings, null, CancellationToken.None);
        }

        private static BcfArchive Read(MemoryStream output)
        {
            return BcfArchiveReader.Read(new MemoryStream(output.ToArray()));
        }

        private static BcfArchiveTopic Topic(BcfArchive archive, string title)
        {
            return archive.Topics.Single(t => Title(t) == title);
        }

        private static string Title(BcfArchiveTopic topic)
        {
            // Single throws if a markup has no Title or more than one, which makes every title
            // lookup strict.
            return (string)Load(topic.Files["markup.bcf"]).Descendants("Title").Single();
        }

        private static XDocument Markup(BcfArchive archive, string title)
        {
            return Load(Topic(archive, title).Files["markup.bcf"]);
        }

        private static XDocument Load(byte[] bytes)
        {
            return XDocument.Load(new MemoryStream(bytes));
        }

        // Архив, в котором приёмник дописал комментарий в замечание.
        private static MemoryStream AddReceiverComment(BcfArchive archive, string title)
        {
            var markup = Markup(archive, title);
            markup.Root.Element("Topic").Add(new XElement("Comments", new XElement("Comment",
                new XAttribute("Guid", Guid.NewGuid()), new XElement("Date", "2024-06-01T12:00:00+03:00"),
                new XElement("Author", "Приёмник"), new XElement("Comment", "Исправлено"))));
            var bytes = new MemoryStream();
            markup.Save(bytes);
            // Replaces the topic's markup bytes in the archive's file map, so the rewrite below
            // picks up the edited markup.
            Topic(archive, title).Files["markup.bcf"] = bytes.ToArray();

            var output = new MemoryStream();
            BcfArchiveWriter.Write(output, archive.Version, new BcfTopic[0], archive.Topics, archive.Extensions);
            // Rewinds the stream, because Export reads it from its current position as the
            // existing archive.
            output.Position = 0;
            return output;
        }

        private static ClashItem Clash(string test, string testName, string name, string status, string group,
            string level, params ClashElementInfo[] elements)
        {
            var clash = new ClashItem
            {
                TestId = test,
                TestName = testName,
                DisplayName = name,
                Status = status,
                GroupName = group,
                LevelName = level
            };
            clash.Elements.AddRange(elements);
            return clash;
        }

        /// <summary>
        /// Every element shares ElementId "42". Only a null IfcGuid changes the origin to None.
        /// </summary>
        private static ClashElementInfo Element(string model, string ifcGuid)
        {
            return new ClashElementInfo
            {
                ModelFileName = model,
                ElementId = "42",
                IfcGuid = ifcGuid,
                Origin = ifcGuid == null ? ElementIdOrigin.None : ElementIdOrigin.IfcGuidFromNative
            };
        }

        // Тест A: группа G1 (C1, C2), C3 отфильтрован статусом, «Сбой» падает на виде; тест B: C4.
        private sealed class FakeClashes : IClashSource
        {
            /// <summary>
            /// The order matters only for the constructor, which indexes C1 as item 0.
            /// </summary>
            private readonly List<ClashItem> _clashes = new List<ClashItem>
            {
                Clash("A", "АР-ОВ", "C1", "New", "G1", "L1", Element("Дом_AR.nwc", "0000000000000000000001"), Element("Дом_OV.nwc", "0000000000000000000002")),
                Clash("A", "АР-ОВ", "C2", "Active", "G1", "L1", Element("Дом_AR.nwc", "0000000000000000000003"), Element("Дом_OV.nwc", "0000000000000000000004")),
                Clash("A", "АР-ОВ", "C3", "Approved", null, "L1"),
                Clash("A", "АР-ОВ", "Сбой", "New", null, "L1"),
                Clash("B", "КР-ВК", "C4", "Reviewed", null, null, Element("Дом_KR.nwc", null))
            };

            public FakeClashes()
            {
                _clashes[0].Comments.Add(new ClashCommentInfo { Author = "Иванов", Text = "Сдвинуть воздуховод", Date = DateTimeOffset.Now });
            }

            public ClashDocumentInfo GetDocument() => new ClashDocumentInfo();

            /// <summary>
            /// ClashCount matches the list: four clashes under A and one under B.
            /// </summary>
            public IReadOnlyList<ClashTestInfo> GetTests() => new[]
            {
                new ClashTestInfo { Id = "A", Name = "АР-ОВ", ClashCount = 4 },
                new ClashTestInfo { Id = "B", Name = "КР-ВК", ClashCount = 1 }
            };

            public IEnumerable<ClashItem> EnumerateClashes(ClashTestInfo test, CancellationToken cancellationToken)
            {
                // Filters lazily by TestId, so clashes outside the requested test are never
                // yielded.
                return _clashes.Where(c => c.TestId == test.Id);
            }

            public ClashViewpointData CreateViewpoint(ClashItem clash, SnapshotRequest snapshot, CancellationToken cancellationToken)
            {
                // Throwing here is what counts "Сбой" as skipped by error.
                if (clash.DisplayName == "Сбой") throw new InvalidOperationException("вид не построен");
                return new ClashViewpointData
                {
                    Camera = new BcfCamera { FieldOfView = 50, AspectRatio = 1.5 },
                    Snapshot = snapshot.Enabled ? new byte[] { 1, 2, 3 } : null,
                    Warning = clash.DisplayName == "C4" ? "Вид построен по точке." : null
                };
            }

            public void RestoreView() { }
        }

        private sealed class FakeViews : ISavedViewpointSource
        {
            public IReadOnlyList<SavedViewpointInfo> GetSavedViewpoints()
            {
                return new[] { new SavedViewpointInfo { Id = "v1", Name = "Вид 1", FolderPath = "Этаж 1" } };
            }

            public ClashViewpointData CreateViewpoint(SavedViewpointInfo viewpoint, SnapshotRequest snapshot, CancellationToken cancellationToken)
            {
                return new ClashViewpointData { Camera = new BcfCamera { FieldOfView = 50 }, Snapshot = new byte[] { 4 } };
            }

            public void RestoreView() { }
        }

        /// <summary>
        /// Calls the handler directly and synchronously, with no synchronization context in
        /// between.
        /// </summary>
        private sealed class Progress : IProgress<BcfExportProgress>
        {
            private readonly Action<BcfExportProgress> _handler;

            public Progress(Action<BcfExportProgress> handler)
            {
                _handler = handler;
            }

            public void Report(BcfExportProgress value) => _handler(value);
        }
    }
}
