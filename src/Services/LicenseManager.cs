using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LorroFen.Models;

namespace LorroFen.Services
{
    /// <summary>
    /// Проверка лицензии перед командой. Время последней успешной проверки каждого плагина
    /// хранится в %APPDATA%\LorroFen\license_cache_&lt;имя&gt;.dat, зашифрованным так же, как токен
    /// (DPAPI, CurrentUser); без связи с сервером оно даёт 3 дня работы.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Путь проверки лицензии на сервере (к адресу ApiClient).
        /// </summary>
        private const string CheckEndpoint = "/license/check";

        private static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(3);

        /// <summary>
        /// Аварийный доступ без сервера закончился: дата в прошлом, её не сдвигают ни настройки,
        /// ни файлы, и проверку она не открывает.
        /// </summary>
        public static readonly DateTime EmergencyAccessUntil = new DateTime(2024, 1, 1);

        private readonly ApiClient _apiClient;
        private readonly AuthService _authService;

        public LicenseManager(ApiClient apiClient, AuthService authService)
        {
            _apiClient = apiClient;
            _authService = authService;
        }

        /// <summary>
        /// Never opens a window, whatever <paramref name="interactive"/> says: the caller shows
        /// the result's message. Offline access needs <paramref name="allowOffline"/> and a
        /// success for this plug-in less than 3 days old.
        /// </summary>
        public async Task<LicenseCheckResult> CheckAccessAsync(string pluginName, bool interactive, bool allowOffline)
        {
            string token = _authService.GetToken();
            if (string.IsNullOrEmpty(token))
                return Refused("Войдите в аккаунт LorroFen (кнопка «Вход»), чтобы пользоваться этой командой.");

            var payload = new { token = token, plugin_name = pluginName, machine_hash = HardwareInfoHelper.GetMachineHash() };
            ApiResponse<LicenseCheckResponse> response = await _apiClient.PostAsync<LicenseCheckResponse>(CheckEndpoint, payload);

            if (response.Success && response.Data != null && response.Data.IsAuthorized)
            {
                SaveSuccessfulCheck(pluginName);
                return new LicenseCheckResult { IsAuthorized = true };
            }

            if (ApiClient.IsServerUnavailable(response.StatusCode))
            {
                // A success dated in the future does not count, so a moved clock opens nothing.
                TimeSpan elapsed = DateTime.Now - GetLastSuccessfulCheck(pluginName);
                if (allowOffline && elapsed >= TimeSpan.Zero && elapsed < OfflineGracePeriod)
                {
                    return new LicenseCheckResult
                    {
                        IsAuthorized = true,
                        IsOfflineGracePeriod = true,
                        OfflineTimeLeft = OfflineGracePeriod - elapsed
                    };
                }
                return Refused("Нет связи с сервером лицензий, а лицензия на " + pluginName +
                               " не подтверждалась последние 3 дня. Проверьте подключение к интернету.");
            }

            if (response.Data != null && response.Data.LimitReached)
                return Refused("Лицензия на " + pluginName + " уже используется на предельном числе устройств. " +
                               "Освободите устройство в личном кабинете или выйдите из аккаунта на другом компьютере.");
            return Refused(response.Data?.Error ?? response.ErrorMessage ?? "Нет активной лицензии на " + pluginName + ".");
        }

        /// <summary>
        /// Forgets every remembered success (runs at log-out).
        /// </summary>
        public void ResetCache()
        {
            string folder = CacheFolder();
            if (!Directory.Exists(folder))
                return;

            foreach (string file in Directory.GetFiles(folder, "license_cache_*.dat"))
                File.Delete(file);
        }

        /// <summary>
        /// The time of the last successful check for the key (the plug-in name), or MinValue when
        /// there is none or the file cannot be read.
        /// </summary>
        public static DateTime GetLastSuccessfulCheck(string key)
        {
            try
            {
                string path = CachePath(key);
                if (!File.Exists(path))
                    return DateTime.MinValue;

                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                return DateTime.ParseExact(Encoding.UTF8.GetString(plain), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("LicenseManager.GetLastSuccessfulCheck(" + key + ")", ex);
                return DateTime.MinValue;
            }
        }

        private static void SaveSuccessfulCheck(string key)
        {
            try
            {
                Directory.CreateDirectory(CacheFolder());
                byte[] plain = Encoding.UTF8.GetBytes(DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                File.WriteAllBytes(CachePath(key), ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                // Access is still granted this time; only the offline reserve is lost.
                PluginLogger.LogError("LicenseManager.SaveSuccessfulCheck(" + key + ")", ex);
            }
        }

        private static string CacheFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorroFen");
        }

        private static string CachePath(string key)
        {
            return Path.Combine(CacheFolder(), "license_cache_" + key + ".dat");
        }

        private static LicenseCheckResult Refused(string message)
        {
            return new LicenseCheckResult { IsAuthorized = false, ErrorMessage = message };
        }
    }
}
