/*
 * Tests ElementSearchViewModel and ElementSearchService on the default TestHost scene: searching
 * by IDs, selecting the hits, filtering by loaded model, parsing ID text and reporting which
 * property holds an ID.
 */
using System.Linq;
using LorroFen.Services;
using LorroFen.ViewModels;
using Xunit;

namespace LorroFen.Tests
{
    public class ElementSearchTests
    {
        [Fact]
        public void FindsShowsAndFiltersByModel()
        {
            var document = TestHost.Open();
            // Only 310001 and 420002 exist. 999999 finds nothing and "стена" is not a number, so
            // the status reports two.
            var viewModel = new ElementSearchViewModel(document) { IdInputText = "310001, 420002 999999 стена" };

            viewModel.SearchCommand.Execute(null);

            // Одно попадание на элемент, а не ещё одно на его тело «Solid» с унаследованным ID.
            Assert.Equal(new[] { "310001 Basic Wall 200", "420002 Pipe 50" }, viewModel.FoundElements.Select(f => f.Id + " " + f.DisplayName));
            Assert.Equal("Найдено: 2 элемент(ов)", viewModel.StatusText);

            viewModel.ShowCommand.Execute(null);
            Assert.Equal(new[] { "Basic Wall 200", "Pipe 50" }, document.CurrentSelection.SelectedItems.Select(i => i.DisplayName));

            // Turning off the MEP model drops 420002 from the next search.
            viewModel.LoadedModels.Single(m => m.DisplayName.EndsWith("MEP.nwc")).IsSelected = false;
            viewModel.SearchCommand.Execute(null);
            Assert.Equal(new long[] { 310001 }, viewModel.FoundElements.Select(f => f.Id));
            Assert.Equal("Найдено: 1 элемент(ов)", viewModel.StatusText);
        }

        [Fact]
        public void ParseIdsSplitsOnSeparatorsAndSkipsJunk()
        {
            // Input is split on commas, semicolons, tabs, line breaks and spaces. The repeated
            // 310001 appears once, at its first position. "ID", "12.5" and the 20-digit number,
            // which overflows a long, are skipped.
            Assert.Equal(new long[] { 310001, 310002, 420001, 42 },
                ElementSearchService.ParseIds("310001,310002;\t420001\r\n310001  ID 12.5 99999999999999999999 42"));
            Assert.Empty(ElementSearchService.ParseIds(null));
            Assert.Empty(ElementSearchService.ParseIds(" \n "));
        }

        [Fact]
        public void DiagnosisNamesWhereTheIdIsHeld()
        {
            var service = new ElementSearchService(TestHost.Open());

            // The report gives the item's path from the model file, plus the category and property
            // names with their internal names in brackets.
            string report = service.DiagnosePropertyLocation(420001);
            Assert.Contains("MEP.nwc > Level 1 > Duct 400x200", report);
            Assert.Contains("категория: ID объекта (LcRevitId)", report);
            Assert.Contains("свойство:  Значение (LcOaNat64AttributeValue)", report);
            Assert.Contains("Найдено свойств: 1.", report);

            Assert.Contains("Ни одно свойство не содержит значение 123.", service.DiagnosePropertyLocation(123));
        }
    }
}
