/*
 * Runs the grouping code on a clash test loaded from "zones.json" and reduces the result to a
 * sorted list of strings with Tree. Every scenario opens the file again, so groupings never carry
 * over between cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorroFen.Models;
using LorroFen.Services;
using Xunit;

namespace LorroFen.Tests
{
    public class ClashGroupingTests
    {
        [Fact]
        public void GroupsByLevelThenZoneAndUngroups()
        {
            var document = TestHost.Open("zones.json");
            // Single fails if the document lists no zone source with that exact display name, or
            // more than one.
            var zoneSource = ZoneCatalog.GetSources(document).Single(s => s.DisplayName == "[Модель] ZONES.nwc");
            var test = Test(document);

            // Level groups are split again by zone. KeepSingleClashGroups keeps "Level 2 - Зона B"
            // even though it holds only C3.
            AdvancedGroupingFunctions.GroupClashes(test, new GroupingOptions
            {
                Mode = GroupingMode.Level,
                SubMode = GroupingMode.Zone,
                KeepSingleClashGroups = true,
                Zones = ZoneCatalog.Build(document, zoneSource),
                Naming = new GroupNameOptions()
            });

            // Старая группа «Level 1» распущена; закрытая C6 не группируется.
            Assert.Equal(new[] { "C6", "Level 1 - Вне зон: C4", "Level 1 - Зона A: C1 C2 C5", "Level 2 - Зона B: C3" }, Tree(test));

            AdvancedGroupingFunctions.UnGroupClashes(test);
            Assert.Equal(new[] { "C1", "C2", "C3", "C4", "C5", "C6" }, Tree(test));
        }

        [Fact]
        public void GroupsByPropertyTrimmedWithTextLabel()
        {
            var document = TestHost.Open("zones.json");
            var service = new ClashGrouperService();
            var option = new GroupByOption { CategoryName = "LcRevitData_Element", PropertyName = "LcRevitPropertyElementCategory" };

            // Groups by the Revit category property. Trimming and the text label give names such
            // as "Стены - АР".
            service.GroupClashes(document, service.GetClashTests(document), option,
                new GroupNameOptions { TrimBySeparator = true, UseTextLabel = true, TextLabel = "АР" });

            Assert.Equal(new[] { "C6", "Перекрытия - АР: C3 C5", "Стены - АР: C1 C2 C4" }, Tree(Test(document)));
        }

        [Fact]
        public void KeepExistingMergeAndSingleClashOptionsChangeTheGroups()
        {
            // Уже сгруппированная C5 остаётся в своей «Level 1», рядом появляется вторая «Level 1».
            Assert.Equal(new[] { "C6", "Level 1: C1 C2 C4", "Level 1: C5", "Level 2: C3" },
                GroupByLevel(new GroupingOptions { KeepExistingGroups = true, KeepSingleClashGroups = true }));

            // Существующая группа с тем же именем принимает результаты.
            Assert.Equal(new[] { "C6", "Level 1: C1 C2 C4 C5", "Level 2: C3" },
                GroupByLevel(new GroupingOptions { KeepExistingGroups = true, MergeIntoExistingGroups = true, KeepSingleClashGroups = true }));

            // Одиночная C3 остаётся без группы.
            Assert.Equal(new[] { "C3", "C6", "Level 1: C1 C2 C4 C5" }, GroupByLevel(new GroupingOptions()));
        }

        private static List<string> GroupByLevel(GroupingOptions options)
        {
            var document = TestHost.Open("zones.json");
            options.Mode = GroupingMode.Level;
            AdvancedGroupingFunctions.GroupClashes(Test(document), options);
            return Tree(Test(document));
        }

        /// <summary>
        /// Assumes the document holds exactly one clash test; Single throws otherwise.
        /// </summary>
        private static ClashTest Test(Document document) => (ClashTest)document.GetClash().TestsData.Tests.Single();

        // Результаты верхнего уровня по имени и группы как «имя: результаты».
        private static List<string> Tree(ClashTest test) => test.Children
            .Select(c => c is ClashResultGroup g
                ? g.DisplayName + ": " + string.Join(" ", g.Children.Select(r => r.DisplayName).OrderBy(n => n))
                : c.DisplayName)
            .OrderBy(s => s, StringComparer.Ordinal)
            .ToList();
    }
}
