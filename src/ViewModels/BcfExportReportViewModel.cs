/*
 * Turns a finished BCF export result into what a report screen shows: a title, a multi-line
 * summary of counts and timing, a warning list and the file path. The constructor builds all of
 * these once through static helpers, so they never change afterwards. The summary builder adds
 * optional lines only for non-zero counters and passes the two identifier breakdowns to helpers
 * that order entries by count. Two commands let the view open the output folder with the file
 * selected, or ask its owner to close through RequestClose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Bcf.Core.Clash;
using LorroFen.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels
{
    /// <summary>
    /// Данные итогового экрана выгрузки замечаний в BCF.
    /// </summary>
    public class BcfExportReportViewModel : ObservableObject
    {
        private readonly string _filePath;

        public BcfExportReportViewModel(BcfExportResult result, string filePath, TimeSpan elapsed)
        {
            // A null result throws before any property is built; filePath is not checked and may
            // be null.
            _ = result ?? throw new ArgumentNullException(nameof(result));
            _filePath = filePath;

            Title = BuildTitle(result);
            Summary = BuildSummary(result, elapsed);
            // Cancelled wins over Succeeded, so a result that is both cancelled and succeeded
            // still yields a null FilePath.
            FilePath = result.Succeeded && !result.Cancelled ? filePath : null;
            // The lazy warning sequence is enumerated once here and copied into the collection.
            Warnings = new ObservableCollection<string>(CollectWarnings(result));

            // CanExecute reads FilePath, which is set once in this constructor, so the command
            // stays enabled or disabled for the whole life of the view model.
            OpenFolderCommand = new RelayCommand(OpenFolder, () => !string.IsNullOrEmpty(FilePath));
            CloseCommand = new RelayCommand(() => RequestClose?.Invoke(this, EventArgs.Empty));
        }

        public event EventHandler RequestClose;

        public string Title { get; }
        public string Summary { get; }
        /// <summary>Путь к файлу; null, если файл не записан (отмена или сбой).</summary>
        public string FilePath { get; }
        public bool HasFile => !string.IsNullOrEmpty(FilePath);

        public ObservableCollection<string> Warnings { get; }
        public bool HasWarnings => Warnings.Count > 0;

        public RelayCommand OpenFolderCommand { get; }
        public RelayCommand CloseCommand { get; }

        private static string BuildTitle(BcfExportResult result)
        {
            // Cancellation is checked first, so the title says cancelled whatever Succeeded holds.
            if (result.Cancelled)
                return "Экспорт отменён";

            return result.Succeeded ? "Экспорт завершён" : "Экспорт не выполнен";
        }

        private static string BuildSummary(BcfExportResult result, TimeSpan elapsed)
        {
            // Same order as BuildTitle: a cancelled result gets this fixed message and no
            // counters.
            if (result.Cancelled)
                return "Выгрузка остановлена. Частичный файл не сохранён, вид документа возвращён на место.";

            if (!result.Succeeded)
            {
                string reason = result.Error?.Message ?? "причина неизвестна";
                return "Выгрузка не удалась: " + reason + Environment.NewLine +
                       "Подробности — в журнале плагина (%APPDATA%\\LorroFen\\plugin_log.txt).";
            }

            // On success, created topics and processed clashes always appear; each optional line
            // below is added only when its counter is positive, followed by snapshots, the
            // identifier breakdowns and the elapsed time.
            var sb = new StringBuilder();
            sb.Append("Замечаний создано: ")
              .Append(result.TopicsCreated.ToString(CultureInfo.CurrentCulture));
            sb.Append(", обработано коллизий: ")
              .Append(result.ClashesProcessed.ToString(CultureInfo.CurrentCulture))
              .AppendLine(".");
            if (result.TopicsReused > 0)
            {
                sb.Append("Из них попали в ранее выгруженные замечания: ")
                  .Append(result.TopicsReused.ToString(CultureInfo.CurrentCulture))
                  .AppendLine(".");
            }
            if (result.TopicsUpdated > 0)
            {
                sb.Append("Из них обновлено замечаний, уже бывших в файле: ")
                  .Append(result.TopicsUpdated.ToString(CultureInfo.CurrentCulture))
                  .AppendLine(".");
            }
            if (result.TopicsKept > 0)
            {
                sb.Append("Перенесено из файла без изменений: ")
                  .Append(result.TopicsKept.ToString(CultureInfo.CurrentCulture))
                  .AppendLine(".");
            }
            if (result.ViewpointTopicsCreated > 0)
            {
                sb.Append("Из них по сохранённым видам: ")
                  .Append(result.ViewpointTopicsCreated.ToString(CultureInfo.CurrentCulture))
                  .AppendLine(".");
            }
            if (result.ClashesSkippedByStatus > 0)
            {
                sb.Append("Пропущено по фильтру статусов: ")
                  .Append(result.ClashesSkippedByStatus.ToString(CultureInfo.CurrentCulture))
                  .AppendLine(".");
            }
            if (result.ClashesSkippedByError > 0)
            {
                sb.Append("Пропущено из-за ошибок: ")
                  .Append(result.ClashesSkippedByError.ToString(CultureInfo.CurrentCulture))
                  .AppendLine(".");
            }
            // The snapshot line ends with one period whether or not the empty-snapshot part is
            // added: counts 12 and 2 give one sentence with both numbers, counts 12 and 0 give
            // only the 12.
            sb.Append("Снимков снято: ")
              .Append(result.SnapshotsCaptured.ToString(CultureInfo.CurrentCulture));
            if (result.SnapshotsEmpty > 0)
            {
                sb.Append(", из них пустых: ")
                  .Append(result.SnapshotsEmpty.ToString(CultureInfo.CurrentCulture));
            }
            sb.AppendLine(".");
            AppendIdSources(sb, result);
            AppendIdOrigins(sb, result);
            // Shown only when positive; the appended text warns that the receiving side will not
            // highlight such elements.
            if (result.ElementsWithoutGuid > 0)
            {
                sb.Append("Элементов без идентификатора: ")
                  .Append(result.ElementsWithoutGuid.ToString(CultureInfo.CurrentCulture))
                  .AppendLine(" — такие элементы приёмник не выделит.");
            }
            // Hours are shown only from one hour on: 1 h 2 min 5 s shows as 1:02:05, 2 min 5 s as 02:05.
            sb.Append("Время: ").Append(elapsed.ToString(elapsed.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss", CultureInfo.InvariantCulture)).Append('.');
            return sb.ToString();
        }

        private static void AppendIdSources(StringBuilder sb, BcfExportResult result)
        {
            // An empty tally adds no line at all rather than a bare heading.
            if (result.ElementIdSources.Count == 0)
                return;

            sb.Append("Идентификаторы элементов: ");
            bool first = true;
            // Entries are ordered by count, largest first: sources A with 3 and B with 10 print as
            // B — 10, A — 3. Keys are printed as they are, unlike in AppendIdOrigins.
            foreach (var pair in result.ElementIdSources.OrderByDescending(p => p.Value))
            {
                if (!first)
                    sb.Append(", ");
                sb.Append(pair.Key).Append(" — ").Append(pair.Value.ToString(CultureInfo.CurrentCulture));
                first = false;
            }
            sb.AppendLine(".");
        }

        // Внутренний ключ источника в сообщение пользователю не попадает.
        private static void AppendIdOrigins(StringBuilder sb, BcfExportResult result)
        {
            if (result.ElementIdOrigins.Count == 0)
                return;

            sb.Append("Чем опознаны элементы: ");
            bool first = true;
            foreach (var pair in result.ElementIdOrigins.OrderByDescending(p => p.Value))
            {
                if (!first)
                    sb.Append(", ");
                // Each origin key goes through OriginName, so only display names reach the text.
                sb.Append(OriginName(pair.Key)).Append(" — ")
                  .Append(pair.Value.ToString(CultureInfo.CurrentCulture));
                first = false;
            }
            sb.AppendLine(".");
        }

        /// <summary>
        /// Maps the three known origin keys to display names; any other key, null included, becomes
        /// the undetermined label.
        /// </summary>
        private static string OriginName(string origin)
        {
            switch (origin)
            {
                case "IfcProperty":
                    return "свойство IFC";
                case "RevitUniqueId":
                    return "Revit UniqueId";
                case "InstanceGuid":
                    return "внутренний Navisworks";
                default:
                    return "не определён";
            }
        }

        private static IEnumerable<string> CollectWarnings(BcfExportResult result)
        {
            // The result's own warnings come first, then those of the write report.
            foreach (string warning in result.Warnings)
                yield return warning;

            // A missing write report simply ends the sequence after the result's own warnings.
            if (result.WriteReport == null)
                yield break;

            foreach (string warning in result.WriteReport.Warnings)
                yield return warning;
        }

        private void OpenFolder()
        {
            try
            {
                // Nothing happens when no file exists at the raw constructor path, for example
                // after a cancelled or failed export.
                if (!File.Exists(_filePath))
                    return;
                // /select выделяет файл в папке.
                Process.Start("explorer.exe", "/select,\"" + _filePath + "\"");
            }
            catch (Exception ex)
            {
                // A failure from the existence check or from starting Explorer is logged here
                // instead of propagating to the UI.
                PluginLogger.LogError("BcfExportReport.OpenFolder", ex);
            }
        }
    }
}
