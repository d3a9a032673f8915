/*
 * Performs one BCF export of the document's clashes and saved viewpoints, writing the archive
 * through a temporary file so the previous archive is replaced only on success. Run resolves and
 * loads the topic GUID map for the document, shows a Navisworks progress bar whose cancel trips a
 * cancellation token, and lets BcfClashExporter read any existing archive while the new one is
 * written. Afterwards it restores the views, moves or deletes the temporary file in Finish, and
 * saves the map only after a successful export. Problems after the export are added to the result
 * as warnings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

using Bcf.Core.Clash;

using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace LorroFen.Services.Bcf
{
    internal sealed class BcfExportService
    {
        private readonly Document _document;

        public BcfExportService(Document document)
        {
            _document = document ?? throw new ArgumentNullException("document");
        }

        public BcfExportResult Run(BcfExportSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");

            if (string.IsNullOrWhiteSpace(settings.OutputPath))
                throw new ArgumentException("Не задан путь к файлу выгрузки.", "settings");

            NavisworksClashSource source = new NavisworksClashSource(_document);
            NavisworksSavedViewpointSource viewpoints = new NavisworksSavedViewpointSource(_document);

            // The new archive is built at the output path plus ".tmp", e.g. out/a.bcf is first
            // written as out/a.bcf.tmp.
            string tempPath = settings.OutputPath + ".tmp";

            // The map is read before the export and passed to the exporter; an unreadable map
            // becomes an empty one, and its warning is added to the result after the export.
            string mapPath = BcfTopicMapLocator.Resolve(DocumentPath(), _document.Title);
            TopicGuidMap topicGuids = LoadTopicGuids(mapPath, out string mapWarning);

            Progress progressBar = null;
            BcfExportResult result;

            try
            {
                // bottom progress bar
                progressBar = global::Autodesk.Navisworks.Api.Application.BeginProgress(
                    "LorroFen NaVi", "Экспорт коллизий в BCF...");

                // отмена
                using (CancellationTokenSource cancellation = new CancellationTokenSource())
                {
                    // Called as the exporter reports progress: it advances the bar and cancels the
                    // token when Update returns false or the bar reports a cancel.
                    SynchronousProgress<BcfExportProgress> progress =
                        new SynchronousProgress<BcfExportProgress>(
                            delegate(BcfExportProgress state)
                            {
                                bool keepGoing = progressBar.Update(state.Fraction);

                                // отмена в окне прогресса
                                if (!keepGoing || progressBar.IsCanceled)
                                    cancellation.Cancel();
                            });

                    // Null in overwrite mode or when no archive exists. The old archive and the
                    // temporary file are both closed before Finish deletes or replaces the output.
                    using (FileStream existing = OpenExisting(settings))
                    {
                        // пишем во временный файл
                        using (FileStream output = File.Create(tempPath))
                        {
                            BcfClashExporter exporter =
                                new BcfClashExporter(source, topicGuids, viewpoints);

                            result = exporter.Export(
                                output, existing, settings, progress, cancellation.Token);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("BcfExportService.Run", ex);
                // Any exception, including one from File.Create or from opening the old archive,
                // becomes a failed result, so Finish deletes the temporary file and the map is not
                // saved.
                result = BcfExportResult.Failed(ex);
            }
            finally
            {
                // EndProgress is called only when BeginProgress returned a bar, and its own errors
                // are logged so view restoration still runs.
                if (progressBar != null)
                {
                    try
                    {
                        global::Autodesk.Navisworks.Api.Application.EndProgress();
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.LogError("BcfExportService.EndProgress", ex);
                    }
                }

                // Views are restored in finally, whatever the outcome, in the reverse order of their
                // saving: the saved-view source saved the view the clash source had moved.
                viewpoints.RestoreView();
                source.RestoreView();
            }

            // Must run before SaveTopicGuids, which reads the Succeeded flag that Finish may
            // clear.
            Finish(result, source, tempPath, settings.OutputPath);

            if (mapWarning != null)
                result.AddWarning(mapWarning);

            SaveTopicGuids(result, topicGuids, mapPath);

            // карта легла в профиль пользователя, а не рядом с документом
            if (result.Succeeded && !result.Cancelled && BcfTopicMapLocator.IsFallback(mapPath))
            {
                result.AddWarning(
                    "Карта идентификаторов замечаний сохранена в профиле пользователя (" +
                    mapPath + "), а не рядом с документом: писать в его папку не удалось. " +
                    "Повторная выгрузка с другой машины не найдёт эту карту и создаст замечания заново.");
            }

            return result;
        }

        /// <summary>
        /// ReadFile's exception is logged and turned into an empty map, so an unreadable map never
        /// stops the export; the caller adds the warning to the result.
        /// </summary>
        private static TopicGuidMap LoadTopicGuids(string mapPath, out string warning)
        {
            warning = null;

            try
            {
                return TopicGuidMap.ReadFile(mapPath);
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("BcfExportService.LoadTopicGuids", ex);

                warning = "Карта идентификаторов замечаний (" + mapPath +
                    ") не читается: " + ex.Message +
                    " Замечания получат новые идентификаторы, и в приёмнике появятся дубли. " +
                    "Если у вас есть копия файла — восстановите её и повторите выгрузку.";

                return new TopicGuidMap();
            }
        }

        private static void SaveTopicGuids(
            BcfExportResult result, TopicGuidMap topicGuids, string mapPath)
        {
            //Экспорт не прошёл — записанное могло уже разъехаться с архивом
            if (!result.Succeeded || result.Cancelled || !topicGuids.IsDirty)
                return;

            // A write failure keeps the export successful and only adds a warning that the next
            // run will create topics again.
            try
            {
                topicGuids.WriteFile(mapPath);
                PluginLogger.Log("BCF: карта идентификаторов сохранена в " +
                    mapPath + " (записей: " + topicGuids.Count + ").");
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("BcfExportService.SaveTopicGuids", ex);
                result.AddWarning(
                    "Карта идентификаторов не сохранена (" + mapPath + "): " + ex.Message +
                    " Следующая выгрузка создаст замечания заново.");
            }
        }

        /// Открыть существующий архив для обновления.
        private static FileStream OpenExisting(BcfExportSettings settings)
        {
            // With UpdateMode Overwrite the existing archive is ignored and fully rewritten.
            if (settings.UpdateMode == BcfUpdateMode.Overwrite)
                return null;

            // Without an existing file the exporter receives null, as in overwrite mode.
            if (!File.Exists(settings.OutputPath))
                return null;

            // FileShare.Read lets other readers open the archive while it is read for the update.
            return File.Open(settings.OutputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// FileName when set, otherwise CurrentFileName; this path and the document title locate
        /// the topic map.
        /// </summary>
        private string DocumentPath()
        {
            if (!string.IsNullOrEmpty(_document.FileName))
                return _document.FileName;

            return _document.CurrentFileName;
        }

        private static void Finish(
            BcfExportResult result, NavisworksClashSource source,
            string tempPath, string outputPath)
        {
            try
            {
                // The old archive is deleted before the move, because File.Move does not overwrite
                // an existing target.
                if (result.Succeeded && !result.Cancelled)
                {
                    if (File.Exists(outputPath))
                        File.Delete(outputPath);

                    File.Move(tempPath, outputPath);

                    // Identifier warnings are added only once the archive has been moved into
                    // place.
                    AddIdentifierWarnings(result, source);

                    PluginLogger.Log("BCF: выгружено в " + outputPath +
                        ". " + result);
                }
                else
                {
                    // A failed or cancelled export leaves the previous archive untouched and
                    // removes the partial temporary file.
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);

                    PluginLogger.Log(
                        "BCF: экспорт не завершён (отмена: " + result.Cancelled + ").");
                }
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("BcfExportService.Finish", ex);
                // A failure to replace the file fails the export, so the topic map is not saved
                // for an archive that was never written.
                result.AddWarning("Файл выгрузки не сохранён: " + ex.Message);
                result.Succeeded = false;
                result.Error = ex;
            }
        }

        private static void AddIdentifierWarnings(
            BcfExportResult result, NavisworksClashSource source)
        {
            // The first count comes from the clash source and the second from the export result;
            // each warning is added only when its count is positive.
            if (source.ElementsFromInstanceGuid > 0)
            {
                result.AddWarning(
                    "У " + source.ElementsFromInstanceGuid.ToString(CultureInfo.InvariantCulture) +
                    " элементов не нашлось ни IFC GUID, ни Revit UniqueId — " +
                    "использован внутренний идентификатор Navisworks. " +
                    "В приёмнике, работающем с исходными моделями IFC, такие элементы не подсветятся.");
            }

            if (result.ElementsWithoutGuid > 0)
            {
                result.AddWarning(
                    "У " + result.ElementsWithoutGuid.ToString(CultureInfo.InvariantCulture) +
                    " элементов идентификатор определить не удалось:" +
                    " замечания созданы, но элементы в них не выделены.");
            }
        }
    }
}
