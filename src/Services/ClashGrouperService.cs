/*
 * Works with Navisworks clash tests: it lists them with a summary of each selection, offers
 * grouping properties, and regroups results by a property value. The property list combines fixed
 * Revit and Navisworks entries with properties found on a small sample of clash results.
 * GroupClashes finds tests by the TestIndex that GetClashTests recorded, so the test list must not
 * change between the two calls. For each chosen test it first builds a result-to-group-name map,
 * then flattens the existing groups, creates one group per name and moves the matching results
 * into it. Only New and Active results are grouped; the rest stay at the top level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using LorroFen.Models;

namespace LorroFen.Services
{
    public class ClashGrouperService
    {
        /// <summary>
        /// TestIndex is the position among all entries in Tests, including ones that are not
        /// ClashTest, so GroupClashes can index Tests with it directly.
        /// </summary>
        public List<ClashTestItem> GetClashTests(Document document)
        {
            var list = new List<ClashTestItem>();
            var tests = document.GetClash().TestsData.Tests;

            for (int i = 0; i < tests.Count; i++)
            {
                if (tests[i] is ClashTest clashTest)
                {
                    string selA = GetSelectedItem(clashTest.SelectionA);
                    string selB = GetSelectedItem(clashTest.SelectionB);

                    list.Add(new ClashTestItem
                    {
                        DisplayName = clashTest.DisplayName,
                        TestIndex = i,
                        IsSelected = false,
                        SelectionAName = selA,
                        SelectionBName = selB
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Builds a readable label for one side of a test. It shows selection-set names if there
        /// are any, otherwise the display names of explicitly selected items, otherwise a "nothing
        /// selected" message.
        /// </summary>
        private string GetSelectedItem(ClashSelection selection)
        {
            string selectionName = "";

            if (selection.Selection.HasSelectionSources)
            {
                // Only the first source's text is used, with the selection-set tree prefix
                // removed.
                selectionName = selection.Selection.SelectionSources.FirstOrDefault()?.ToString() ?? "";

                // Убираем лишнюю часть из пути набора, чтобы не путался пользователь.
                if (selectionName.Contains("lcop_selection_set_tree\\"))
                    selectionName = selectionName.Replace("lcop_selection_set_tree\\", "");

                    // This check runs whether or not the prefix was removed. With two or more
                    // sources, only the first is named and a suffix says there are more.
                    if (selection.Selection.SelectionSources.Count > 1)
                    selectionName += " (and other selection sets)";
            }
            else if (selection.Selection.GetSelectedItems().Count == 0)
            {
                selectionName = "No item have been selected.";
            }
            else if (selection.Selection.GetSelectedItems().Count == 1)
            {
                selectionName = selection.Selection.GetSelectedItems().FirstOrDefault()?.DisplayName ?? "";
            }
            else
            {
                // Two or more items are joined with "; " in selection order. For example, items A,
                // B and C give "A; B; C".
                selectionName = selection.Selection.GetSelectedItems().FirstOrDefault()?.DisplayName ?? "";
                foreach (var item in selection.Selection.GetSelectedItems().Skip(1))
                {
                    selectionName += "; " + item.DisplayName;
                }
            }

            return selectionName;
        }

        /// <summary>
        /// Options are keyed by "category::property" using internal names, which removes
        /// duplicates. The fixed options are added first, and scanned properties are added only for
        /// keys not already present, so the fixed display names are kept. The result is sorted by
        /// display name.
        /// </summary>
        public List<GroupByOption> GetGroupByOptions(Document document)
        {
            var dict = new Dictionary<string, GroupByOption>();

            // Standard
            AddOption(dict, "LcRevitData_Element", "LcRevitPropertyElementCategory", "[Revit] Категория элемента");
            AddOption(dict, "LcRevitData_Element", "LcRevitPropertyElementLevel", "[Revit] Уровень");
            AddOption(dict, "LcRevitData_Element", "LcRevitPropertyElementWorkset", "[Revit] Рабочий набор");
            AddOption(dict, "LcRevitData_Element", "LcRevitPropertyElementName", "[Revit] Тип элемента");
            AddOption(dict, "LcOaNode", "LcOaSceneBaseClassUserName", "[Navisworks] Имя слоя");
            AddOption(dict, "Item", "Source File", "[Свойства] Файл источника");

            // Custom properties
            try
            {
                // The scan is inside a catch-all, so any API failure still returns the fixed
                // options plus whatever was collected before the error.
                var tests = document.GetClash().TestsData.Tests;
                int checkedCount = 0;
                foreach (var t in tests)
                {
                    if (t is ClashTest ct)
                    {
                        // Collects results at the top level and one group level down. Groups
                        // nested deeper are not scanned.
                        var results = new List<ClashResult>();
                        foreach (var child in ct.Children)
                        {
                            if (child is ClashResult res)
                                results.Add(res);
                            else if (child is ClashResultGroup grp)
                            {
                                foreach (var gChild in grp.Children)
                                    if (gChild is ClashResult res2)
                                        results.Add(res2);
                            }
                        }

                        foreach (var result in results)
                        {
                            if (result.CompositeItem1 != null)
                            {
                                ModelItem curr = result.CompositeItem1;
                                // Walking up through Parent also picks up properties that exist
                                // only on ancestors of the clashing item.
                                while (curr != null)
                                {
                                    foreach (PropertyCategory cat in curr.PropertyCategories)
                                    {
                                        foreach (DataProperty prop in cat.Properties)
                                        {
                                            string key = cat.Name + "::" + prop.Name;
                                            if (!dict.ContainsKey(key))
                                            {
                                                dict[key] = new GroupByOption
                                                {
                                                    DisplayName = "[" + cat.DisplayName + "] " + prop.DisplayName,
                                                    CategoryName = cat.Name,
                                                    PropertyName = prop.Name
                                                };
                                            }
                                        }
                                    }
                                    curr = curr.Parent;
                                }

                                checkedCount++;
                                // checkedCount counts results with a non-null first item across
                                // all tests. The 11th such result brings it to 11, which ends this
                                // loop, and the check below then ends the loop over tests.
                                if (checkedCount > 10) break;
                            }
                        }
                        if (checkedCount > 10) break;
                    }
                }
            }
            catch { }

            return dict.Values.OrderBy(x => x.DisplayName).ToList();
        }

        private void AddOption(Dictionary<string, GroupByOption> dict, string catName, string propName, string displayName)
        {
            // Uses the indexer rather than Add, so a repeated key replaces the earlier option.
            dict[catName + "::" + propName] = new GroupByOption
            {
                DisplayName = displayName,
                CategoryName = catName,
                PropertyName = propName
            };
        }

        public void GroupClashes(Document document, List<ClashTestItem> selectedTests, GroupByOption groupByOption, GroupNameOptions naming = null)
        {
            // With no naming options, a default GroupNameOptions instance is used.
            naming = naming ?? new GroupNameOptions();
            var clashTests = document.GetClash().TestsData;

            foreach (var item in selectedTests)
            {
                // The `as` cast gives null for entries that are not clash tests, and those are
                // skipped.
                var originalTest = clashTests.Tests[item.TestIndex] as ClashTest;
                if (originalTest == null) continue;

                var guidToGroupName = BuildGroupingMap(originalTest, groupByOption, naming);
                // The map is built before anything changes. A test with no New or Active results
                // is left completely untouched, including its old groups.
                if (guidToGroupName.Count == 0) continue;

                // Удаление старых групп
                for (int i = originalTest.Children.Count - 1; i >= 0; i--)
                {
                    // Runs backwards because removing a group shifts later indices. Each group's
                    // children are appended to the end of the test, after index i, so the indices
                    // still to be visited do not change.
                    if (originalTest.Children[i] is ClashResultGroup oldGroup)
                    {
                        for (int j = oldGroup.Children.Count - 1; j >= 0; j--)
                        {
                            // Moves the group's last child each time and appends it to the end of
                            // the test, so the group is empty when it is removed.
                            clashTests.TestsMove(oldGroup, j, originalTest, originalTest.Children.Count);
                        }
                        clashTests.TestsRemove(originalTest, oldGroup);
                    }
                }

                // Создание новых групп
                var groupNames = guidToGroupName.Values.Distinct().OrderBy(x => x).ToList();
                var groupDict = new Dictionary<string, ClashResultGroup>();

                foreach (var gName in groupNames)
                {
                    // TestsAddCopy inserts a copy, so the live group is read back as the test's
                    // last child and not taken from newGrp. Because groupNames is sorted, groups
                    // are created in name order.
                    var newGrp = new ClashResultGroup { DisplayName = gName };
                    clashTests.TestsAddCopy(originalTest, newGrp);
                    var addedGrp = originalTest.Children.Last() as ClashResultGroup;
                    groupDict[gName] = addedGrp;
                }

                // Перемещение
                for (int i = originalTest.Children.Count - 1; i >= 0; i--)
                {
                    // Runs backwards so each move does not shift the children still to be visited.
                    // New groups are skipped because they are not ClashResult, and results missing
                    // from the map stay at the top level.
                    if (originalTest.Children[i] is ClashResult cr && guidToGroupName.TryGetValue(cr.Guid, out string gName))
                    {
                        var dest = groupDict[gName];
                        // Each moved result is appended after the results already in its
                        // destination group.
                        clashTests.TestsMove(originalTest, i, dest, dest.Children.Count);
                    }
                }
            }
        }

        private Dictionary<Guid, string> BuildGroupingMap(ClashTest originalTest, GroupByOption groupByOption, GroupNameOptions naming)
        {
            var map = new Dictionary<Guid, string>();
            CollectResultGroupMapping(originalTest.Children, groupByOption, map, naming);
            return map;
        }

        private void CollectResultGroupMapping(SavedItemCollection children, GroupByOption groupByOption, Dictionary<Guid, string> guidToGroupName, GroupNameOptions naming)
        {
            foreach (var item in children)
            {
                if (item is ClashResultGroup resultGroup)
                {
                    CollectResultGroupMapping(resultGroup.Children, groupByOption, guidToGroupName, naming);
                }
                else if (item is ClashResult result)
                {
                    // Only New and Active results get a group; results with any other status are
                    // left out of the map.
                    if (result.Status == ClashResultStatus.New || result.Status == ClashResultStatus.Active)
                    {
                        // The first item is preferred. If it has no value for the property, the
                        // second item is used, and if that is also empty, a fixed "undefined"
                        // label is used.
                        string groupName = GetPropertyValue(result.CompositeItem1, groupByOption);
                        if (string.IsNullOrEmpty(groupName))
                        {
                            groupName = GetPropertyValue(result.CompositeItem2, groupByOption);
                            if (string.IsNullOrEmpty(groupName))
                                groupName = "Не определено";
                        }

                        // Results whose composed names are equal end up in the same group. A
                        // result seen twice keeps the last name assigned.
                        guidToGroupName[result.Guid] = naming.Compose(string.Empty, groupName);
                    }
                }
            }
        }

        /// <summary>
        /// Searches the item and then its ancestors, and returns the display string of the first
        /// matching property. The nearest level that has the property wins.
        /// </summary>
        private string GetPropertyValue(ModelItem modelItem, GroupByOption option)
        {
            if (modelItem == null) return null;
            
            ModelItem current = modelItem;
            while (current != null)
            {
                foreach (var cat in current.PropertyCategories)
                {
                    // The category and the property each match by internal name or by display
                    // name, so options built from either kind of name work.
                    if (cat.Name == option.CategoryName || cat.DisplayName == option.CategoryName)
                    {
                        foreach (var prop in cat.Properties)
                        {
                            if (prop.Name == option.PropertyName || prop.DisplayName == option.PropertyName)
                            {
                                return prop.Value.ToDisplayString();
                            }
                        }
                    }
                }
                current = current.Parent;
            }

            return null;
        }
    }
}
