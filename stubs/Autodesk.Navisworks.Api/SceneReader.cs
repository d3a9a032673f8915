// Stand-in of the CAD host's API (Navisworks): reads a scene file, the plain JSON description of
// a document that tests and runs give as input. Not a file format of the host.
//
// {
//   "title": "Sample",                   Document.Title (default: the file's name)
//   "units": "Meters",                   a Units name (default Meters)
//   "models": [ item + "fileName" ],     each model is the root item of its tree; "fileName" is Model.FileName
//   "viewpoint": viewpoint,              the current viewpoint (default: looking down across the whole scene)
//   "selectionSets": [ tree entries ],   folders and sets
//   "savedViewpoints": [ tree entries ], folders and saved viewpoints
//   "clashTests": [ clash tests ],
//   "grid": { "levels": [ { "name": "Level 1", "elevation": 0 } ],
//             "intersections": [ { "name": "A-1", "x": 0, "y": 0 } ] }
// }
// item:        { "name", "guid" (InstanceGuid), "composite": true, "box": [minX, minY, minZ, maxX, maxY, maxZ]
//                (the item's own geometry), "properties": { "Category|Display name": { "Property|Display name": value } }
//                (display names default to the names; a whole number in Int32 range is an Int32, text a display string),
//                "children": [ items ] }
// item path:   the display names from the model's root down, joined with "/": "AR.nwc/Level 1/Wall 1".
// tree entry:  an entry with "children" is a folder (a result group inside a clash test); every entry has a "name"
//              and may have a "guid" — one not given is made from the path of names, so it stays between openings.
// set:         { "name", "items": [ item paths ] } or { "name", "search": { "category", "property", "value" (optional) } }
//              (category and property by name or display name).
// saved viewpoint: { "name", "viewpoint": viewpoint, "comments": [ comments ], "visibilityOverrides": true }
// viewpoint:   { "position": [x, y, z], "rotation": [a, b, c, d] (quaternion, d the scalar part) or "target": [x, y, z]
//              (looks at it, +Z up), "projection": "Perspective" or "Orthographic", "fieldOfView" (radians),
//              "height" (orthographic view height), "aspect" (width / height) }
// comment:     { "author", "body", "date": "2024-05-01T10:00:00", "status": "New" }
// clash test:  { "name", "guid", "selectionA": { "sets": [ set names ] } or { "items": [ item paths ] }, "selectionB",
//                "children": [ groups (tree entries) and results ] }
// result:      { "name", "guid", "status": "New", "item1": item path, "item2": item path, "distance": -0.05,
//                "center": [x, y, z] (default: the centre of both items' box), "created": date, "assignedTo",
//                "approvedBy", "viewpoint": viewpoint (saved with the result), "comments": [ comments ] }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Navisworks.Api.Clash;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Navisworks.Api
{
    internal static class SceneReader
    {
        public static void Read(Document document, string path)
        {
            JObject scene;
            using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(path))) { DateParseHandling = DateParseHandling.None })
            {
                scene = JObject.Load(reader);
            }

            document.FileName = document.CurrentFileName = path;
            document.Title = (string)scene["title"] ?? Path.GetFileName(path);
            document.Units = EnumValue(scene["units"], Units.Meters);

            document.Models = new ModelCollection();
            foreach (JObject entry in List(scene["models"]))
            {
                var model = new Model { FileName = (string)entry["fileName"] };
                model.RootItem = ReadItem(entry, model, null);
                document.Models.Add(model);
            }

            document.SelectionSets = new DocumentSavedItems();
            ReadTree(scene["selectionSets"], document.SelectionSets.RootItem, "sets", () => new FolderItem(), e => ReadSet(document, e));

            document.SavedViewpoints = new DocumentSavedItems();
            ReadTree(scene["savedViewpoints"], document.SavedViewpoints.RootItem, "views", () => new FolderItem(), e =>
            {
                var saved = new SavedViewpoint { Viewpoint = ReadViewpoint(e["viewpoint"]), ContainsVisibilityOverrides = (bool?)e["visibilityOverrides"] ?? false };
                saved.Comments.AddRange(ReadComments(e["comments"]));
                return saved;
            });

            document.Clash = new ClashData();
            foreach (JObject entry in List(scene["clashTests"]))
            {
                var test = new ClashTest();
                string key = Name(test, entry, "tests");
                ReadSelection(document, entry["selectionA"], test.SelectionA);
                ReadSelection(document, entry["selectionB"], test.SelectionB);
                ReadTree(entry["children"], test, key, () => new ClashResultGroup(), e => ReadResult(document, e));
                document.Clash.TestsData.Tests.Add(test);
            }

            document.Grids.ActiveSystem = null;
            if (scene["grid"] is JObject grid)
            {
                var system = new GridSystem();
                foreach (JObject level in List(grid["levels"]))
                    system.Levels.Add(new GridLevel { DisplayName = (string)level["name"], Elevation = (double)level["elevation"] });
                foreach (JObject point in List(grid["intersections"]))
                    system.Intersections.Add(((string)point["name"], (double)point["x"], (double)point["y"]));
                document.Grids.ActiveSystem = system;
            }

            Viewpoint current = scene["viewpoint"] != null ? ReadViewpoint(scene["viewpoint"]) : Overview(document);
            document.CurrentViewpoint.CopyFrom(current);
            document.ActiveView = new View(document);
            document.CurrentSelection.Clear();
        }

        private static ModelItem ReadItem(JObject entry, Model model, ModelItem parent)
        {
            var item = new ModelItem
            {
                DisplayName = (string)entry["name"] ?? "",
                Parent = parent,
                Model = model,
                IsComposite = (bool?)entry["composite"] ?? false,
                InstanceGuid = entry["guid"] == null ? Guid.Empty : Guid.Parse((string)entry["guid"]),
            };
            if (entry["box"] is JArray box)
                item.Geometry = new BoundingBox3D(new Point3D((double)box[0], (double)box[1], (double)box[2]), new Point3D((double)box[3], (double)box[4], (double)box[5]));

            foreach (JProperty category in (entry["properties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var (name, displayName) = Names(category.Name);
                var read = new PropertyCategory { Name = name, DisplayName = displayName };
                foreach (JProperty property in ((JObject)category.Value).Properties())
                {
                    var (propertyName, propertyDisplayName) = Names(property.Name);
                    read.Properties.Add(new DataProperty { Name = propertyName, DisplayName = propertyDisplayName, Value = new VariantData(Value((JValue)property.Value)) });
                }
                item.PropertyCategories.Add(read);
            }

            foreach (JObject child in List(entry["children"]))
                item.ChildList.Add(ReadItem(child, model, item));
            return item;
        }

        // "Name|Display name", or a name that is its own display name.
        private static (string Name, string DisplayName) Names(string key)
        {
            int bar = key.IndexOf('|');
            return bar < 0 ? (key, key) : (key.Substring(0, bar), key.Substring(bar + 1));
        }

        private static object Value(JValue value)
        {
            if (value.Type == JTokenType.Integer && value.Value is long number && number >= int.MinValue && number <= int.MaxValue)
                return (int)number;
            return value.Value;
        }

        private static void ReadTree(JToken entries, GroupItem parent, string parentKey, Func<GroupItem> folder, Func<JObject, SavedItem> leaf)
        {
            foreach (JObject entry in List(entries))
            {
                SavedItem item = entry["children"] != null ? folder() : leaf(entry);
                string key = Name(item, entry, parentKey);
                if (item is GroupItem group) ReadTree(entry["children"], group, key, folder, leaf);
                parent.Children.Add(item);
            }
        }

        // Sets the name and GUID; returns the item's path of names.
        private static string Name(SavedItem item, JObject entry, string parentKey)
        {
            item.DisplayName = (string)entry["name"] ?? "";
            string key = parentKey + "/" + item.DisplayName;
            using (var md5 = MD5.Create())
            {
                item.Guid = entry["guid"] != null ? Guid.Parse((string)entry["guid"]) : new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(key)));
            }
            return key;
        }

        private static SelectionSet ReadSet(Document document, JObject entry)
        {
            var set = new SelectionSet();
            foreach (string path in List(entry["items"])) set.ExplicitModelItems.Add(FindItem(document, path));
            if (entry["search"] is JObject search)
                set.Search = new Search { Category = (string)search["category"], Property = (string)search["property"], Value = (string)search["value"] };
            return set;
        }

        private static void ReadSelection(Document document, JToken entry, ClashSelection selection)
        {
            if (entry == null) return;
            foreach (string name in List(entry["sets"])) selection.Selection.SelectionSources.Add(new SelectionSource { SetName = name });
            foreach (string path in List(entry["items"])) selection.Selection.Items.Add(FindItem(document, path));
        }

        private static ClashResult ReadResult(Document document, JObject entry)
        {
            var result = new ClashResult
            {
                Status = EnumValue(entry["status"], ClashResultStatus.New),
                Item1 = entry["item1"] == null ? null : FindItem(document, (string)entry["item1"]),
                Item2 = entry["item2"] == null ? null : FindItem(document, (string)entry["item2"]),
                Distance = (double?)entry["distance"] ?? 0,
                CreatedTime = (DateTime?)entry["created"],
                AssignedTo = (string)entry["assignedTo"],
                ApprovedBy = (string)entry["approvedBy"],
                SavedViewpoint = entry["viewpoint"] == null ? null : ReadViewpoint(entry["viewpoint"]),
            };
            if (entry["center"] != null) result.Center = ReadPoint(entry["center"]);
            result.Comments.AddRange(ReadComments(entry["comments"]));
            return result;
        }

        private static IEnumerable<Comment> ReadComments(JToken comments) => List(comments).Select(c => new Comment
        {
            Author = (string)c["author"],
            Body = (string)c["body"],
            CreationDate = (DateTime)c["date"],
            Status = EnumValue(c["status"], CommentStatus.New),
        });

        private static Viewpoint ReadViewpoint(JToken entry)
        {
            var viewpoint = new Viewpoint { Projection = EnumValue(entry["projection"], ViewpointProjection.Perspective) };
            if (entry["position"] != null) viewpoint.Position = ReadPoint(entry["position"]);
            if (entry["rotation"] is JArray r) viewpoint.Rotation = new Rotation3D((double)r[0], (double)r[1], (double)r[2], (double)r[3]);
            if (entry["target"] != null) viewpoint.PointAt(ReadPoint(entry["target"]));
            viewpoint.HeightField = (double?)entry["fieldOfView"] ?? viewpoint.HeightField;
            viewpoint.VerticalExtentAtFocalDistance = (double?)entry["height"] ?? viewpoint.VerticalExtentAtFocalDistance;
            viewpoint.AspectRatio = (double?)entry["aspect"] ?? viewpoint.AspectRatio;
            return viewpoint;
        }

        // Looking down diagonally, the whole scene in view.
        private static Viewpoint Overview(Document document)
        {
            var viewpoint = new Viewpoint { Rotation = Rotation3D.LookAlong(new Vector3D(1, 1, -1)) };
            var box = document.Models.RootItems.Select(r => r.BoundingBox()).Aggregate((BoundingBox3D)null, BoundingBox3D.Union);
            if (box != null) viewpoint.ZoomBox(box);
            return viewpoint;
        }

        private static ModelItem FindItem(Document document, string path)
        {
            string[] names = path.Split('/');
            ModelItem item = document.Models.RootItems.FirstOrDefault(r => r.DisplayName == names[0]);
            foreach (string name in names.Skip(1)) item = item?.Children.FirstOrDefault(c => c.DisplayName == name);
            return item ?? throw new InvalidDataException("В сцене нет элемента «" + path + "».");
        }

        private static Point3D ReadPoint(JToken point) => new Point3D((double)point[0], (double)point[1], (double)point[2]);

        private static IEnumerable<JToken> List(JToken token) => (token as JArray) ?? Enumerable.Empty<JToken>();

        private static T EnumValue<T>(JToken token, T fallback) where T : struct => token == null ? fallback : (T)Enum.Parse(typeof(T), (string)token, true);
    }
}
