using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorroFen.Services
{
    /// <summary>
    /// Настройки плагина: один JSON-файл, ключ — значение. Отсутствующий или испорченный файл
    /// даёт значения по умолчанию; Set пишет файл сразу.
    /// </summary>
    public class SettingsManager
    {
        private readonly string _path;
        private readonly object _sync = new object();

        /// <summary>
        /// Replace keeps a stored list from being appended to the defaults a type's constructor
        /// already put in it.
        /// </summary>
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });

        /// <param name="path">Файл настроек; null — %APPDATA%\LorroFen\settings.json.</param>
        public SettingsManager(string path)
        {
            _path = path ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen", "settings.json");
        }

        public T Get<T>(string key, T defaultValue = default)
        {
            try
            {
                JToken token = Load()[key];
                // A missing key and an explicit null both give the default.
                return token == null || token.Type == JTokenType.Null ? defaultValue : token.ToObject<T>(Serializer);
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("SettingsManager.Get(" + key + ")", ex);
                return defaultValue;
            }
        }

        public void Set<T>(string key, T value)
        {
            try
            {
                lock (_sync)
                {
                    JObject all = Load();
                    all[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value, Serializer);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                    File.WriteAllText(_path, all.ToString(Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                // A failed write is only logged: the previous file stays as it was.
                PluginLogger.LogError("SettingsManager.Set(" + key + ")", ex);
            }
        }

        /// <summary>
        /// The file is read on every call, so other keys written meanwhile are kept by Set.
        /// </summary>
        private JObject Load()
        {
            if (!File.Exists(_path))
                return new JObject();

            try
            {
                return JObject.Parse(File.ReadAllText(_path));
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("SettingsManager.Load", ex);
                return new JObject();
            }
        }
    }
}
