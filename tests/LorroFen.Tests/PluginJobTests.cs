/*
 * Runs services and view models from the plug-in against documents opened by TestHost, without
 * their windows. Covered here are the BCF export service and its merge mode, orthographic clash
 * cameras in feet, section box cuts, obstacle picking and isolation in the resolver, and the
 * licence check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Autodesk.Navisworks.Api;
using Bcf.Core.Clash;
using Bcf.Core.Conversion;
using Bcf.Core.Serialization;
using LorroFen.Models;
using LorroFen.Services;
using LorroFen.Services.Bcf;
using LorroFen.Utils;
using LorroFen.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LorroFen.Tests
{
    /// <summary>The plug-in's jobs on the stand-in's scene, beneath their windows.</summary>
    public class PluginJobTests
    {
        [Fact]
        public void BcfExportWritesTopicsAndMergeNewKeepsThem()
        {
            Document document = TestHost.Open();
            string output = Path.Combine(Path.GetDirectoryName(document.FileName), "clashes.bcf");
            // Как после окна экспорта: проверки и виды документа, выбор пользователя, сохранённые настройки.
            var dialog = new BcfExportViewModel(new NavisworksClashSource(document).GetTests(),
                new NavisworksSavedViewpointSource(document).GetSavedViewpoints(), BcfExportSettingsStore.Load(), "clashes")
            { OutputPath = output, IncludeSavedViewpoints = true };
            // Saving the settings matches what the export window leaves behind before the run.
            BcfExportSettings settings = dialog.ToSettings();
            BcfExportSettingsStore.Save(settings);
            // The camera position is recorded before the export so that the restored view can be
            // checked afterwards.
            Point3D camera = document.CurrentViewpoint.Position;

            BcfExportResult first = new BcfExportService(document).Run(settings);

            Assert.True(first.Succeeded, first.Error?.ToString());
            Assert.StartsWith("Замечаний создано: 3, обработано коллизий: 2.", new BcfExportReportViewModel(first, output, TimeSpan.FromSeconds(1)).Summary);
            // Снимки ставили камеру на каждую коллизию и каждый вид; вид пользователя вернулся.
            Point3D after = document.CurrentViewpoint.Position;
            Assert.Equal((camera.X, camera.Y, camera.Z), (after.X, after.Y, after.Z));
            // Группа «Стены», отдельная коллизия и сохранённый вид.
            BcfArchive archive = Read(output);
            Assert.Equal(3, archive.Topics.Count);
            // The three topics are the "Стены" group, the separate clash and the saved view, and
            // each of them carries a PNG snapshot.
            Assert.Equal(3, archive.Topics.Count(t => t.Files.Keys.Any(f => f.EndsWith(".png"))));
            // Components from every viewpoint, without duplicates. They must be the scene's four
            // Revit UniqueIds in compressed form.
            var components = archive.Topics.SelectMany(t => t.Files.Where(f => f.Key.EndsWith(".bcfv")))
                .SelectMany(f => XDocument.Load(new MemoryStream(f.Value)).Descendants("Component"))
                .Select(c => (string)c.Attribute("IfcGuid")).Distinct();
            Assert.Equal(new[] { "2f0e3b6a-5c1d-4e8f-9a7b-1c2d3e4f5a6b-0004bae1", "7a1c9e20-3b44-4d6e-8f10-2a3b4c5d6e7f-0004bae2",
                                 "c3d4e5f6-a7b8-4c9d-8e0f-1a2b3c4d5e6f-000668a1", "d4e5f6a7-b8c9-4d0e-9f1a-2b3c4d5e6f70-000668a2" }
                .Select(IfcGuidConverter.RevitUniqueIdToIfcGuid).OrderBy(g => g), components.OrderBy(g => g));
            // The topic GUID map is saved beside the document under the ".bcfmap.json" extension.
            Assert.True(File.Exists(Path.ChangeExtension(document.FileName, ".bcfmap.json")));

            settings.UpdateMode = BcfUpdateMode.MergeNew;
            BcfExportResult second = new BcfExportService(document).Run(settings);

            Assert.True(second.Succeeded, second.Error?.ToString());
            // Nothing is new the second time, so all three topics are kept. Their GUIDs come from
            // the saved map, so the archive's GUIDs do not change.
            Assert.Equal((0, 3, 3), (second.TopicsCreated, second.TopicsKept, second.TopicsReused));
            Assert.Equal(archive.Topics.Select(t => t.Guid).OrderBy(g => g), Read(output).Topics.Select(t => t.Guid).OrderBy(g => g));

            // Архив не встал на место (на его пути папка) — экспорт не выполнен.
            Directory.CreateDirectory(settings.OutputPath = output + ".d");
            BcfExportResult unplaced = new BcfExportService(document).Run(settings);
            Assert.False(unplaced.Succeeded);
            Assert.Contains(unplaced.Warnings, w => w.StartsWith("Файл выгрузки не сохранён"));
        }

        [Fact]
        public void OrthographicClashViewInFeetIsExportedInMetres()
        {
            Document document = TestHost.Open();
            // Switches the scene to feet and makes the first clash viewpoint orthographic with
            // height 10, then reopens the file so the change takes effect.
            var scene = JObject.Parse(File.ReadAllText(document.FileName));
            scene["units"] = "Feet";
            JToken view = scene.SelectToken("clashTests[0].children[0].children[0].viewpoint");
            view["projection"] = "Orthographic";
            view["height"] = 10;
            File.WriteAllText(document.FileName, scene.ToString());
            document.OpenFile(document.FileName);

            var source = new NavisworksClashSource(document);
            ClashItem clash = source.EnumerateClashes(source.GetTests()[0], default).First(c => c.DisplayName == "Конфликт1");
            var camera = source.CreateViewpoint(clash, new SnapshotRequest { Mode = SnapshotMode.Builtin }, default).Camera;

            Assert.True(camera.IsOrthogonal);
            // A 10 ft view height gives 3.048 m. The position X of -3 ft becomes -3 × 0.3048 =
            // -0.9144 m.
            Assert.Equal(3.048, camera.ViewToWorldScale, 9);
            Assert.Equal(-3 * 0.3048, camera.Position.X, 9);
        }

        [Fact]
        public void ClearCutRestoresPlanesFromBeforeFirstCut()
        {
            Document document = TestHost.Open();
            View view = document.ActiveView;
            // ClearCut is called before the known planes are set, so the later ClearCut restores
            // this test's own "before" state.
            SectionCutHelper.ClearCut(view); // забыть разрез, оставленный другими
            const string before = "{\"name\":\"ClipPlaneSet\",\"version\":1,\"clippings\":[{\"normal\":[0,0,-1],\"distance\":-10}],\"enabled\":true}";
            Assert.True(view.TrySetClippingPlanes(before));

            // The box cut replaces the single plane with six, one per face of the bounding box.
            Assert.True(SectionCutHelper.ApplyBoxCut(view, Item(document, "Basic Wall 200").BoundingBox()));
            var planes = (JArray)JObject.Parse(view.GetClippingPlanes())["clippings"];
            Assert.Equal(6, planes.Count);
            // Стена 6 м: запас 5 % — 0,3 м над верхом на высоте 3 м.
            Assert.Equal(-3.3, (double)planes[0]["distance"], 9);
            Assert.True(SectionCutHelper.ApplyBoxCut(view, Item(document, "Duct 400x200").BoundingBox()));

            // Two cuts in a row, yet ClearCut returns to the planes from before the first cut, not
            // to those of the wall cut.
            Assert.True(SectionCutHelper.ClearCut(view));
            Assert.Equal(before, view.GetClippingPlanes());
        }

        [Fact]
        public void ResolverPicksObstaclesByFileAndIsolatesEntry()
        {
            Document document = TestHost.Open();
            ModelItem duct = Item(document, "Duct 400x200");
            document.CurrentSelection.CopyFrom(new[] { duct });
            var resolver = new ClashResolverViewModel(document);

            // Picking mode clears the selection, so the items chosen next are only the obstacles.
            resolver.PickObstaclesCommand.Execute(null);
            Assert.Empty(document.CurrentSelection.SelectedItems);
            // «Level 1» без Revit ID в препятствия не попадает.
            document.CurrentSelection.CopyFrom(new[] { "Basic Wall 200", "Floor 250", "Pipe 50", "Level 1" }.Select(n => Item(document, n)));
            // The count covers all four selected items, "Level 1" included.
            Assert.Equal(4, resolver.PickedObstaclesCount);
            resolver.FinishPickCommand.Execute(null);

            Assert.False(resolver.IsPickingObstacles);
            // Finishing the pick restores the duct as the selection.
            Assert.Equal(new[] { duct }, document.CurrentSelection.SelectedItems);
            Assert.Equal(1, resolver.SelectedElementsCount);
            // Список препятствий виден только в команде «Обход», которую добавляет метод с окнами WPF.
            var obstacles = (List<ObstacleInfo>)typeof(ClashResolverViewModel)
                .GetField("_pickedObstacles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(resolver);
            // Obstacles are grouped by model file, each with its Revit IDs.
            Assert.Equal(new[] { "AR.nwc: 310001 310002", "MEP.nwc: 420002" }, obstacles.Select(o => o.ModelName + ": " + string.Join(" ", o.Ids)));

            var stored = new ModelItemCollection { Item(document, "Basic Wall 200"), Item(document, "Floor 250") };
            resolver.IsolateCommand.Execute(new ResolverCollectionItem { StoredItems = stored });

            // Isolating selects exactly the stored items.
            Assert.Equal(stored, document.CurrentSelection.SelectedItems);
            // Камера на двух размерах задачи (6 м) от её центра.
            Point3D camera = document.CurrentViewpoint.Position;
            Assert.Equal(12, Math.Sqrt(Math.Pow(camera.X - 3, 2) + Math.Pow(camera.Y - 3, 2) + Math.Pow(camera.Z - 1.625, 2)), 6);
        }

        [Fact]
        public async Task LicenceRefusedWithoutToken()
        {
            _ = TestHost.AppData; // токен и кэш лицензий — в папке прогона
            var api = new ApiClient();
            var auth = new AuthService(api);
            // Logging out removes any saved token, so the check has no token to send.
            auth.Logout();

            LicenseCheckResult result = await new LicenseManager(api, auth).CheckAccessAsync("LorroFen.Tests", false, true);
            Assert.False(result.IsAuthorized);
            Assert.Contains("Войдите", result.ErrorMessage);
        }

        /// <summary>
        /// Searches every root item and its descendants and returns the first name match. First
        /// throws if no item has that name.
        /// </summary>
        private static ModelItem Item(Document document, string name) =>
            document.Models.RootItems.SelectMany(r => r.DescendantsAndSelf).First(i => i.DisplayName == name);

        private static BcfArchive Read(string path)
        {
            // The using block closes the file once the archive is read, so later runs can
            // overwrite it.
            using (FileStream stream = File.OpenRead(path)) return BcfArchiveReader.Read(stream);
        }
    }
}
