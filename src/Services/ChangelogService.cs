/*
 * Downloads changelog.json and checks download links, trying the main site first and then a mirror
 * with the same path after /downloads/. The site and mirror come from a space-separated list: the
 * first entry is the site and the last is the mirror. With a single entry both are the same, so
 * the second candidate repeats the first. Both requests share one HttpClient with a 10-second
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using LorroFen.Models;

namespace LorroFen.Services
{
    public class ChangelogService
    {
        // LORROFEN_SITE_URL ("сайт [зеркало]") заменяет адреса сайта и зеркала, например адресом заглушки.
        private static string[] SiteUrls => (Environment.GetEnvironmentVariable("LORROFEN_SITE_URL") ?? "https://vendor.example https://api.vendor.example").Split(' ');

        public static string ChangelogUrl => SiteUrls[0] + "/downloads/product/changelog.json";

        private static string SiteDownloadsPrefix => SiteUrls[0] + "/downloads/";
        /// <summary>
        /// The last list entry is used, so with two or more entries the mirror is always the final
        /// one.
        /// </summary>
        private static string MirrorDownloadsPrefix => SiteUrls[SiteUrls.Length - 1] + "/downloads/";

        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        public async Task<ChangelogInfo> GetChangelogAsync()
        {
            Exception lastError = null;
            // Candidates are tried in order, and the first one that downloads and deserializes is
            // returned. A download or parse error moves on to the next candidate.
            foreach (string candidate in Candidates(ChangelogUrl))
            {
                try
                {
                    string json = await _httpClient.GetStringAsync(candidate);
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<ChangelogInfo>(json);
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            throw lastError ?? new InvalidOperationException("changelog.json недоступен");
        }

        /// <summary>
        /// Sends a HEAD request to each candidate and returns the first one with a 2xx status.
        /// Non-success replies are skipped without logging. If no candidate answers, the original
        /// URL is returned unchanged.
        /// </summary>
        public static async Task<string> ResolveDownloadUrlAsync(string url)
        {
            foreach (string candidate in Candidates(url))
            {
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Head, candidate))
                    using (HttpResponseMessage response = await _httpClient.SendAsync(request))
                    {
                        if (response.IsSuccessStatusCode) return candidate;
                    }
                }
                catch (Exception ex)
                {
                    PluginLogger.LogError(
                        "ChangelogService.ResolveDownloadUrlAsync(" + candidate + ")", ex);
                }
            }

            return url;
        }

        public static IEnumerable<string> Candidates(string url)
        {
            yield return url;
            // The prefix match ignores case, and only the text after the prefix is carried over.
            // For example, site/downloads/tool/x.zip becomes mirror/downloads/tool/x.zip.
            if (url.StartsWith(SiteDownloadsPrefix, StringComparison.OrdinalIgnoreCase))
                yield return MirrorDownloadsPrefix + url.Substring(SiteDownloadsPrefix.Length);
        }
    }
}
