/*
 * Round-trips topics through BcfArchiveWriter and BcfArchiveReader in a MemoryStream for BCF 3.0
 * and 2.1. The tests check the archive's file layout, markup and viewpoint XML, and which data 2.1
 * cannot hold. Those losses appear as warnings in the returned report: a field of view outside
 * 2.1's range is clamped, and the aspect ratio is dropped. The Topic helper builds a topic with
 * one viewpoint, one component and a small snapshot; Camera writes a single topic and returns its
 * viewpoint's PerspectiveCamera element.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Bcf.Core;
using Bcf.Core.Model;
using Bcf.Core.Serialization;
using Xunit;

namespace LorroFen.Tests
{
    public class BcfArchiveTests
    {
        [Theory]
        [InlineData(BcfVersion.V30)]
        [InlineData(BcfVersion.V21)]
        public void TwoTopicArchiveIsReadBack(BcfVersion version)
        {
            var first = Topic("Первое", 50);
            var second = Topic("Второе", 50);

            var stream = new MemoryStream();
            var report = BcfArchiveWriter.Write(stream, version, new[] { first, second });

            // Rewinds after writing, and again before Read, because Peek has consumed the stream.
            stream.Position = 0;
            var summary = BcfArchiveReader.Peek(stream);
            Assert.Equal(version, summary.Version);
            Assert.Equal(2, summary.TopicCount);
            // 2.1 теряет отношение сторон — об этом есть предупреждение.
            Assert.Equal(version == BcfVersion.V21, report.Warnings.Any());

            stream.Position = 0;
            var archive = BcfArchiveReader.Read(stream);
            var files = archive.Topics.Single(t => t.Guid == first.Guid).Files;
            var viewpoint = first.Viewpoints[0].Guid;
            // OrderBy only moves markup.bcf to the front and, being stable, keeps the rest in the
            // order Files gives; the viewpoint file must come before the snapshot.
            Assert.Equal(new[] { "markup.bcf", viewpoint + ".bcfv", viewpoint + ".png" }, files.Keys.OrderBy(k => k == "markup.bcf" ? 0 : 1));
            // The TopicTypes extension is expected only in 3.0 archives.
            Assert.Equal(version == BcfVersion.V30, archive.Extensions.ContainsKey("TopicTypes"));

            var markup = Load(files["markup.bcf"]);
            Assert.Equal("Первое", (string)markup.Descendants("Title").Single());
            Assert.Equal(viewpoint + ".bcfv", (string)markup.Descendants("Viewpoint").Single());
            // The component's IfcGuid must survive the write and read unchanged.
            Assert.Equal("0000000000000000000001",
                (string)Load(files[viewpoint + ".bcfv"]).Descendants("Component").Single().Attribute("IfcGuid"));
        }

        [Fact]
        public void Bcf21ClampsFieldOfViewWithWarningAndDropsAspectRatio()
        {
            var topic = Topic("Широкий вид", 90);

            BcfWriteReport report;
            var camera = Camera(BcfVersion.V30, topic, out report);
            Assert.Equal("90", (string)camera.Element("FieldOfView"));
            Assert.Equal("1.5", (string)camera.Element("AspectRatio"));
            Assert.Empty(report.Warnings);

            camera = Camera(BcfVersion.V21, topic, out report);
            // 2.1 clamps 90° down to 60°, and the warning names the topic and the allowed 45–60°
            // range.
            Assert.Equal("60", (string)camera.Element("FieldOfView"));
            Assert.Null(camera.Element("AspectRatio"));
            Assert.Contains(report.Warnings, w => w.Contains("Широкий вид") && w.Contains("45–60°"));
        }

        private static BcfTopic Topic(string title, double fieldOfView)
        {
            var topic = new BcfTopic
            {
                Guid = Guid.NewGuid(),
                Title = title,
                TopicType = "Clash",
                TopicStatus = "Open",
                CreationAuthor = "author@example.com",
                CreationDate = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.FromHours(3))
            };
            var viewpoint = new BcfViewpoint
            {
                Guid = Guid.NewGuid(),
                Camera = new BcfCamera { FieldOfView = fieldOfView, AspectRatio = 1.5 },
                Snapshot = new byte[] { 0x89, 0x50, 0x4E, 0x47 }
            };
            // One component, so the viewpoint file's Component can be read with Single.
            viewpoint.Components.Add(new BcfComponent { IfcGuid = "0000000000000000000001", AuthoringToolId = "123" });
            topic.Viewpoints.Add(viewpoint);
            return topic;
        }

        private static XElement Camera(BcfVersion version, BcfTopic topic, out BcfWriteReport report)
        {
            var stream = new MemoryStream();
            report = BcfArchiveWriter.Write(stream, version, new[] { topic });
            stream.Position = 0;
            var files = BcfArchiveReader.Read(stream).Topics.Single().Files;
            // Viewpoint files are named by the viewpoint's Guid plus .bcfv, as the first test
            // asserts.
            return Load(files[topic.Viewpoints[0].Guid + ".bcfv"]).Root.Element("PerspectiveCamera");
        }

        private static XDocument Load(byte[] bytes)
        {
            return XDocument.Load(new MemoryStream(bytes));
        }
    }
}
