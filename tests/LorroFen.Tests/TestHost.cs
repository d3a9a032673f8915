using System;
using System.IO;
using Autodesk.Navisworks.Api;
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
    }
}
