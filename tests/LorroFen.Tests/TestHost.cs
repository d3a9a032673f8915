using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Autodesk.Navisworks.Api;
using LorroFen.Backend;
using Xunit;

// The host stand-in's active document, the settings folder and the web-service variables are
// process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorroFen.Tests
{
    /// <summary>
    /// Points the plug-in's files (Mono's ApplicationData is $XDG_CONFIG_HOME) at a fresh folder
    /// of this run, and opens scene files of the host stand-in as the active document.
    /// </summary>
    internal static class TestHost
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "lorrofen-tests-" + Guid.NewGuid().ToString("N"));

        static TestHost()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        }

        /// <summary>The plug-in's own folder (%APPDATA%\LorroFen).</summary>
        public static string AppData => Path.Combine(Root, "LorroFen");

        /// <summary>A new empty folder under the run's root.</summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Copies a scene of Data/ to a new folder and opens it as the active document.</summary>
        public static Document Open(string dataFile = "scene.json")
        {
            string path = Path.Combine(NewFolder(), dataFile);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", dataFile), path);
            Application.ActiveDocument.OpenFile(path);
            return Application.ActiveDocument;
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Starts the web-service stand-in on a free loopback port, serving the folder's files, and
        /// points ApiClient (LORROFEN_API_URL) at it.
        /// </summary>
        public static BackendServer StartBackend(string folder, out string url)
        {
            int port = FreePort();
            url = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("LORROFEN_API_URL", url);
            var server = new BackendServer();
            server.Start(port, folder);
            return server;
        }
    }
}
