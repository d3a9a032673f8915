/*
 * Reads BCF zip archives without closing the caller's stream. Peek reads only the version and
 * counts topic folders. Read also loads every file of each topic folder as raw bytes, the comment
 * authors from markup.bcf, and the lists of extensions.xml, so the writer can copy old topics
 * unchanged. Both throw InvalidDataException unless bcf.version declares 2.1 or 3.0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Bcf.Core.Serialization
{
    public sealed class BcfArchiveSummary
    {
        public BcfVersion Version { get; set; }
        public int TopicCount { get; set; }
    }

    // Прочитанный архив: топики как есть, для переноса в новую выгрузку.
    public sealed class BcfArchive
    {
        public BcfVersion Version { get; set; }
        public List<BcfArchiveTopic> Topics { get; } = new List<BcfArchiveTopic>();

        // extensions.xml: список ("TopicStatuses") → значения.
        public Dictionary<string, List<string>> Extensions { get; } = new Dictionary<string, List<string>>();
    }

    /// <summary>
    /// Raw form of one topic folder, copied by BcfArchiveWriter byte for byte.
    /// </summary>
    public sealed class BcfArchiveTopic
    {
        // Guid.Empty, если имя папки — не GUID.
        public Guid Guid { get; set; }
        /// <summary>
        /// Folder name as spelled in the archive; the writer rebuilds each entry path as Folder +
        /// "/" + key.
        /// </summary>
        public string Folder { get; set; }

        // Путь внутри папки → содержимое.
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public List<string> CommentAuthors { get; } = new List<string>();
    }

    public static class BcfArchiveReader
    {
        /// <summary>
        /// TopicCount counts distinct first-level folders that hold markup.bcf, compared
        /// case-insensitively.
        /// </summary>
        public static BcfArchiveSummary Peek(Stream stream)
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                return new BcfArchiveSummary
                {
                    Version = ReadVersion(zip),
                    TopicCount = TopicFolders(zip).Count()
                };
            }
        }

        public static BcfArchive Read(Stream stream)
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                var archive = new BcfArchive { Version = ReadVersion(zip) };

                // Only folders with markup.bcf at the first level become topics; files in any
                // other folder are skipped.
                var topics = new HashSet<string>(TopicFolders(zip), StringComparer.OrdinalIgnoreCase);
                // A zero-length Name drops directory entries, and the '/' test drops root files
                // such as bcf.version. A nested entry "G/sub/a.png" joins group G under the key
                // "sub/a.png".
                foreach (var folder in zip.Entries.Where(e => e.Name.Length > 0 && e.FullName.Contains('/'))
                    .GroupBy(e => Folder(e), StringComparer.OrdinalIgnoreCase).Where(g => topics.Contains(g.Key)))
                {
                    Guid guid;
                    Guid.TryParse(folder.Key, out guid);
                    var topic = new BcfArchiveTopic { Guid = guid, Folder = folder.Key };
                    // Keys are case-insensitive, so two entries that differ only in case keep the
                    // bytes of the later one.
                    foreach (var entry in folder)
                        topic.Files[entry.FullName.Substring(folder.Key.Length + 1)] = ReadAll(entry);

                    // This key always exists, because the topic set holds only folders whose
                    // first-level markup.bcf was found.
                    var markup = Load(topic.Files["markup.bcf"]);
                    // Descendants also matches the inner text element named Comment. That element
                    // has no Author child, so the cast yields null and the Where drops it. Authors
                    // keep document order and duplicates.
                    topic.CommentAuthors.AddRange(markup.Descendants("Comment")
                        .Select(c => (string)c.Element("Author")).Where(a => a != null));
                    archive.Topics.Add(topic);
                }

                var extensions = zip.GetEntry("extensions.xml");
                if (extensions != null)
                {
                    // Each root child becomes a list keyed by its local name with the texts of its
                    // children; a repeated list name overwrites the earlier one.
                    foreach (var list in Load(ReadAll(extensions)).Root.Elements())
                        archive.Extensions[list.Name.LocalName] = list.Elements().Select(e => e.Value).ToList();
                }
                return archive;
            }
        }

        private static BcfVersion ReadVersion(ZipArchive zip)
        {
            var entry = zip.GetEntry("bcf.version");
            if (entry == null)
                throw new InvalidDataException("В архиве нет bcf.version — это не файл BCF.");

            // A missing VersionId gives null, which falls to the default branch and throws.
            string id = (string)Load(ReadAll(entry)).Root.Attribute("VersionId");
            switch (id)
            {
                case "2.1": return BcfVersion.V21;
                case "3.0": return BcfVersion.V30;
                default: throw new InvalidDataException("Версия BCF «" + id + "» не поддерживается.");
            }
        }

        // Топик — папка первого уровня с markup.bcf.
        private static IEnumerable<string> TopicFolders(ZipArchive zip)
        {
            // Exactly one '/' limits the match to first-level entries.
            return zip.Entries
                .Where(e => e.FullName.Count(c => c == '/') == 1 && string.Equals(e.Name, "markup.bcf", StringComparison.OrdinalIgnoreCase))
                .Select(Folder)
                .Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Callers pass only entries containing '/', so IndexOf never returns -1 here.
        /// </summary>
        private static string Folder(ZipArchiveEntry entry) => entry.FullName.Substring(0, entry.FullName.IndexOf('/'));

        private static byte[] ReadAll(ZipArchiveEntry entry)
        {
            using (var source = entry.Open())
            using (var copy = new MemoryStream())
            {
                source.CopyTo(copy);
                // The whole entry is held in memory.
                return copy.ToArray();
            }
        }

        private static XDocument Load(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
                return XDocument.Load(stream);
        }
    }
}
