/*
 * Loads and saves the last BCF export settings through AppServices.Settings under a single key.
 * Load reads the stored object, or creates a new one if nothing is stored. It then runs Sanitize,
 * which replaces null collections and non-positive snapshot sizes with defaults. Any exception in
 * Load is logged and a fresh default object is returned. Save ignores null, empties the test
 * selection on the result of Clone() before storing it, and only logs failures.
 */
using System.Collections.Generic;
using Autodesk.Navisworks.Api;
using Bcf.Core.Clash;
using Bcf.Core.Conversion;

namespace LorroFen.Services.Bcf
{
    /// <summary>
    /// Память последних настроек экспорта BCF.
    /// 
    /// Хранится в <c>AppServices.Settings</c> под ключом <c>BcfExport</c>.
    /// </summary>
    internal static class BcfExportSettingsStore
    {
        private const string SettingsKey = "BcfExport";

        public static BcfExportSettings Load()
        {
            try
            {
                var loaded = AppServices.Settings.Get<BcfExportSettings>(SettingsKey, null);
                // A missing entry still goes through Sanitize, so Load never returns null.
                return Sanitize(loaded ?? new BcfExportSettings());
            }
            catch (System.Exception ex)
            {
                PluginLogger.LogError("BcfExportSettingsStore.Load", ex);
                // This fallback object does not pass through Sanitize.
                return new BcfExportSettings();
            }
        }

        public static void Save(BcfExportSettings settings)
        {
            if (settings == null)
            {
                return;
            }
            try
            {
                // The selection is cleared on the Clone() result, not on the argument passed in.
                BcfExportSettings copy = settings.Clone();
                // Выбор тестов не личное предпочтение, а состояние конкретного
                // проекта: переносить его между файлами нельзя — номера тестов
                // другого файла подставятся не туда.
                copy.SelectedTestIds.Clear();
                AppServices.Settings.Set(SettingsKey, copy);
            }
            catch (System.Exception ex)
            {
                PluginLogger.LogError("BcfExportSettingsStore.Save", ex);
            }
        }

        /// <summary>
        /// Восстановленному объекту могут недоехать коллекции и размеры
        /// снимка: пустые значения заменяются значениями по умолчанию, чтобы
        /// UI не падал на null.
        /// </summary>
        private static BcfExportSettings Sanitize(BcfExportSettings settings)
        {
            if (settings.SelectedTestIds == null)
            {
                settings.SelectedTestIds = new List<string>();
            }
            if (settings.IncludedClashStatuses == null)
            {
                settings.IncludedClashStatuses = new List<string>();
            }
            if (settings.SelectedViewpointIds == null)
            {
                settings.SelectedViewpointIds = new List<string>();
            }
            if (settings.Labels == null)
            {
                settings.Labels = new List<string>();
            }
            if (settings.DisciplineLabelRules == null)
            {
                settings.DisciplineLabelRules = new List<DisciplineLabelRule>();
            }
            if (settings.StatusMapping == null)
            {
                // Ordinal comparison keeps keys that differ only in letter case as separate
                // entries.
                settings.StatusMapping = new System.Collections.Generic.Dictionary<string, string>(
                    System.StringComparer.Ordinal);
            }
            // A width of 0 or -1 becomes 800, and a height of 0 or -1 becomes 600. Positive sizes
            // pass through unchanged.
            if (settings.SnapshotWidth <= 0)
            {
                settings.SnapshotWidth = 800;
            }
            if (settings.SnapshotHeight <= 0)
            {
                settings.SnapshotHeight = 600;
            }
            return settings;
        }
    }
}
