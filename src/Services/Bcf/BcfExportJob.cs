/*
 * Runs one BCF export as an unattended job described by a JSON file. Run loads and checks the job,
 * verifies the licence, picks or opens the Navisworks document, merges saved or default export
 * settings with the job's overrides, and hands them to BcfExportService. Each outcome after the
 * job file has loaded goes through Finish, which stamps exit code, outcome and timing onto a
 * BcfExportJobResult and writes it as indented JSON. By default that JSON goes beside the archive.
 * A job file that cannot be loaded only returns the bad-job code and writes no result file,
 * because there is no job to say where it belongs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

using Bcf.Core.Clash;

using Autodesk.Navisworks.Api;

using LorroFen.Models;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorroFen.Services.Bcf
{
    public class BcfExportJob
    {
        /// <summary>
        /// Highest job-file Version that Load accepts; files with a larger Version are rejected,
        /// and smaller ones are read as they are.
        /// </summary>
        public const int CurrentVersion = 1;

        /// <summary>
        /// Binds the JSON key "$schema", which is not a valid C# name; nothing in the runner reads
        /// the value.
        /// </summary>
        [JsonProperty("$schema")]
        public string Schema { get; set; }

        /// <summary>
        /// The initializer runs when Load creates the object, so a job file with no version key is
        /// treated as CurrentVersion.
        /// </summary>
        public int Version { get; set; } = CurrentVersion;

        // путь к модели, которую нужно открыть в процессе нависа перед выгрузкой / пустое: взять текущую
        public string Document { get; set; }

        // путь к создаваемому .bcf. 
        public string Output { get; set; }

        // путь к файлу результата.
        public string ResultFile { get; set; }

        //взять сохранённые настройки
        public bool UseSavedSettings { get; set; }

        //переопределения настроек
        public JObject Settings { get; set; }

        /// путь к файлу результата с учётом значения по умолчанию.
        public string ResolveResultPath()
        {
            // An explicit ResultFile wins; otherwise the result sits beside the archive, e.g.
            // Output "out/site.bcf" gives "out/site.bcf.result.json".
            if (!string.IsNullOrWhiteSpace(ResultFile))
                return ResultFile;

            // With neither path set there is nowhere to write, and WriteResult then skips the
            // file.
            if (string.IsNullOrWhiteSpace(Output))
                return null;

            return Output + ".result.json";
        }
    }

    /// <summary>
    /// Serialized as the job's result file; Fill copies the export counters into it, and Finish
    /// sets ExitCode, Outcome, the finish time and the duration.
    /// </summary>
    public class BcfExportJobResult
    {
        /// <summary>
        /// Format version of the result file itself, separate from the job's Version.
        /// </summary>
        public int Version { get; set; } = 1;

        // код возврата. 0: то же самое, что и Outcome=success
        public int ExitCode { get; set; }

        // итог: success / failed / cancelled / no-license / no-document
        public string Outcome { get; set; }

        /// <summary>
        /// True only when the export succeeded and was not cancelled; stays false for licence,
        /// document and load failures that never reach Fill.
        /// </summary>
        public bool Succeeded { get; set; }

        public bool Cancelled { get; set; }

        /// <summary>
        /// Left null unless the export succeeded and was not cancelled.
        /// </summary>
        public string OutputPath { get; set; }

        public string DocumentPath { get; set; }

        /// <summary>
        /// Message text only: set by Run's catch, by the licence and document checks, or from the
        /// export's Error in Fill.
        /// </summary>
        public string Error { get; set; }

        public int TopicsCreated { get; set; }
        public int TopicsUpdated { get; set; }
        public int TopicsKept { get; set; }
        public int TopicsReused { get; set; }
        public int ViewpointTopicsCreated { get; set; }

        public int ClashesProcessed { get; set; }
        public int ClashesSkippedByStatus { get; set; }
        public int ClashesSkippedByError { get; set; }

        public int SnapshotsCaptured { get; set; }
        public int SnapshotsEmpty { get; set; }
        public int ElementsWithoutGuid { get; set; }

        /// <summary>
        /// Counts copied key by key from the export; keys compare ordinally, so differently cased
        /// names count separately.
        /// </summary>
        public IDictionary<string, int> ElementIdSources { get; set; }
            = new Dictionary<string, int>(StringComparer.Ordinal);

        public IDictionary<string, int> ElementIdOrigins { get; set; }
            = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Export warnings, appended in their original order by Fill.
        /// </summary>
        public IList<string> Warnings { get; set; }
            = new List<string>();

        /// <summary>
        /// StartedAt is taken after the job file has loaded, while DurationSeconds also covers the
        /// load.
        /// </summary>
        public DateTimeOffset StartedAt { get; set; }
        public DateTimeOffset FinishedAt { get; set; }

        /// <summary>
        /// Stopwatch time rounded to three decimals in Finish.
        /// </summary>
        public double DurationSeconds { get; set; }

        /// <summary>
        /// Assembly version of the plugin, or null when it cannot be read.
        /// </summary>
        public string PluginVersion { get; set; }
    }

    /// <summary>
    /// Holds no state of its own; the stopwatch and result are passed explicitly from Run through
    /// Execute to Finish.
    /// </summary>
    public sealed class BcfExportJobRunner
    {
        /// <summary>
        /// Returns the exit code that Finish recorded, or the bad-job code when the file cannot be
        /// loaded. The stopwatch starts before loading, so the reported duration includes it.
        /// </summary>
        public int Run(string jobPath)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            BcfExportJob job;

            try
            {
                job = Load(jobPath);
            }
            catch (Exception ex)
            {
                // No result file is written here, because the job that would name its path was not
                // loaded.
                PluginLogger.LogError("BcfExportJobRunner.Load", ex);
                return BcfExportJobExitCode.BadJob; //invalid job file
            }

            BcfExportJobResult result = new BcfExportJobResult
            {
                StartedAt = DateTimeOffset.Now,
                PluginVersion = PluginVersion()
            };

            try
            {
                return Execute(job, result, stopwatch);
            }
            catch (Exception ex)
            {
                // Exceptions escaping Execute, for example from BuildSettings or EnsureFolder,
                // become a failed outcome with the message kept in Error.
                PluginLogger.LogError("BcfExportJobRunner.Run", ex);
                result.Error = ex.Message;
                return Finish(job, result, BcfExportJobExitCode.Failed, "failed", stopwatch);
            }
        }

        /// <summary>
        /// A parameter starting with --job= (any case) wins wherever it appears; only when none
        /// exists is the first non-blank parameter taken as the path. Example: ["x",
        /// "--job=\"a.json\""] gives a.json, while ["x", "a.json"] gives x. Null, empty or
        /// all-blank input gives null.
        /// </summary>
        public static string JobPath(string[] parameters)
        {
            if (parameters == null || parameters.Length == 0)
                return null;

            // --job=...
            foreach (string parameter in parameters)
            {
                if (string.IsNullOrWhiteSpace(parameter))
                    continue;

                string trimmed = parameter.Trim();

                if (trimmed.StartsWith("--job=", StringComparison.OrdinalIgnoreCase))
                    return trimmed.Substring("--job=".Length).Trim().Trim('"');
            }

            foreach (string parameter in parameters)
            {
                if (string.IsNullOrWhiteSpace(parameter))
                    continue;

                return parameter.Trim().Trim('"');
            }

            return null;
        }

        
        /// <summary>
        /// Each rejection throws rather than returning null, so Run maps all of them to the bad-job
        /// code.
        /// </summary>
        public static BcfExportJob Load(string jobPath)
        {
            if (string.IsNullOrWhiteSpace(jobPath))
                throw new ArgumentException("Не указан путь к файлу задания.", "jobPath");

            if (!File.Exists(jobPath))
                throw new FileNotFoundException(
                    "Файл задания не найден: " + jobPath, jobPath);

            BcfExportJob job;

            // Newtonsoft matches JSON keys to properties without regard to case, so "output" fills
            // Output.
            using (StreamReader reader = new StreamReader(jobPath))
            using (JsonTextReader json = new JsonTextReader(reader))
                job = new JsonSerializer().Deserialize<BcfExportJob>(json);

            // A file whose content is JSON null or empty deserializes to null.
            if (job == null)
                throw new InvalidOperationException(
                    "Файл задания пуст: " + jobPath);

            // Older or zero versions pass; only a newer version is refused, with a message asking
            // for a plugin update.
            if (job.Version > BcfExportJob.CurrentVersion)
                throw new InvalidOperationException(
                    "Задание версии " + job.Version.ToString(CultureInfo.InvariantCulture) +
                    ", а плагин понимает версию " + BcfExportJob.CurrentVersion.ToString(CultureInfo.InvariantCulture) +
                    ". Обновите плагин.");

            // Output is the one required field, since ResolveResultPath and the export both derive
            // their paths from it.
            if (string.IsNullOrWhiteSpace(job.Output))
                throw new InvalidOperationException(
                    "В задании не задано поле output — некуда писать архив.");

            return job;
        }

        /// <summary>
        /// Starts from saved settings or fresh defaults, then layers the job's Settings object on
        /// top, so only keys present in that JSON change.
        /// </summary>
        public static BcfExportSettings BuildSettings(BcfExportJob job)
        {
            BcfExportSettings settings = job.UseSavedSettings
                ? BcfExportSettingsStore.Load()
                : new BcfExportSettings();

            if (job.Settings != null)
            {
                // ObjectCreationHandling.Replace makes lists and nested objects in the override
                // replace the existing ones instead of being appended to or merged into.
                JsonConvert.PopulateObject(job.Settings.ToString(), settings,
                    new JsonSerializerSettings
                    {
                        ObjectCreationHandling = ObjectCreationHandling.Replace
                    });
            }

            // Set last, so the job's Output beats any output path in the overrides or the saved
            // settings.
            settings.OutputPath = job.Output;

            return settings;
        }

        /// <summary>
        /// Checks run in a fixed order: licence, then document, then settings. Each failure returns
        /// through Finish with its own code. Cancellation is tested before success, so a cancelled
        /// export is never reported as failed.
        /// </summary>
        private int Execute(BcfExportJob job, BcfExportJobResult result, Stopwatch stopwatch)
        {
            if (!HasLicense())
            {
                result.Error = "Нет действующей лицензии BCF.Clash.";
                return Finish(job, result, BcfExportJobExitCode.NoLicense, "no-license", stopwatch);
            }

            Document document;

            try
            {
                // Any exception while resolving or opening the model, such as a missing file, is
                // reported as no-document rather than failed.
                document = OpenDocument(job);
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("BcfExportJobRunner.OpenDocument", ex);
                result.Error = "Документ не открыт: " + ex.Message;
                return Finish(job, result, BcfExportJobExitCode.NoDocument, "no-document", stopwatch);
            }

            // Reached when the job names no file and ActiveDocument is null.
            if (document == null)
            {
                result.Error = "Нет документа, из которого выгружать: задание не указало файл, а в Navisworks ничего не открыто.";
                return Finish(job, result, BcfExportJobExitCode.NoDocument, "no-document", stopwatch);
            }

            // Falls back to CurrentFileName when FileName is empty, the same choice
            // BcfExportService makes when locating its topic map.
            result.DocumentPath = string.IsNullOrEmpty(document.FileName)
                ? document.CurrentFileName
                : document.FileName;

            BcfExportSettings settings = BuildSettings(job);

            // The author comes from the stored account setting only when neither the saved
            // settings nor the overrides gave one.
            if (string.IsNullOrWhiteSpace(settings.Author))
                settings.Author = AppServices.Settings.Get<string>("AccountEmail", null);

            // The archive's folder must exist before the export creates its temporary file beside
            // the output.
            EnsureFolder(settings.OutputPath);

            PluginLogger.Log("BCF: выполняется задание " + settings.OutputPath +
                " (документ: " + result.DocumentPath + ").");

            // Cancellation and export errors come back inside the result, because
            // BcfExportService.Run catches them.
            BcfExportResult export = new BcfExportService(document).Run(settings);

            // Fill runs before the outcome is chosen, so cancelled and failed runs still report
            // their counters and warnings.
            Fill(result, export, settings);

            if (export.Cancelled)
                return Finish(job, result, BcfExportJobExitCode.Cancelled, "cancelled", stopwatch);

            if (!export.Succeeded)
                return Finish(job, result, BcfExportJobExitCode.Failed, "failed", stopwatch);

            return Finish(job, result, BcfExportJobExitCode.Success, "success", stopwatch);
        }

        //документ: указанный в задании или текущий

        private static Document OpenDocument(BcfExportJob job)
        {
            // The active document is read first so it can be reused when it already holds the
            // requested file.
            Document current = global::Autodesk.Navisworks.Api.Application.ActiveDocument;

            if (string.IsNullOrWhiteSpace(job.Document))
                return current;

            // Relative paths resolve against the process's current directory.
            string path = Path.GetFullPath(job.Document);

            if (!File.Exists(path))
                throw new FileNotFoundException(
                    "Файл модели не найден: " + path, path);

            // Comparing full paths case-insensitively avoids reloading a model that is already
            // open.
            if (current != null && SamePath(current.FileName, path))
                return current;

            // OpenFile loads the model into the active document, which is read again afterwards
            // for the caller.
            global::Autodesk.Navisworks.Api.Application.ActiveDocument.OpenFile(path);

            return global::Autodesk.Navisworks.Api.Application.ActiveDocument;
        }

        /// <summary>
        /// Empty paths never match, so a current document with no FileName is never taken as the
        /// requested file. If GetFullPath throws on either path, the raw strings are compared
        /// instead.
        /// </summary>
        private static bool SamePath(string left, string right)
        {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
                return false;

            try
            {
                return string.Equals(
                    Path.GetFullPath(left),
                    Path.GetFullPath(right),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static bool HasLicense()
        {
            try
            {
                // The asynchronous check runs on the thread pool and is waited for synchronously,
                // so its continuations do not need the calling thread that GetResult blocks.
                return System.Threading.Tasks.Task.Run(
                    () => AppServices.Licenses.CheckAccessAsync(
                        "BCF.Clash",
                        false,
                        true))
                    .GetAwaiter()
                    .GetResult()
                    .IsAuthorized;
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("BcfExportJobRunner.HasLicense", ex);
                // Any error in the check counts as no licence, so the job ends with the no-license
                // code.
                return false;
            }
        }

        private static void EnsureFolder(string outputPath)
        {
            // GetFullPath gives a directory even for a bare file name; GetDirectoryName returns
            // null for a root, which is skipped. An invalid path throws to the caller.
            string folder = Path.GetDirectoryName(Path.GetFullPath(outputPath));

            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }

        private static void Fill(
            BcfExportJobResult result, BcfExportResult export, BcfExportSettings settings)
        {
            // Cancellation overrides success, matching the outcome order in Execute.
            result.Succeeded = export.Succeeded && !export.Cancelled;
            result.Cancelled = export.Cancelled;
            result.OutputPath = result.Succeeded ? settings.OutputPath : null;

            result.TopicsCreated = export.TopicsCreated;
            result.TopicsUpdated = export.TopicsUpdated;
            result.TopicsKept = export.TopicsKept;
            result.TopicsReused = export.TopicsReused;
            result.ViewpointTopicsCreated = export.ViewpointTopicsCreated;

            result.ClashesProcessed = export.ClashesProcessed;
            result.ClashesSkippedByStatus = export.ClashesSkippedByStatus;
            result.ClashesSkippedByError = export.ClashesSkippedByError;

            result.SnapshotsCaptured = export.SnapshotsCaptured;
            result.SnapshotsEmpty = export.SnapshotsEmpty;
            result.ElementsWithoutGuid = export.ElementsWithoutGuid;

            // The result dictionaries start empty, so after these copies they hold exactly the
            // export's counts.
            foreach (KeyValuePair<string, int> pair in export.ElementIdSources)
                result.ElementIdSources[pair.Key] = pair.Value;

            foreach (KeyValuePair<string, int> pair in export.ElementIdOrigins)
                result.ElementIdOrigins[pair.Key] = pair.Value;

            foreach (string warning in export.Warnings)
                result.Warnings.Add(warning);

            // Only the message is kept; an export without Error leaves any earlier text in place.
            if (export.Error != null)
                result.Error = export.Error.Message;
        }

        private int Finish(
            BcfExportJob job, BcfExportJobResult result,
            int exitCode, string outcome, Stopwatch stopwatch)
        {
            // Stopping here fixes the duration before the result file is written, e.g. 12.34567 s
            // is stored as 12.346.
            stopwatch.Stop();

            result.ExitCode = exitCode;
            result.Outcome = outcome;
            result.FinishedAt = DateTimeOffset.Now;
            result.DurationSeconds = Math.Round(stopwatch.Elapsed.TotalSeconds, 3);

            // The result file is written before the exit code is returned to Run.
            WriteResult(job, result);

            PluginLogger.Log("BCF: задание завершено (" + outcome +
                ", код " + exitCode.ToString(CultureInfo.InvariantCulture) +
                ", замечаний " + result.TopicsCreated.ToString(CultureInfo.InvariantCulture) + ").");

            return exitCode;
        }

        private static void WriteResult(BcfExportJob job, BcfExportJobResult result)
        {
            // Run only reaches Finish with a loaded job, but the null check keeps this from
            // throwing if job is null.
            string path = job?.ResolveResultPath();

            if (string.IsNullOrWhiteSpace(path))
                return;

            // Write failures are logged and swallowed, so the exit code still reflects the export
            // rather than the result file.
            try
            {
                EnsureFolder(path);
                File.WriteAllText(path, JsonConvert.SerializeObject(result, Formatting.Indented));
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("BcfExportJobRunner.WriteResult", ex);
            }
        }

        /// <summary>
        /// Any failure yields null rather than breaking the job.
        /// </summary>
        private static string PluginVersion()
        {
            try
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
