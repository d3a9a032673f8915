/*
 * Stores a GUID for each stable topic key and persists the map as indented JSON. The exporter asks
 * GetOrAdd for each topic it produces, so a key seen before gets its old GUID. IsDirty tells the
 * caller that WriteFile is needed to keep new entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Bcf.Core.Clash
{
    // Устойчивый ключ замечания → GUID топика: повторная выгрузка попадает в те же замечания.
    public sealed class TopicGuidMap
    {
        /// <summary>
        /// Keys compare ordinally.
        /// </summary>
        private readonly Dictionary<string, Guid> _guids;

        public TopicGuidMap()
            : this(new Dictionary<string, Guid>(StringComparer.Ordinal))
        {
        }

        private TopicGuidMap(Dictionary<string, Guid> guids)
        {
            _guids = guids;
        }

        public int Count => _guids.Count;

        // Есть записи, которых нет в файле.
        public bool IsDirty { get; private set; }

        // Нет файла — пустая карта; файл не карта — исключение.
        public static TopicGuidMap ReadFile(string path)
        {
            if (!File.Exists(path))
                return new TopicGuidMap();

            // A file containing JSON null deserializes to null and is rejected below; malformed
            // JSON throws from the deserializer.
            var guids = JsonConvert.DeserializeObject<Dictionary<string, Guid>>(File.ReadAllText(path));
            if (guids == null)
                throw new InvalidDataException("Файл не является картой идентификаторов замечаний: " + path);

            // Copied into an ordinal dictionary to match the public constructor.
            return new TopicGuidMap(new Dictionary<string, Guid>(guids, StringComparer.Ordinal));
        }

        public void WriteFile(string path)
        {
            // Creates the target folder first so that writing into a new folder doesn't fail.
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, JsonConvert.SerializeObject(_guids, Formatting.Indented));
            IsDirty = false;
        }

        // GUID по ключу; новый ключ получает новый GUID.
        internal Guid GetOrAdd(string key, out bool reused)
        {
            Guid guid;
            reused = _guids.TryGetValue(key, out guid);
            if (!reused)
            {
                // New keys get random GUIDs, so they stay stable only if the map is written and
                // read back.
                guid = Guid.NewGuid();
                _guids[key] = guid;
                IsDirty = true;
            }
            return guid;
        }
    }
}
