/*
 * Plain data shapes for the account and licensing API and for changelog data. Newtonsoft.Json uses
 * the JsonProperty attributes to map each server key onto a property, so a property's C# name can
 * differ from the key it reads. ApiResponse, AuthResult and LicenseCheckResult carry no
 * attributes, so any serialization of them uses the property names as written. ApiResponse wraps a
 * payload of any type together with a success flag, a status code and error text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LorroFen.Models
{
    /// <summary>
    /// Data is default(T) unless it is assigned. For a value type such as int that default is 0,
    /// which looks the same as a real zero, so Success must be read first.
    /// </summary>
    public class ApiResponse<T>
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public int StatusCode { get; set; }
        public T Data { get; set; }
    }

    public class AuthResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class LoginResponse
    {
        [JsonProperty("token")]
        public string Token { get; set; }
        [JsonProperty("user_id")]
        public string UserId { get; set; }
        [JsonProperty("email")]
        public string Email { get; set; }
    }

    public class AccountInfoResponse
    {
        [JsonProperty("email")]
        public string Email { get; set; }
        
        [JsonProperty("licenses")]
        public List<LicenseDto> Licenses { get; set; }
    }

    public class LicenseDto
    {
        [JsonProperty("plugin_name")]
        public string PluginName { get; set; }
        [JsonProperty("license_type")]
        public string LicenseType { get; set; }
        /// <summary>
        /// The expiry is kept as the raw string sent under expires_at_str. No date is parsed here.
        /// </summary>
        [JsonProperty("expires_at_str")]
        public string ExpiresAtStr { get; set; }
        /// <summary>
        /// If the key is absent from the JSON, the count stays at 0. The same holds for
        /// UsedDevices.
        /// </summary>
        [JsonProperty("max_devices")]
        public int MaxDevices { get; set; }
        [JsonProperty("used_devices")]
        public int UsedDevices { get; set; }
    }

    public class LicenseCheckResponse
    {
        /// <summary>
        /// The wire keys mix camelCase (isAuthorized, limitReached) and snake_case (expires_at).
        /// Each attribute must match the server's key exactly, or the property keeps its default
        /// value.
        /// </summary>
        [JsonProperty("isAuthorized")]
        public bool IsAuthorized { get; set; }
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("expires_at")]
        public string ExpiresAt { get; set; }
        [JsonProperty("limitReached")]
        public bool LimitReached { get; set; }
    }

    public class LicenseCheckResult
    {
        public bool IsAuthorized { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsOfflineGracePeriod { get; set; }
        /// <summary>
        /// The default is TimeSpan.Zero, and it is only meaningful when IsOfflineGracePeriod is
        /// true.
        /// </summary>
        public TimeSpan OfflineTimeLeft { get; set; }
    }

    public class ChangelogInfo
    {
        [JsonProperty("plugin")]
        public string Plugin { get; set; }
        [JsonProperty("latest_version")]
        public string LatestVersion { get; set; }
        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }
        [JsonProperty("versions")]
        public List<ChangelogEntry> Versions { get; set; }
    }

    public class ChangelogEntry
    {
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("date")]
        public string Date { get; set; }
        [JsonProperty("changes")]
        public List<string> Changes { get; set; }
    }
}
