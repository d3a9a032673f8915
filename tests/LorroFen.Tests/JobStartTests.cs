/*
 * Each test gets a new temporary folder and its own backend server, started in the constructor.
 * Dispose stops the server, logs out and clears LORROFEN_API_URL, so no session or address leaks
 * into the next test. Jobs are JSON files of the form {"version":1,"output":...}. The job add-in
 * takes one through a "--job=" argument and returns an exit code. The outcome goes to a file named
 * after the output plus ".result.json".
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using LorroFen.Backend;
using LorroFen.Plugins;
using LorroFen.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorroFen.Tests
{
    /// <summary>
    /// The BCF job started as the host starts it: the job add-in with its parameters, and the job
    /// watcher on a running dispatcher. The licence stand-in refuses, so a job ends at code 3.
    /// </summary>
    public class JobStartTests : IDisposable
    {
        private readonly string _folder = TestHost.NewFolder();
        private readonly BackendServer _server;

        public JobStartTests()
        {
            _server = TestHost.StartBackend(_folder, out _);
            TestHost.Open();
        }

        public void Dispose()
        {
            _server.Stop();
            AppServices.Auth.Logout();
            Environment.SetEnvironmentVariable("LORROFEN_API_URL", null);
        }

        [Fact]
        public async Task JobAddIn_SignedInUserIsRefusedAndTheResultFileSaysSo()
        {
            // Registers and logs in first, so the refusal comes from the licence check and not
            // from a missing sign-in.
            await AppServices.Auth.RegisterAsync("job@example.com", "secret");
            Assert.True((await AppServices.Auth.LoginAsync("job@example.com", "secret")).Success);
            string output = Path.Combine(_folder, "out", "clashes.bcf");

            // Refused, the job ends with code 3 and writes only the result file; the archive
            // itself never appears.
            Assert.Equal(3, new BcfExportJobPlugin().Execute("--job=" + WriteJob(output)));

            JObject result = JObject.Parse(File.ReadAllText(output + ".result.json"));
            Assert.Equal("no-license", (string)result["Outcome"]);
            Assert.Equal("Нет действующей лицензии BCF.Clash.", (string)result["Error"]);
            Assert.False(File.Exists(output));

            // Без файла задания нет и файла результата.
            string missing = Path.Combine(_folder, "missing", "job.json");
            // A missing job file gives code 4, and the missing folder is not created either.
            Assert.Equal(4, new BcfExportJobPlugin().Execute("--job=" + missing));
            Assert.False(Directory.Exists(Path.GetDirectoryName(missing)));
        }

        [Fact]
        public void JobWatcher_WritesTheExitCodeFromTheDispatcher()
        {
            string exitFile = Path.Combine(_folder, "exit.txt");
            // The watcher reads both the job path and the exit-code file path from these
            // environment variables.
            Environment.SetEnvironmentVariable(BcfJobWatcherPlugin.JobVariable, WriteJob(Path.Combine(_folder, "watched.bcf")));
            Environment.SetEnvironmentVariable(BcfJobWatcherPlugin.ExitCodeFile, exitFile);
            try
            {
                // The watcher's timer runs on the dispatcher of the thread that loads it.
                var host = new Thread(() =>
                {
                    var watcher = new BcfJobWatcherPlugin();
                    watcher.OnLoaded();
                    DateTime deadline = DateTime.Now.AddSeconds(30);
                    // Polls every 100 ms and shuts the dispatcher down once the exit file exists
                    // or 30 seconds pass. Dispatcher.Run then returns and OnUnloading runs.
                    var poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
                    poll.Tick += (_, __) =>
                    {
                        if (File.Exists(exitFile) || DateTime.Now > deadline)
                            Dispatcher.CurrentDispatcher.InvokeShutdown();
                    };
                    poll.Start();
                    Dispatcher.Run();
                    watcher.OnUnloading();
                });
                host.Start();
                // Join is bounded at 60 seconds, so a hung dispatcher fails the test instead of
                // blocking it.
                Assert.True(host.Join(TimeSpan.FromSeconds(60)));
            }
            finally
            {
                // The variables are cleared even on failure, so the watcher is not pointed at this
                // job in later tests.
                Environment.SetEnvironmentVariable(BcfJobWatcherPlugin.JobVariable, null);
                Environment.SetEnvironmentVariable(BcfJobWatcherPlugin.ExitCodeFile, null);
            }

            Assert.Equal("3", File.ReadAllText(exitFile));
        }

        private string WriteJob(string output)
        {
            string path = Path.Combine(_folder, Guid.NewGuid().ToString("N") + ".json");
            // The anonymous type serializes to the two properties "version" and "output".
            File.WriteAllText(path, JsonConvert.SerializeObject(new { version = 1, output }));
            return path;
        }
    }
}
