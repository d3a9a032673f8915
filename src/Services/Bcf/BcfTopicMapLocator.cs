using System;
using System.IO;
using Bcf.Core.Conversion;

namespace LorroFen.Services.Bcf
{
    /// <summary>
    /// Где живёт карта ID топиков.
    /// 
    /// Рядом с документом — предпочтительно: карта переезжает вместе с
    /// проектом. Если рядом с документом писать нельзя (папка только на
    /// чтение, документ ещё не сохранён), карта хранится в профиле
    /// пользователя.
    /// </summary>
    public static class BcfTopicMapLocator
    {
        public static string FallbackDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorroFen",
            "bcf-maps");

        /// <param name="documentPath">
        /// Путь файла документа; null или пустая строка означают, что
        /// документ ещё не сохранён.
        /// </param>
        /// <param name="documentTitle">
        /// Название документа. Используется в ключе карты в профиле, когда
        /// путь пуст, чтобы несохранённые документы не делили одну карту.
        /// </param>
        public static string Resolve(string documentPath, string documentTitle)
        {
            // Computed up front because every early exit below returns it.
            string fallback = FallbackPath(documentPath, documentTitle);
            if (string.IsNullOrWhiteSpace(documentPath))
            {
                return fallback;
            }

            string beside;
            try
            {
                // GetDirectoryName throws ArgumentException on invalid path characters, which
                // sends the map to the profile instead of failing the export.
                string dir = Path.GetDirectoryName(documentPath);
                string name = Path.GetFileNameWithoutExtension(documentPath);
                // A bare root or a name with no file part leaves no place to build a sibling path.
                if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(name))
                {
                    return fallback;
                }
                // For a document "D:\p\model.nwd" this gives "D:\p\model.bcfmap.json".
                beside = Path.Combine(dir, name + ".bcfmap.json");
            }
            catch (ArgumentException ex)
            {
                PluginLogger.LogError("BcfTopicMapLocator.Resolve", ex);
                return fallback;
            }

            // Уже использованное место не перетаскивается: документ мог быть
            // перемещён, и карта в профиле — нормальное состояние.
            if (File.Exists(beside))
            {
                return beside;
            }
            // An existing profile map wins over a writable folder beside the document, so issue
            // IDs keep continuing from the same file.
            if (File.Exists(fallback))
            {
                return fallback;
            }

            // The write probe runs only when neither file exists yet, so a found map never costs a
            // temporary file.
            return IsWritable(Path.GetDirectoryName(beside)) ? beside : fallback;
        }

        public static bool IsFallback(string mapPath)
        {
            if (string.IsNullOrEmpty(mapPath))
            {
                return false;
            }
            // A plain prefix test, case-insensitive as Windows paths are.
            return mapPath.StartsWith(FallbackDirectory, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Путь карты в профиле без проверки записи.
        /// </summary>
        public static string FallbackPathFor(string documentPath, string documentTitle)
        {
            return FallbackPath(documentPath, documentTitle);
        }

        private static string FallbackPath(string documentPath, string documentTitle)
        {
            // A saved document is keyed by its full path, so two files with the same name in
            // different folders get separate maps; unsaved ones fall back to the title, then to
            // "unnamed".
            string owner = string.IsNullOrWhiteSpace(documentPath)
                ? (string.IsNullOrWhiteSpace(documentTitle) ? "unnamed" : documentTitle)
                : documentPath;
            // Lower-casing makes paths differing only in letter case share one map. The key is the
            // first 32 characters of the hash, which keeps the file name short and stable across
            // runs.
            string key = StableTopicKey.Compute(new[] { "map", owner.ToLowerInvariant() }).Substring(0, 32);
            return Path.Combine(FallbackDirectory, key + ".bcfmap.json");
        }

        /// <summary>
        /// Проверка записи пробным файлом: временный файл создаётся и
        /// сразу удаляется; любой сбой означает, что писать нельзя.
        /// </summary>
        private static bool IsWritable(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return false;
            }
            // A random name avoids colliding with an existing file or with a concurrent probe.
            string probe = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".lorrofen.tmp");
            try
            {
                using (File.Create(probe))
                {
                }
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                PluginLogger.Log("BCF: рядом с документом писать нельзя (" + ex.GetType().Name + "), карта уйдёт в профиль.");
                return false;
            }
        }
    }
}
