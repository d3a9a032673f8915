/*
 * Turns parts of a Navisworks model into named axis-aligned zones and finds which zone a point
 * falls in. GetSources lists each model and each saved selection set as a source; Build expands
 * the chosen source's items into zone boxes; Find then picks the tightest box containing a point.
 * GetSources and GetRoots both flatten selection sets with CollectSelectionSets in the same tree
 * order. A ZoneSourceItem's Index therefore names the same set only while the saved selection tree
 * is unchanged between those calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Autodesk.Navisworks.Api;

namespace LorroFen.Services
{
    //вид источника зон: файл модели или сохранённый набор объектов
    public enum ZoneSourceKind
    {
        Model,
        SelectionSet
    }

    // строка списка источников зон в окне проверки.
    public class ZoneSourceItem
    {
        public string DisplayName { get; set; }
        public ZoneSourceKind Kind { get; set; }
        /// <summary>
        /// Position in document.Models for models, or in the flattened selection-set list for sets;
        /// numbering starts at 0 for each kind.
        /// </summary>
        public int Index { get; set; }

        //заодно это текст в выпадающем списке
        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// Зона: имя и ось-выровненные границы.
    public class ZoneDefinition
    {
        public string Name { get; set; }

        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MinZ { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double MaxZ { get; set; }

        /// <summary>
        /// Negative extents count as zero, so an inverted or flat box, e.g. 10 by 5 by 0, has
        /// volume 0.
        /// </summary>
        public double Volume
        {
            get
            {
                double sizeX = Math.Max(MaxX - MinX, 0);
                double sizeY = Math.Max(MaxY - MinY, 0);
                double sizeZ = Math.Max(MaxZ - MinZ, 0);

                return sizeX * sizeY * sizeZ;
            }
        }

        //поэлементная проверка: точка лежит внутри коробки со всех сторон
        public bool Contains(double x, double y, double z, double tolerance)
        {
            // Bounds are inclusive and widened by the tolerance, so a point exactly on a shared
            // face lies in both neighbouring zones.
            return x >= MinX - tolerance && x <= MaxX + tolerance &&
                   y >= MinY - tolerance && y <= MaxY + tolerance &&
                   z >= MinZ - tolerance && z <= MaxZ + tolerance;
        }
    }

    public static class ZoneCatalog
    {
        /// <summary>
        /// Widening that Find applies to each side of every box, in the same units as the box
        /// coordinates.
        /// </summary>
        private const double Tolerance = 1e-6;

        public static List<ZoneSourceItem> GetSources(Document document)
        {
            List<ZoneSourceItem> result =
                new List<ZoneSourceItem>();

            if (document == null)
                return result;

            for (int i = 0; i < document.Models.Count; i++)
            {
                Model model = document.Models[i];

                string fileName = model.FileName;

                // The name falls back from the file name to the root item's name, then to a
                // 1-based placeholder, so the second unnamed model gets number 2.
                if (string.IsNullOrEmpty(fileName))
                    fileName = model.RootItem?.DisplayName;

                if (string.IsNullOrEmpty(fileName))
                    fileName = "Модель " + (i + 1);

                // Path.GetFileName keeps only the part after the last folder separator.
                result.Add(new ZoneSourceItem
                {
                    DisplayName = "[Модель] " + Path.GetFileName(fileName),
                    Kind = ZoneSourceKind.Model,
                    Index = i
                });
            }

            List<SelectionSet> sets = new List<SelectionSet>();
            // Sets inside folders are included; the folders themselves are not listed.
            CollectSelectionSets(document.SelectionSets.RootItem.Children, sets);

            for (int i = 0; i < sets.Count; i++)
            {
                result.Add(new ZoneSourceItem
                {
                    DisplayName = "[Набор] " + sets[i].DisplayName,
                    Kind = ZoneSourceKind.SelectionSet,
                    Index = i
                });
            }

            return result;
        }

        /// Собрать зоны из источника.
        public static List<ZoneDefinition> Build(
            Document document, ZoneSourceItem source)
        {
            List<ZoneDefinition> zones = new List<ZoneDefinition>();

            if (document == null || source == null)
                return zones;

            // An out-of-range Index, or a set with neither explicit items nor a search, yields no
            // roots and so no zones.
            IEnumerable<ModelItem> roots = GetRoots(document, source);

            foreach (ModelItem root in roots)
            {
                foreach (ModelItem zoneItem in ExpandZoneItems(root))
                {
                    // Items without a bounding box are skipped.
                    BoundingBox3D box = zoneItem.BoundingBox();

                    if (box == null)
                        continue;

                    zones.Add(new ZoneDefinition
                    {
                        Name = GetZoneName(zoneItem),

                        MinX = box.Min.X,
                        MinY = box.Min.Y,
                        MinZ = box.Min.Z,
                        MaxX = box.Max.X,
                        MaxY = box.Max.Y,
                        MaxZ = box.Max.Z
                    });
                }
            }

            return zones;
        }

        /// Найти зону, в которую попала точка.
        public static ZoneDefinition Find(IList<ZoneDefinition> zones, Point3D point)
        {
            if (point == null)
                return null;

            return Find(zones, point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Returns null when no zone contains the point. Among several, the tightest wins, and ties
        /// keep the earlier zone because IsTighter needs a strictly smaller volume. Example: a
        /// point inside a 0-volume slab and inside zones of volume 100 and 40 gets the 40 one.
        /// </summary>
        public static ZoneDefinition Find(
            IList<ZoneDefinition> zones,
            double x, double y, double z)
        {
            if (zones == null)
                return null;

            ZoneDefinition best = null;

            foreach (ZoneDefinition zone in zones)
            {
                if (!zone.Contains(x, y, z, Tolerance))
                    continue;

                if (best == null || IsTighter(zone, best))
                    best = zone;
            }

            return best;
        }


        //лучше та, что теснее; зона с объёмом предпочтительнее плоской
        private static bool IsTighter(ZoneDefinition candidate, ZoneDefinition current)
        {
            // A box with volume beats a flat one whatever its size; between two of the same kind
            // the smaller volume wins.
            bool candidateFlat = candidate.Volume <= 0;
            bool currentFlat = current.Volume <= 0;

            if (candidateFlat != currentFlat)
                return !candidateFlat;

            return candidate.Volume < current.Volume;
        }

        /// Собрать корни выбранной модели или набора.
        private static IEnumerable<ModelItem> GetRoots(
            Document document, ZoneSourceItem source)
        {
            if (source.Kind == ZoneSourceKind.Model)
            {
                if (source.Index < 0 || source.Index >= document.Models.Count)
                    return Enumerable.Empty<ModelItem>();

                return new[] { document.Models[source.Index].RootItem };
            }

            List<SelectionSet> sets = new List<SelectionSet>();
            CollectSelectionSets(document.SelectionSets.RootItem.Children, sets);

            if (source.Index < 0 || source.Index >= sets.Count)
                return Enumerable.Empty<ModelItem>();

            SelectionSet set = sets[source.Index];

            // Explicit items take precedence over a search when a set has both.
            if (set.HasExplicitModelItems)
                return set.ExplicitModelItems.ToList();

            // The search runs against the document at call time, so Build reflects the model's
            // current contents.
            if (set.HasSearch)
                return set.Search.FindAll(document, false).ToList();

            return Enumerable.Empty<ModelItem>();
        }

        //Корень на деле не зона, а группа: зонами считаются составные элементы
        private static IEnumerable<ModelItem> ExpandZoneItems(ModelItem root)
        {
            if (root == null)
                return Enumerable.Empty<ModelItem>();

            // DescendantsAndSelf includes the root, and nested composites are all kept, so an
            // outer composite and each one inside it become separate zones.
            List<ModelItem> composites = root.DescendantsAndSelf
                .Where(i => i.IsComposite)
                .ToList();

            if (composites.Count > 0)
                return composites;

            //составных нет: берём элементы с геометрией
            List<ModelItem> geometry = root.DescendantsAndSelf
                .Where(i => i.HasGeometry)
                .ToList();

            if (geometry.Count > 0)
                return geometry;

            // With neither composites nor geometry, the root itself is the only zone candidate.
            return new[] { root };
        }

        private static string GetZoneName(ModelItem item)
        {
            // An empty name falls back to the parent's name, then to a fixed placeholder.
            string name = item.DisplayName;

            if (string.IsNullOrEmpty(name))
                name = item.Parent?.DisplayName;

            if (string.IsNullOrEmpty(name))
                name = "Зона без имени";

            return name;
        }

        private static void CollectSelectionSets(
            SavedItemCollection items, List<SelectionSet> found)
        {
            // Walks depth-first in tree order; items that are neither sets nor folders are
            // ignored.
            foreach (SavedItem item in items)
            {
                if (item is SelectionSet set)
                {
                    found.Add(set);
                    continue;
                }

                if (item is FolderItem folder)
                    CollectSelectionSets(folder.Children, found);
            }
        }
    }
}
