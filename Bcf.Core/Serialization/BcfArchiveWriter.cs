/*
 * Writes a BCF zip in three steps. First bcf.version, then for each new topic a GUID folder with
 * markup.bcf, one .bcfv per viewpoint and a .png where a snapshot exists. Then the files of copied
 * topics byte for byte, and in 3.0 extensions.xml. Markup and camera shapes change with the
 * version, and 2.1 losses go into the returned report. Text, Attribute and List return null for
 * empty input, and LINQ to XML skips null content, which is how optional parts are omitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Bcf.Core.Geometry;
using Bcf.Core.Model;

namespace Bcf.Core.Serialization
{
    // Потери при записи, о которых нужно сказать пользователю.
    public sealed class BcfWriteReport
    {
        /// <summary>
        /// Holds distinct warnings in first-seen order.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        internal void Add(string warning)
        {
            // Exact-text de-duplication, so a warning raised for every camera appears once.
            if (!Warnings.Contains(warning)) Warnings.Add(warning);
        }
    }

    // Архив BCF-XML 2.1 / 3.0: bcf.version, папка на топик (markup.bcf, *.bcfv, *.png), в 3.0 — extensions.xml.
    public static class BcfArchiveWriter
    {
        /// <summary>
        /// Clamp range for perspective FieldOfView in 2.1 output.
        /// </summary>
        private const double MinFieldOfView21 = 45;
        private const double MaxFieldOfView21 = 60;

        // Списки extensions.xml в порядке схемы: список → элемент.
        private static readonly string[][] ExtensionLists =
        {
            new[] { "TopicTypes", "TopicType" },
            new[] { "TopicStatuses", "TopicStatus" },
            new[] { "Priorities", "Priority" },
            new[] { "TopicLabels", "TopicLabel" },
            new[] { "Users", "User" },
            new[] { "SnippetTypes", "SnippetType" },
            new[] { "Stages", "Stage" }
        };

        /// <summary>
        /// Shared by every XML entry: UTF-8 without a byte order mark, indented.
        /// </summary>
        private static readonly XmlWriterSettings XmlSettings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true
        };

        /// <param name="copied">Топики старого архива, переносимые байт в байт.</param>
        /// <param name="extensions">Значения extensions.xml старого архива, дополняющие значения топиков.</param>
        public static BcfWriteReport Write(Stream output, BcfVersion version, IEnumerable<BcfTopic> topics,
            IEnumerable<BcfArchiveTopic> copied = null, IDictionary<string, List<string>> extensions = null)
        {
            var report = new BcfWriteReport();
            // One set per ExtensionLists name. Ordinal order sorts uppercase before lowercase,
            // e.g. "Closed", "Open", "closed".
            var values = ExtensionLists.ToDictionary(l => l[0], l => new SortedSet<string>(StringComparer.Ordinal));
            if (extensions != null)
            {
                foreach (var list in extensions)
                {
                    // Lists whose names are not in ExtensionLists are dropped; UnionWith removes
                    // duplicates.
                    if (values.ContainsKey(list.Key)) values[list.Key].UnionWith(list.Value);
                }
            }

            // The caller's stream stays open after the archive is finalized on dispose.
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                // DetailedVersion exists only for 2.1; for 3.0 the null child is skipped.
                Add(zip, "bcf.version", new XElement("Version", new XAttribute("VersionId", version.ToVersionId()),
                    version == BcfVersion.V21 ? new XElement("DetailedVersion", "2.1") : null));

                foreach (var topic in topics)
                {
                    // Guid.ToString() gives the lowercase hyphenated form, which is also the
                    // folder name the reader turns back into a GUID.
                    string folder = topic.Guid.ToString() + "/";
                    Add(zip, folder + "markup.bcf", Markup(topic, version));
                    foreach (var viewpoint in topic.Viewpoints)
                    {
                        // The report collects field-of-view clamping and aspect-ratio warnings
                        // from each camera.
                        Add(zip, folder + ViewpointFile(viewpoint), VisualizationInfo(viewpoint, topic, version, report));
                        if (viewpoint.Snapshot != null)
                            Add(zip, folder + SnapshotFile(viewpoint), viewpoint.Snapshot);
                    }
                    // Values are gathered in every version but emitted only for 3.0.
                    Collect(values, topic);
                }

                // Copied topics add nothing to values; their values reach extensions.xml only
                // through the extensions argument.
                foreach (var topic in copied ?? Enumerable.Empty<BcfArchiveTopic>())
                {
                    foreach (var file in topic.Files)
                        Add(zip, topic.Folder + "/" + file.Key, file.Value);
                }

                if (version == BcfVersion.V30)
                {
                    // Lists with no values are omitted and the rest keep schema order; with all
                    // lists empty, an empty Extensions root is still written.
                    Add(zip, "extensions.xml", new XElement("Extensions", ExtensionLists
                        .Where(l => values[l[0]].Count > 0)
                        .Select(l => new XElement(l[0], values[l[0]].Select(v => new XElement(l[1], v))))));
                }
            }
            return report;
        }

        // Имена файлов, которые запись кладёт в папку топика.
        public static IEnumerable<string> FileNames(BcfTopic topic)
        {
            // Yields the same names in the same order as Write creates for a topic, so the two
            // must change together.
            yield return "markup.bcf";
            foreach (var viewpoint in topic.Viewpoints)
            {
                yield return ViewpointFile(viewpoint);
                if (viewpoint.Snapshot != null) yield return SnapshotFile(viewpoint);
            }
        }

        /// <summary>
        /// GUID in default hyphenated form plus ".bcfv"; the .png shares the GUID so a snapshot
        /// pairs with its view.
        /// </summary>
        private static string ViewpointFile(BcfViewpoint viewpoint) => viewpoint.Guid + ".bcfv";

        private static string SnapshotFile(BcfViewpoint viewpoint) => viewpoint.Guid + ".png";

        private static void Collect(Dictionary<string, SortedSet<string>> values, BcfTopic topic)
        {
            // Pairs of list name and value. Creation author, assignee and every comment author all
            // feed Users.
            var used = new[]
            {
                new[] { "TopicTypes", topic.TopicType },
                new[] { "TopicStatuses", topic.TopicStatus },
                new[] { "Priorities", topic.Priority },
                new[] { "Stages", topic.Stage },
                new[] { "Users", topic.CreationAuthor },
                new[] { "Users", topic.AssignedTo }
            }
            .Concat(topic.Labels.Select(l => new[] { "TopicLabels", l }))
            .Concat(topic.Comments.Select(c => new[] { "Users", c.Author }));

            foreach (var pair in used)
            {
                // Null and empty values never enter the sets.
                if (!string.IsNullOrEmpty(pair[1])) values[pair[0]].Add(pair[1]);
            }
        }

        private static XElement Markup(BcfTopic topic, BcfVersion version)
        {
            bool v21 = version == BcfVersion.V21;
            var comments = topic.Comments.Select(c => new XElement("Comment", new XAttribute("Guid", c.Guid),
                Text("Date", Date(c.Date)), Text("Author", c.Author), Text("Comment", c.Text)));
            // 2.1 writes one Viewpoints element per view beside Topic; 3.0 writes ViewPoint items
            // wrapped later in Viewpoints.
            var viewpoints = topic.Viewpoints.Select(v => new XElement(v21 ? "Viewpoints" : "ViewPoint",
                new XAttribute("Guid", v.Guid), Text("Viewpoint", ViewpointFile(v)),
                v.Snapshot != null ? Text("Snapshot", SnapshotFile(v)) : null));
            // 2.1 repeats Labels per label inside Topic; 3.0 nests Label items in one Labels.
            var labels = topic.Labels.Select(l => new XElement(v21 ? "Labels" : "Label", l));
            var related = topic.RelatedTopics.Select(g => new XElement("RelatedTopic", new XAttribute("Guid", g)));

            // Child order here is the element order in the file. The Guid attribute is always
            // written, and empty fields vanish through Attribute and Text.
            var element = new XElement("Topic",
                new XAttribute("Guid", topic.Guid),
                Attribute("TopicType", topic.TopicType),
                Attribute("TopicStatus", topic.TopicStatus),
                Text("Title", topic.Title),
                Text("Priority", topic.Priority),
                v21 ? (object)labels : List("Labels", labels),
                Text("CreationDate", Date(topic.CreationDate)),
                Text("CreationAuthor", topic.CreationAuthor),
                Text("AssignedTo", topic.AssignedTo),
                Text("Stage", topic.Stage),
                Text("Description", topic.Description),
                v21 ? (object)related : List("RelatedTopics", related));

            // 2.1: комментарии и виды — рядом с Topic, 3.0 — внутри него.
            if (v21)
                return new XElement("Markup", element, comments, viewpoints);

            // List returns null for an empty sequence, so a topic without comments gets no empty
            // Comments wrapper.
            element.Add(List("Comments", comments), List("Viewpoints", viewpoints));
            return new XElement("Markup", element);
        }

        private static XElement VisualizationInfo(BcfViewpoint viewpoint, BcfTopic topic, BcfVersion version,
            BcfWriteReport report)
        {
            var selection = viewpoint.Components.Select(c => new XElement("Component",
                Attribute("IfcGuid", c.IfcGuid),
                Text("OriginatingSystem", c.OriginatingSystem),
                Text("AuthoringToolId", c.AuthoringToolId)));

            // Visibility is always written with DefaultVisibility true. Selection is dropped when
            // no component exists, and the camera is dropped when it is null.
            return new XElement("VisualizationInfo", new XAttribute("Guid", viewpoint.Guid),
                new XElement("Components", List("Selection", selection),
                    new XElement("Visibility", new XAttribute("DefaultVisibility", "true"))),
                viewpoint.Camera != null ? Camera(viewpoint.Camera, topic, version, report) : null);
        }

        private static XElement Camera(BcfCamera camera, BcfTopic topic, BcfVersion version, BcfWriteReport report)
        {
            XElement scale;
            if (camera.IsOrthogonal)
            {
                // Orthogonal scale is written as stored, in metres, in either version.
                scale = Text("ViewToWorldScale", Number(camera.ViewToWorldScale));
            }
            else
            {
                double fieldOfView = camera.FieldOfView;
                if (version == BcfVersion.V21)
                {
                    // For 2.1, 75° becomes 60 and 30° becomes 45; 3.0 keeps the value as is.
                    fieldOfView = Math.Max(MinFieldOfView21, Math.Min(MaxFieldOfView21, fieldOfView));
                    // An in-range value comes back from Max and Min unchanged, so only clamped
                    // angles warn.
                    if (fieldOfView != camera.FieldOfView)
                    {
                        report.Add(string.Format(CultureInfo.CurrentCulture,
                            "Замечание «{0}»: угол обзора {1:0.#}° вне диапазона BCF 2.1 (45–60°), записано {2:0.#}°.",
                            topic.Title, camera.FieldOfView, fieldOfView));
                    }
                }
                scale = Text("FieldOfView", Number(fieldOfView));
            }

            // Raised for every 2.1 camera, orthogonal ones included; the report keeps one copy.
            if (version == BcfVersion.V21)
                report.Add("BCF 2.1 не хранит отношение сторон вида: приёмник покажет виды со своим соотношением сторон.");

            // AspectRatio is written only in 3.0, which is the 2.1 loss the warning reports.
            return new XElement(camera.IsOrthogonal ? "OrthogonalCamera" : "PerspectiveCamera",
                Point("CameraViewPoint", camera.Position),
                Point("CameraDirection", camera.Direction),
                Point("CameraUpVector", camera.UpVector),
                scale,
                version == BcfVersion.V30 ? Text("AspectRatio", Number(camera.AspectRatio)) : null);
        }

        private static XElement Point(string name, Vector3 value)
        {
            return new XElement(name, Text("X", Number(value.X)), Text("Y", Number(value.Y)), Text("Z", Number(value.Z)));
        }

        // Пустые значения не пишутся: необязательный элемент опускается.
        private static XElement Text(string name, string value)
        {
            // An empty string is treated like null, so the element is omitted.
            return string.IsNullOrEmpty(value) ? null : new XElement(name, value);
        }

        private static XAttribute Attribute(string name, string value)
        {
            return string.IsNullOrEmpty(value) ? null : new XAttribute(name, value);
        }

        private static XElement List(string name, IEnumerable<XElement> items)
        {
            // Materializes the lazy query once, so Count and the element see the same items.
            var list = items.ToList();
            return list.Count == 0 ? null : new XElement(name, list);
        }

        /// <summary>
        /// Round-trip format with the invariant culture, so the decimal separator is always '.' and
        /// 0.1 is written as "0.1".
        /// </summary>
        private static string Number(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        /// <summary>
        /// Whole seconds with a colon-separated UTC offset; fractions of a second are dropped.
        /// </summary>
        private static string Date(DateTimeOffset value) => value.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

        private static void Add(ZipArchive zip, string name, XElement root)
        {
            // Disposing the writer and the stream closes this entry before the next CreateEntry,
            // because a ZipArchive in Create mode allows one open entry at a time.
            using (var stream = zip.CreateEntry(name).Open())
            using (var writer = XmlWriter.Create(stream, XmlSettings))
                new XDocument(root).Save(writer);
        }

        private static void Add(ZipArchive zip, string name, byte[] bytes)
        {
            using (var stream = zip.CreateEntry(name).Open())
                stream.Write(bytes, 0, bytes.Length);
        }
    }
}
