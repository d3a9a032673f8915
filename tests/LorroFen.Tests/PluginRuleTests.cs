using System;
using System.IO;
using Bcf.Core.Clash;
using LorroFen.Services;
using LorroFen.Services.Bcf;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorroFen.Tests
{
    /// <summary>The plug-in's rules: stored export settings, job files, zones.</summary>
    public class PluginRuleTests
    {
        [Fact]
        public void SettingsStoreSavesWithoutSelectedTestsAndLoadsSanitized()
        {
            // Touching AppData points the settings at this run's folder before anything is saved.
            _ = TestHost.AppData;
            var settings = new BcfExportSettings { Author = "Петров", SelectedTestIds = { "test-1" } };

            // Save leaves the passed object's SelectedTestIds intact. Only the stored copy drops
            // them, so the next load starts with no tests chosen.
            BcfExportSettingsStore.Save(settings);

            Assert.Equal(new[] { "test-1" }, settings.SelectedTestIds);
            BcfExportSettings loaded = BcfExportSettingsStore.Load();
            Assert.Equal("Петров", loaded.Author);
            Assert.Empty(loaded.SelectedTestIds);

            // Nulls and non-positive sizes in the stored JSON are replaced on load: empty
            // collections and the 800 by 600 default.
            AppServices.Settings.Set("BcfExport", JObject.Parse("{\"Labels\":null,\"StatusMapping\":null,\"SnapshotWidth\":0,\"SnapshotHeight\":-1}"));
            loaded = BcfExportSettingsStore.Load();
            Assert.NotNull(loaded.Labels);
            Assert.NotNull(loaded.StatusMapping);
            Assert.Equal((800, 600), (loaded.SnapshotWidth, loaded.SnapshotHeight));
        }

        [Fact]
        public void WindowBoundsAreKeptPerWindowAndAnUnreadableFileGivesDefaults()
        {
            string path = Path.Combine(TestHost.NewFolder(), "settings.json");
            var settings = new SettingsManager(path);
            // Each window's bounds are kept under its own key, and a key never set reads as null.
            settings.Set("AboutWindow", new WindowStateData { Left = 10, Top = 20, Width = 300, Height = 200 });
            settings.Set("AccountWindow", new WindowStateData { Width = 500, IsMaximized = true });

            // A new manager on the same path reads back what the first one wrote, so Set writes to
            // disk at once.
            WindowStateData about = new SettingsManager(path).Get<WindowStateData>("AboutWindow");
            Assert.Equal((10.0, 20.0, 300.0, 200.0, false), (about.Left, about.Top, about.Width, about.Height, about.IsMaximized));
            Assert.True(new SettingsManager(path).Get<WindowStateData>("AccountWindow").IsMaximized);
            Assert.Null(settings.Get<WindowStateData>("BcfExportWindow"));

            // A corrupt file is not an error. The same instance sees it, so Get reads the file
            // each time. Typed reads give null, and a supplied default comes back unchanged.
            File.WriteAllText(path, "{ not json");
            Assert.Null(settings.Get<WindowStateData>("AboutWindow"));
            Assert.Equal(7, settings.Get("Number", 7));
        }

        [Fact]
        public void JobLoadRejectsBadJobsAndSettingsLayOverridesOnSavedWithOutputLast()
        {
            string folder = TestHost.NewFolder();
            // A job without output is refused, and so is version 2. The message names the field or
            // the version.
            Assert.Contains("output", Assert.Throws<InvalidOperationException>(() => LoadJob(folder, "{}")).Message);
            Assert.Contains("версии 2", Assert.Throws<InvalidOperationException>(() => LoadJob(folder, "{\"version\":2,\"output\":\"a.bcf\"}")).Message);

            BcfExportSettingsStore.Save(new BcfExportSettings { Author = "Петров", Priority = "High", Labels = { "АР" } });
            BcfExportJob job = LoadJob(folder, "{\"output\":\"a.bcf\",\"useSavedSettings\":true," +
                "\"settings\":{\"Priority\":\"Critical\",\"Labels\":[\"ОВ\"],\"OutputPath\":\"b.bcf\"}}");
            // Saved settings are the base and the job's settings override them field by field. The
            // job's output is applied last, so "b.bcf" never wins, and labels are replaced rather
            // than merged.
            BcfExportSettings settings = BcfExportJobRunner.BuildSettings(job);

            Assert.Equal(("Петров", "Critical", "a.bcf"), (settings.Author, settings.Priority, settings.OutputPath));
            Assert.Equal(new[] { "ОВ" }, settings.Labels);
            // Without useSavedSettings, the saved author is not taken over.
            Assert.Null(BcfExportJobRunner.BuildSettings(LoadJob(folder, "{\"output\":\"a.bcf\"}")).Author);
        }

        [Fact]
        public void ZoneFindTakesTightestVolumeThenFirst()
        {
            var hall = Zone("Зал", 0, 10, 0, 10);
            var room = Zone("Комната", 2, 4, 0, 3);
            var slab = Zone("Плита", 2, 4, 3, 3);
            var twin = Zone("Двойник", 2, 4, 0, 3);

            // The room (2×2×3 = 12) beats the hall (10×10×10 = 1000). The twin has the same volume
            // but comes later. The flat slab is never taken, even when only the hall competes.
            Assert.Same(room, ZoneCatalog.Find(new[] { hall, slab, room, twin }, 3, 3, 3));
            Assert.Same(hall, ZoneCatalog.Find(new[] { slab, hall }, 3, 3, 3));
        }

        private static BcfExportJob LoadJob(string folder, string json)
        {
            string path = Path.Combine(folder, "job.json");
            File.WriteAllText(path, json);
            return BcfExportJobRunner.Load(path);
        }

        // Квадрат from..to по X и Y, высота bottom..top.
        private static ZoneDefinition Zone(string name, double from, double to, double bottom, double top) =>
            new ZoneDefinition { Name = name, MinX = from, MaxX = to, MinY = from, MaxY = to, MinZ = bottom, MaxZ = top };
    }
}
