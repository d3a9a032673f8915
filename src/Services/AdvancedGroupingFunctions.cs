using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

namespace LorroFen.Services
{
    // Признак расширенной группировки; подписи показываются в выпадающих списках.
    public enum GroupingMode
    {
        [Description("Нет")]
        None,
        [Description("Пересечение осей")]
        GridIntersection,
        [Description("Уровень")]
        Level,
        [Description("Зона")]
        Zone
    }

    public class GroupingOptions
    {
        public GroupingMode Mode { get; set; }
        /// <summary>Второй признак («затем по»); None — без него.</summary>
        public GroupingMode SubMode { get; set; }
        public bool KeepExistingGroups { get; set; }
        public bool MergeIntoExistingGroups { get; set; }
        public bool KeepSingleClashGroups { get; set; }
        /// <summary>Зоны для режима Zone (ZoneCatalog.Build).</summary>
        public List<ZoneDefinition> Zones { get; set; }
        public GroupNameOptions Naming { get; set; }
    }

    /// <summary>
    /// Группировка коллизий проверки по пересечению осей, уровню или зоне и разгруппировка.
    /// Правка идёт через TestsData активного документа, как в ClashGrouperService.
    /// </summary>
    public static class AdvancedGroupingFunctions
    {
        private const string OutsideZones = "Вне зон";
        private const string Undefined = "Не определено";

        public static void GroupClashes(ClashTest test, GroupingOptions options)
        {
            if (options.Mode == GroupingMode.None)
                return;

            Document document = Application.ActiveDocument;
            var data = document.GetClash().TestsData;
            GroupNameOptions naming = options.Naming ?? new GroupNameOptions();

            if (!options.KeepExistingGroups)
                UnGroupClashes(test);

            // Only loose New and Active results are grouped; results inside a kept group stay there.
            var names = new Dictionary<Guid, string>();
            foreach (SavedItem child in test.Children)
            {
                if (child is ClashResult result &&
                    (result.Status == ClashResultStatus.New || result.Status == ClashResultStatus.Active))
                {
                    string first = Key(document, result, options.Mode, options.Zones);
                    names[result.Guid] = options.SubMode == GroupingMode.None
                        ? naming.Compose(string.Empty, first)
                        : naming.Compose(first, Key(document, result, options.SubMode, options.Zones));
                }
            }

            // An existing group of the same name takes the results when merging; the first of equal names wins.
            var groups = new Dictionary<string, ClashResultGroup>();
            if (options.MergeIntoExistingGroups)
            {
                foreach (ClashResultGroup existing in test.Children.OfType<ClashResultGroup>())
                {
                    if (!groups.ContainsKey(existing.DisplayName))
                        groups[existing.DisplayName] = existing;
                }
            }

            // A new group is made for a name only when it is not merged and, unless single-clash
            // groups are kept, holds at least two results; otherwise the result stays loose.
            foreach (var name in names.Values.GroupBy(n => n).OrderBy(g => g.Key))
            {
                if (groups.ContainsKey(name.Key) || (!options.KeepSingleClashGroups && name.Count() < 2))
                    continue;

                // TestsAddCopy stores a copy, so the live group is the test's last child.
                data.TestsAddCopy(test, new ClashResultGroup { DisplayName = name.Key });
                groups[name.Key] = (ClashResultGroup)test.Children.Last();
            }

            for (int i = test.Children.Count - 1; i >= 0; i--)
            {
                if (test.Children[i] is ClashResult result &&
                    names.TryGetValue(result.Guid, out string name) &&
                    groups.TryGetValue(name, out ClashResultGroup group))
                {
                    data.TestsMove(test, i, group, group.Children.Count);
                }
            }
        }

        /// <summary>
        /// Moves every result of the test's groups to its top level, in order, and removes the groups.
        /// </summary>
        public static void UnGroupClashes(ClashTest test)
        {
            var data = Application.ActiveDocument.GetClash().TestsData;
            foreach (ClashResultGroup group in test.Children.OfType<ClashResultGroup>().ToList())
            {
                while (group.Children.Count > 0)
                    data.TestsMove(group, 0, test, test.Children.Count);
                data.TestsRemove(test, group);
            }
        }

        // Ключ результата по признаку: ближайшее пересечение осей к центру коллизии, его уровень или зона.
        private static string Key(Document document, ClashResult result, GroupingMode mode, List<ZoneDefinition> zones)
        {
            if (mode == GroupingMode.Zone)
                return ZoneCatalog.Find(zones, result.Center)?.Name ?? OutsideZones;

            var intersection = document.Grids.ActiveSystem?.ClosestIntersection(result.Center);
            string key = mode == GroupingMode.GridIntersection
                ? intersection?.DisplayName
                : intersection?.Level?.DisplayName;
            return string.IsNullOrEmpty(key) ? Undefined : key;
        }
    }
}
