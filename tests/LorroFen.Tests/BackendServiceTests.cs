/*
 * Tests sign-in, account, licence, changelog and API-client behaviour end to end against a service
 * that TestHost starts for each test over a new folder. xUnit builds a new instance for each test,
 * so the constructor gives every test its own folder and service. Dispose stops that service,
 * signs out and clears both URL variables, so a sign-in or address set by one test does not reach
 * the next. A URL variable holding two addresses separated by a space gives a primary and a
 * reserve, and unused ports from TestHost.FreePort stand for unreachable hosts to force the
 * fallback.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LorroFen.Backend;
using LorroFen.Models;
using LorroFen.Services;
using Xunit;

namespace LorroFen.Tests
{
    /// <summary>
    /// Заглушка сервиса работает в процессе теста на свободном порту и раздаёт файлы из новой папки;
    /// LORROFEN_API_URL и LORROFEN_SITE_URL направляют на неё клиентов.
    /// </summary>
    public class BackendServiceTests : IDisposable
    {
        private const string Email = "user@example.com";
        private readonly string _folder = TestHost.NewFolder();
        private readonly string _service;
        private readonly BackendServer _server;

        public BackendServiceTests()
        {
            // TestHost fills _service with the address of the started service through the out
            // parameter.
            _server = TestHost.StartBackend(_folder, out _service);
        }

        public void Dispose()
        {
            _server.Stop();
            // A fresh AuthService still sees the saved sign-in (asserted at the first test), so
            // signing out here clears what any test left behind.
            new AuthService(new ApiClient()).Logout();
            Environment.SetEnvironmentVariable("LORROFEN_API_URL", null);
            Environment.SetEnvironmentVariable("LORROFEN_SITE_URL", null);
        }

        [Fact]
        public async Task SignInJob_RegistersSignsInAndResetsThePasswordWithTheMailedCode()
        {
            var auth = new AuthService(new ApiClient());
            Assert.True((await auth.RegisterAsync(Email, "first")).Success);
            Assert.False((await auth.LoginAsync(Email, "wrong")).Success);
            Assert.False(auth.IsLoggedIn());
            Assert.True((await auth.LoginAsync(Email, "first")).Success);
            Assert.True(new AuthService(new ApiClient()).IsLoggedIn());   // токен прочитан из защищённого файла

            // Код сброса заглушка «отправляет» в свою консоль.
            var mail = new StringWriter();
            // The service runs in this process and prints the reset code with Console.WriteLine,
            // so redirecting Console.Out captures it; the finally puts the console back even if
            // the request fails.
            TextWriter console = Console.Out;
            Console.SetOut(mail);
            try { Assert.True((await auth.RequestPasswordResetAsync(Email)).Success); }
            finally { Console.SetOut(console); }
            // The service draws codes from 100000 to 999999, so 000000 can never match and must be
            // refused.
            Assert.False((await auth.ResetPasswordAsync(Email, "000000", "second")).Success);
            // The e-mail has no digits, so the first run of six digits in the captured text is the
            // code.
            Assert.True((await auth.ResetPasswordAsync(Email, Regex.Match(mail.ToString(), @"\d{6}").Value, "second")).Success);
            // A reset replaces the password, so the old one must now fail.
            Assert.False((await auth.LoginAsync(Email, "first")).Success);
            Assert.True((await auth.LoginAsync(Email, "second")).Success);
        }

        [Fact]
        public async Task AccountJob_ShowsTheAccountWithoutLicencesAndLogsOut()
        {
            var auth = await SignedIn();
            var info = await new ApiClient().PostAsync<AccountInfoResponse>("/account/info", new { token = auth.GetToken() });
            Assert.Equal(Email, info.Data.Email);
            Assert.Empty(info.Data.Licenses);

            // Only the file's existence matters; the test expects LogoutAsync to delete this
            // cache.
            string cache = Path.Combine(TestHost.AppData, "license_cache_BCF.Clash.dat");
            File.WriteAllText(cache, "");
            await auth.LogoutAsync();
            Assert.False(auth.IsLoggedIn());
            // A new instance reads the stored sign-in again, so this checks that the stored token
            // is gone too.
            Assert.False(new AuthService(new ApiClient()).IsLoggedIn());
            Assert.False(File.Exists(cache));
        }

        [Fact]
        public async Task Licence_IsRefusedByTheServiceAndStaysRefusedWhenTheServiceIsDown()
        {
            var licenses = new LicenseManager(new ApiClient(), await SignedIn());
            LicenseCheckResult refused = await licenses.CheckAccessAsync("BCF.Clash", false, true);
            Assert.False(refused.IsAuthorized);
            // This text comes straight from the service's /license/check reply, so the manager
            // passes the service's reason through.
            Assert.Equal("Нет активной лицензии.", refused.ErrorMessage);

            // Успешной проверки не было — без сервиса льготного срока нет.
            _server.Stop();
            LicenseCheckResult offline = await licenses.CheckAccessAsync("BCF.Clash", false, true);
            Assert.False(offline.IsAuthorized);
            Assert.False(offline.IsOfflineGracePeriod);
        }

        [Fact]
        public async Task AboutJob_ReadsTheChangelogAndResolvesTheDownloadFromTheMirror()
        {
            // Сайт недоступен, отвечает зеркало — заглушка.
            string site = "http://127.0.0.1:" + TestHost.FreePort();
            Environment.SetEnvironmentVariable("LORROFEN_SITE_URL", site + " " + _service);
            Directory.CreateDirectory(Path.Combine(_folder, "downloads", "product"));
            File.WriteAllText(Path.Combine(_folder, "downloads", "LorroFen.zip"), "zip");
            // The download URL names the unreachable site; the last assertion expects the same
            // path on the mirror, where the file exists.
            File.WriteAllText(Path.Combine(_folder, "downloads", "product", "changelog.json"),
                "{\"latest_version\": \"1.2\", \"download_url\": \"" + site + "/downloads/LorroFen.zip\", " +
                "\"versions\": [{\"version\": \"1.2\", \"changes\": [\"Экспорт BCF 3.0\"]}]}");

            ChangelogInfo info = await new ChangelogService().GetChangelogAsync();
            Assert.Equal("1.2", info.LatestVersion);
            Assert.Equal("Экспорт BCF 3.0", info.Versions[0].Changes[0]);
            Assert.Equal(_service + "/downloads/LorroFen.zip", await ChangelogService.ResolveDownloadUrlAsync(info.DownloadUrl));
        }

        [Fact]
        public async Task ApiClient_ReadsA4xxErrorAndTurnsToTheReserveWhenThePrimaryFails()
        {
            string closed = "http://127.0.0.1:" + TestHost.FreePort();
            // failures counts requests that reach the failing listener; its loop reads status on
            // each request, so setting status later switches its answer from 404 to 503.
            int failingPort = TestHost.FreePort(), failures = 0, status = 404;
            var failing = new HttpListener();
            failing.Prefixes.Add("http://127.0.0.1:" + failingPort + "/");
            failing.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context = await failing.GetContextAsync();
                    failures++;
                    context.Response.StatusCode = status;
                    // The body is HTML, not JSON, so the client must take the reason from the
                    // status line.
                    context.Response.Close(Encoding.UTF8.GetBytes("<html>Not Found</html>"), false);
                }
            });
            string failingUrl = "http://127.0.0.1:" + failingPort;

            // Each call sets the variable and builds a new ApiClient, yet the test expects the
            // order learned from one call to hold for the next.
            async Task<ApiResponse<object>> Release(string urls)
            {
                Environment.SetEnvironmentVariable("LORROFEN_API_URL", urls);
                return await new ApiClient().PostAsync<object>("/license/release", new { });
            }

            try
            {
                // 4xx — ответ сервера, не сбой: ошибка из тела, резерв не спрашивают.
                Environment.SetEnvironmentVariable("LORROFEN_API_URL", _service + " " + failingUrl);
                var refused = await new ApiClient().PostAsync<AccountInfoResponse>("/account/info", new { token = "unknown" });
                Assert.Equal(401, refused.StatusCode);
                Assert.Equal("Сессия недействительна, войдите снова.", refused.ErrorMessage);
                // Zero means the 401 from the primary was final and the reserve was never asked.
                Assert.Equal(0, failures);
                // 4xx с телом не в JSON — тоже ответ: причина из статуса, резерв не спрашивают.
                var notFound = await Release(failingUrl + " " + _service);
                Assert.Equal((404, "Not Found"), (notFound.StatusCode, notFound.ErrorMessage));
                status = 503;

                Assert.True((await Release(failingUrl + " " + _service)).Success);   // 5xx у основного → резерв
                Assert.True((await Release(failingUrl + " " + _service)).Success);   // после сбоя резерв идёт первым
                // Two failures: the 404 call and the first 503 call; the second 503 call went to
                // the reserve first and never reached the failing listener.
                Assert.Equal(2, failures);
                Assert.True((await Release(_service + " " + closed)).Success);       // ответ основного возвращает порядок
                Assert.True((await Release(closed + " " + _service)).Success);       // недоступный основной → резерв
            }
            finally
            {
                failing.Close();
            }
        }

        /// <summary>
        /// Registers and signs in without checking the results; the first test asserts those steps.
        /// </summary>
        private async Task<AuthService> SignedIn()
        {
            var auth = new AuthService(new ApiClient());
            await auth.RegisterAsync(Email, "first");
            await auth.LoginAsync(Email, "first");
            return auth;
        }
    }
}
