/*
 * Builds one shared instance of each plugin service on first access, wiring the API client into
 * the auth and license services and the settings manager into the window-state service. Each Lazy
 * runs its factory at most once, and a factory that reads another Lazy's Value builds that
 * dependency first, so every service shares the same ApiClient.
 */
using System;
using LorroFen.Services;

namespace LorroFen.Services
{
    /// <summary>
    /// Глобальный сервис-локатор для плагина.
    /// Ленивая инициализация всех синглтонов.
    /// </summary>
    public static class AppServices
    {
        private static readonly Lazy<ApiClient> _apiClient = new Lazy<ApiClient>(() => new ApiClient());
        private static readonly Lazy<AuthService> _authService = new Lazy<AuthService>(() => new AuthService(_apiClient.Value));
        /// <summary>
        /// Reading Licenses first creates the ApiClient and the AuthService if they do not exist
        /// yet, so the order in which properties are first read does not matter.
        /// </summary>
        private static readonly Lazy<LicenseManager> _licenseManager = new Lazy<LicenseManager>(() => new LicenseManager(_apiClient.Value, _authService.Value));
        private static readonly Lazy<SettingsManager> _settings = new Lazy<SettingsManager>(() => new SettingsManager(null));
        private static readonly Lazy<WindowStateService> _windowState = new Lazy<WindowStateService>(() => new WindowStateService(_settings.Value));

        public static ApiClient ApiClient => _apiClient.Value;
        public static AuthService Auth => _authService.Value;
        public static LicenseManager Licenses => _licenseManager.Value;
        public static SettingsManager Settings => _settings.Value;
        public static WindowStateService WindowState => _windowState.Value;
    }
}
