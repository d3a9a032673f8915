using System;
using System.IO;

namespace LorroFen.Services
{
    /// <summary>
    /// Журнал плагина: строки с меткой времени дописываются в %APPDATA%\LorroFen\plugin_log.txt.
    /// Журнал никогда не бросает исключений — сбой записи просто теряет строку.
    /// </summary>
    public static class PluginLogger
    {
        private static readonly object Sync = new object();

        public static void Log(string message)
        {
            try
            {
                // The folder is resolved on every call, so a changed profile location is followed.
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen");
                lock (Sync)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(
                        Path.Combine(folder, "plugin_log.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        public static void LogError(string context, Exception exception)
        {
            Log("ОШИБКА [" + context + "] " + exception);
        }
    }
}
