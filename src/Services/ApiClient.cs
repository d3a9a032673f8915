using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using LorroFen.Models;
using Newtonsoft.Json;

namespace LorroFen.Services
{
    /// <summary>
    /// Client for communicating with the LorroFen backend.
    /// Sends requests to the primary URL first; after a recent primary failure the reserve URL is tried first.
    /// </summary>
    public class ApiClient
    {
        // LORROFEN_API_URL ("основной [резервный]") заменяет оба адреса, например адресом заглушки сервиса.
        private static string[] BaseUrls => (Environment.GetEnvironmentVariable("LORROFEN_API_URL") ?? "https://gateway.example https://api.vendor.example/navi").Split(' ');
        private static string PRIMARY_BASE_URL => BaseUrls[0];
        private static string RESERVE_BASE_URL => BaseUrls.Length > 1 ? BaseUrls[1] : null;

        // Падение клиента и серьёзная ошибка сервера — равно «сервера недоступны».
        // Ответы 2xx/4xx сами по себе не аварии, их разбирает вызывающий код.
        public static bool IsServerUnavailable(int statusCode) => statusCode == 0 || statusCode >= 500;

        // Срок, в течение которого после сбоя основного сервера первый заход идёт сразу в резерв (пока
        // облако снова не проявится), чтобы запрос не висел 10 с.
        private static readonly TimeSpan PreferReserveFor = TimeSpan.FromMinutes(10);
        private static DateTime _primaryFailedAt = DateTime.MinValue;

        /// <summary>
        /// POST request to server API.
        /// If the first URL is unavailable (timeout, connection error, or 5xx),
        /// automatically retries via the other URL.
        /// </summary>
        public async Task<ApiResponse<T>> PostAsync<T>(string endpoint, object payload, string authToken = null)
        {
            // With no reserve URL there is nothing to fall back to, so the failure timestamp is
            // never touched.
            if (string.IsNullOrEmpty(RESERVE_BASE_URL))
                return await PostToAsync<T>(PRIMARY_BASE_URL, endpoint, payload, authToken);

            // Основной сервер недавно не отвечал — первый заход сразу в резерв (пока облако снова не проявится).
            bool preferReserve = DateTime.Now - _primaryFailedAt < PreferReserveFor;
            string firstUrl = preferReserve ? RESERVE_BASE_URL : PRIMARY_BASE_URL;
            string secondUrl = preferReserve ? PRIMARY_BASE_URL : RESERVE_BASE_URL;

            ApiResponse<T> response = await PostToAsync<T>(firstUrl, endpoint, payload, authToken);
            if (!IsServerUnavailable(response.StatusCode))
            {
                // Any 2xx or 4xx from primary counts as recovery and clears the reserve-first
                // window.
                if (firstUrl == PRIMARY_BASE_URL)
                    _primaryFailedAt = DateTime.MinValue;   // основной снова отвечает — привычный сценарий
                return response;
            }

            // Only a primary failure starts the reserve-first window; a failed reserve never
            // shifts the order.
            if (firstUrl == PRIMARY_BASE_URL)
                _primaryFailedAt = DateTime.Now;
            ApiResponse<T> fallback = await PostToAsync<T>(secondUrl, endpoint, payload, authToken);
            // A fallback that reaches primary and gets a non-failure answer also ends the
            // reserve-first window.
            if (secondUrl == PRIMARY_BASE_URL && !IsServerUnavailable(fallback.StatusCode))
                _primaryFailedAt = DateTime.MinValue;
            // When both URLs are down and primary was tried first, the primary's failure is
            // returned rather than the reserve's.
            return IsServerUnavailable(fallback.StatusCode) && firstUrl == PRIMARY_BASE_URL ? response : fallback;
        }

        /// <summary>
        /// Never throws: every exception becomes StatusCode 0, which IsServerUnavailable treats as
        /// an outage and which triggers the fallback.
        /// </summary>
        private async Task<ApiResponse<T>> PostToAsync<T>(string baseUrl, string endpoint, object payload, string authToken)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + endpoint);

                string jsonPayload = JsonConvert.SerializeObject(payload);
                request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                if (!string.IsNullOrEmpty(authToken))
                {
                    request.Headers.Add("Authorization", "Bearer " + authToken);
                }

                var response = await _httpClient.SendAsync(request);
                string responseContent = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    T data = JsonConvert.DeserializeObject<T>(responseContent);
                    return new ApiResponse<T> { Success = true, StatusCode = (int)response.StatusCode, Data = data };
                }
                else
                {
                    // Error bodies may be a JSON object with an "error" field; otherwise (plain text,
                    // HTML, empty, a null field) the HTTP reason phrase is used and the status is kept.
                    Dictionary<string, object> errorObj = null;
                    try { errorObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseContent); } catch {}
                    string errorMsg = errorObj != null && errorObj.ContainsKey("error") && errorObj["error"] != null ? errorObj["error"].ToString() : response.ReasonPhrase;

                    T data = default(T);
                    // The error body is also parsed as T so callers can read structured fields
                    // from 4xx replies; a parse failure leaves Data at its default.
                    try { data = JsonConvert.DeserializeObject<T>(responseContent); } catch {}

                    return new ApiResponse<T> { Success = false, StatusCode = (int)response.StatusCode, ErrorMessage = errorMsg, Data = data };
                }
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("ApiClient.PostAsync(" + endpoint + ")", ex);
                return new ApiResponse<T> { Success = false, StatusCode = 0, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Shared for the process so connections are reused across calls; the timeout surfaces as
        /// an exception, hence status 0.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            // If the server does not respond within 10 seconds, treat it as unavailable and retry via the other URL.
            Timeout = TimeSpan.FromSeconds(10)
        };
    }
}
