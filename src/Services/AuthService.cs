/*
 * Handles login, registration, password reset and logout through the shared ApiClient, and keeps
 * the bearer token in memory and in a per-user file. The file is encrypted with Windows DPAPI
 * (ProtectedData) in CurrentUser scope, so only the same Windows account can read it back. Only a
 * successful login stores a token, and GetToken checks memory first and then the file. A file that
 * cannot be read or decrypted is deleted. LogoutAsync asks the server to release the license
 * before it clears the local token and the license cache.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;
using LorroFen.Models;

namespace LorroFen.Services
{
    public class AuthService
    {
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Null or empty means "not loaded yet", so the next GetToken goes to the file.
        /// </summary>
        private string _cachedToken;
        private readonly string _tokenFilePath;

        public AuthService(ApiClient apiClient)
        {
            _apiClient = apiClient;
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Resolves to a LorroFen folder under the current user's roaming AppData, so each
            // Windows user has a separate token file.
            _tokenFilePath = Path.Combine(appDataPath, "LorroFen", "auth.dat");
        }

        public async Task<AuthResult> LoginAsync(string email, string password)
        {
            var payload = new { email = email, password = password };
            var response = await _apiClient.PostAsync<LoginResponse>("/auth/login", payload);

            // A 2xx reply without a token is also treated as failure. In that case ErrorMessage is
            // null, because ApiClient fills it only for non-success replies.
            if (response.Success && response.Data != null && !string.IsNullOrEmpty(response.Data.Token))
            {
                SaveToken(response.Data.Token);
                return new AuthResult { Success = true };
            }
            return new AuthResult { Success = false, ErrorMessage = response.ErrorMessage };
        }

        public async Task<AuthResult> RegisterAsync(string email, string password)
        {
            // Registration sends the machine hash but stores no token, so the user still has to
            // call LoginAsync afterwards.
            string machineHash = HardwareInfoHelper.GetMachineHash();
            var payload = new { email = email, password = password, machine_hash = machineHash };
            var response = await _apiClient.PostAsync<object>("/auth/register", payload);

            if (response.Success)
            {
                return new AuthResult { Success = true };
            }
            return new AuthResult { Success = false, ErrorMessage = response.ErrorMessage };
        }

        public async Task<AuthResult> RequestPasswordResetAsync(string email)
        {
            var payload = new { email = email };
            var response = await _apiClient.PostAsync<object>("/auth/request-reset", payload);
            if (response.Success)
            {
                return new AuthResult { Success = true };
            }
            return new AuthResult { Success = false, ErrorMessage = response.ErrorMessage };
        }

        public async Task<AuthResult> ResetPasswordAsync(string email, string code, string newPassword)
        {
            var payload = new { email = email, code = code, newPassword = newPassword };
            var response = await _apiClient.PostAsync<object>("/auth/reset-password", payload);
            if (response.Success)
            {
                return new AuthResult { Success = true };
            }
            return new AuthResult { Success = false, ErrorMessage = response.ErrorMessage };
        }

        public void Logout()
        {
            // Clearing the cache before deleting the file makes later GetToken calls return null
            // even if the file is not there.
            _cachedToken = null;
            if (File.Exists(_tokenFilePath))
            {
                File.Delete(_tokenFilePath);
            }
        }

        public async Task LogoutAsync()
        {
            // The token has to be read before Logout clears it, because the release request needs
            // it.
            string token = GetToken();
            if (!string.IsNullOrEmpty(token))
            {
                // ApiClient already turns HTTP and network errors into a failed response, which is
                // ignored here. This catch covers any exception thrown while building or sending
                // the release call, so local logout still runs.
                try
                {
                    await _apiClient.PostAsync<object>("/license/release", new { token = token, machine_hash = HardwareInfoHelper.GetMachineHash() });
                }
                catch (Exception ex)
                {
                    PluginLogger.LogError("AuthService.LogoutAsync (release)", ex);
                }
            }
            Logout();
            // The license cache is reset after the token is gone, so no license state from this
            // user is kept.
            AppServices.Licenses.ResetCache();
        }

        public string GetToken()
        {
            if (!string.IsNullOrEmpty(_cachedToken)) return _cachedToken;
            
            if (File.Exists(_tokenFilePath))
            {
                try
                {
                    byte[] encryptedBytes = File.ReadAllBytes(_tokenFilePath);
                    // Unprotect throws for a damaged file or one written by another Windows user.
                    // The catch below handles both cases.
                    byte[] decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                    _cachedToken = Encoding.UTF8.GetString(decryptedBytes);
                    return _cachedToken;
                }
                catch (Exception ex)
                {
                    // Токен существует, но по каким-то причинам не смог расшифроваться или файл испорчен
                    PluginLogger.LogError("AuthService.GetToken (токен повреждён, выполняется выход)", ex);
                    // Deleting the unreadable file stops every later call from failing on it
                    // again. The method then returns null, so the user counts as logged out.
                    Logout();
                }
            }
            return null;
        }

        public bool IsLoggedIn()
        {
            return !string.IsNullOrEmpty(GetToken());
        }

        private void SaveToken(string token)
        {
            // The token is cached before the disk write. If the write fails, the login still works
            // for this session, but it will not be restored after a restart.
            _cachedToken = token;
            
            try
            {
                string directory = Path.GetDirectoryName(_tokenFilePath);
                if (!Directory.Exists(directory))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(directory);
                }

                byte[] tokenBytes = Encoding.UTF8.GetBytes(token);
                byte[] encryptedBytes = ProtectedData.Protect(tokenBytes, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_tokenFilePath, encryptedBytes);
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("AuthService.SaveToken", ex);
            }
        }
    }
}
