/*
 * Runs a BCF export job through BcfExportJobRunner from two entry points. The add-in command takes
 * the job path from its call parameters and returns the runner's code to the host. The event
 * watcher reads the job path from an environment variable when it loads. It then polls on an
 * idle-priority one-second timer until the GUI, main window and active document exist, runs the
 * job once, and writes the exit code as text to a file named by a second environment variable. The
 * _done flag and Stop work together so that one loaded watcher starts the job at most once.
 */
using System;
using System.Globalization;
using Autodesk.Navisworks.Api.Plugins;
using LorroFen.Services;
using LorroFen.Services.Bcf;

namespace LorroFen.Plugins
{
    /// <summary>
    /// Плагин выгрузки BCF по заданию; путь к файлу задания приходит в параметрах
    /// вызова.
    /// </summary>
    [Plugin("BcfExportJob", "LorroFen",
        DisplayName = "LorroFen NaVi — выгрузка BCF по заданию")]
    public class BcfExportJobPlugin : AddInPlugin
    {
        /// <summary>
        /// Any exception is turned into the Failed code, so the host always receives an integer
        /// result.
        /// </summary>
        public override int Execute(params string[] parameters)
        {
            try
            {
                string jobPath = BcfExportJobRunner.JobPath(parameters);
                // A null, empty or whitespace path ends the call with BadJob before any runner is
                // built.
                if (string.IsNullOrWhiteSpace(jobPath))
                {
                    PluginLogger.Log("BCF: плагин задания вызван без пути к файлу задания.");
                    return BcfExportJobExitCode.BadJob;
                }

                // The runner's result is passed through unchanged as the plugin's exit code.
                return new BcfExportJobRunner().Run(jobPath);
            }
            catch (Exception exception)
            {
                PluginLogger.LogError("BcfExportJobPlugin.Execute", exception);
                return BcfExportJobExitCode.Failed;
            }
        }
    }

    /// <summary>
    /// Наблюдатель событий Нависа: задание выгрузки берётся из переменных
    /// окружения, а код завершения записывается в файл-сигнал, путь к которому
    /// тоже задан переменной окружения.
    /// </summary>
    [Plugin("BcfJobWatcher", "LorroFen",
        DisplayName = "LorroFen NaVi — задание BCF из окружения")]
    public class BcfJobWatcherPlugin : EventWatcherPlugin
    {
        /// <summary>Путь к файлу задания выгрузки.</summary>
        public const string JobVariable = "LORROFEN_BCF_JOB";

        /// <summary>Путь к файлу-сигналу кода завершения.</summary>
        public const string ExitCodeFile = "LORROFEN_BCF_EXITCODE_FILE";

        /// <summary>
        /// The timer is null when no job was found or after Stop, and Stop relies on that.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _timer;
        private bool _done;

        public override void OnLoaded()
        {
            // When the variable is absent, nothing is scheduled and the watcher stays idle.
            string jobPath = Environment.GetEnvironmentVariable(JobVariable);
            if (string.IsNullOrWhiteSpace(jobPath))
            {
                return;
            }

            PluginLogger.Log("BCF: найдено задание в " + JobVariable + " — " + jobPath + ".");

            // ApplicationIdle priority lets ticks fire only when the dispatcher has no
            // higher-priority work, so readiness polling waits for loading to settle.
            _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.ApplicationIdle)
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _timer.Tick += (_, __) => TryRun(jobPath);
            _timer.Start();
        }

        public override void OnUnloading()
        {
            // If the job already ran, _timer is null and this returns at once.
            Stop();
        }

        private void TryRun(string jobPath)
        {
            if (_done)
            {
                return;
            }

            try
            {
                if (!IsReady())
                {
                    return;
                }

                // The flag is set and the timer stopped before Run, so a tick arriving during or
                // after the export returns immediately.
                _done = true;
                Stop();
                int code = new BcfExportJobRunner().Run(jobPath);
                WriteExitCode(code);
            }
            catch (Exception exception)
            {
                // A throwing Run still marks the job done and reports Failed, so whoever waits on
                // the signal file gets a result.
                _done = true;
                Stop();
                PluginLogger.LogError("BcfJobWatcherPlugin.TryRun", exception);
                WriteExitCode(BcfExportJobExitCode.Failed);
            }
        }

        private static bool IsReady()
        {
            try
            {
                // Any exception while probing the API counts as not ready, and the next tick tries
                // again.
                return Autodesk.Navisworks.Api.Application.Gui != null
                    && Autodesk.Navisworks.Api.Application.Gui.MainWindow != null
                    && Autodesk.Navisworks.Api.Application.ActiveDocument != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Stop()
        {
            if (_timer == null)
            {
                return;
            }

            _timer.Stop();
            // Clearing the field makes repeated Stop calls harmless.
            _timer = null;
        }

        private static void WriteExitCode(int code)
        {
            string file = Environment.GetEnvironmentVariable(ExitCodeFile);
            // With no signal variable, the code is simply not written anywhere.
            if (string.IsNullOrWhiteSpace(file))
            {
                return;
            }

            try
            {
                // GetFullPath resolves a relative name against the current directory, and the
                // folder is created so the write does not fail on a missing directory.
                string directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(file));
                if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                System.IO.File.WriteAllText(file, code.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception exception)
            {
                // Write errors are only logged, so a failed write never reaches TryRun's catch,
                // which would try to write again.
                PluginLogger.LogError("BcfJobWatcherPlugin.WriteExitCode", exception);
            }
        }
    }
}
