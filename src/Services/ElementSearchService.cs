using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.Navisworks.Api;
using LorroFen.Models;
using LorroFen.Services.Bcf;

namespace LorroFen.Services
{
    /// <summary>
    /// Поиск элементов по ElementId (Revit) во всех или выбранных моделях документа.
    /// ElementId читается там же, где его читает экспорт BCF (<see cref="ElementIdResolver"/>).
    /// </summary>
    public class ElementSearchService
    {
        private static readonly char[] Separators = { ' ', ',', ';', '\t', '\r', '\n' };

        private readonly Document _document;

        public ElementSearchService(Document document)
        {
            _document = document;
        }

        public List<SelectableModel> GetLoadedModels()
        {
            var models = new List<SelectableModel>();
            foreach (Model model in _document.Models)
                models.Add(new SelectableModel { DisplayName = ModelName(model), NavModel = model });
            return models;
        }

        /// <summary>
        /// Целые числа из текста, каждое один раз, в порядке ввода; прочие слова пропускаются.
        /// </summary>
        public static List<long> ParseIds(string text)
        {
            var ids = new List<long>();
            if (string.IsNullOrWhiteSpace(text))
                return ids;

            var seen = new HashSet<long>();
            foreach (string token in text.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) && seen.Add(id))
                    ids.Add(id);
            }
            return ids;
        }

        /// <param name="models">Модели для поиска; null — все модели документа.</param>
        public List<FoundElement> SearchByIds(List<long> ids, List<Model> models)
        {
            var wanted = new HashSet<long>(ids);
            var found = new List<FoundElement>();
            foreach (Model model in models ?? new List<Model>(_document.Models))
                Collect(model.RootItem, wanted, ModelName(model), found);
            return found;
        }

        /// <summary>
        /// Отчёт для окна диагностики: у каких элементов и в каких свойствах встречается значение
        /// <paramref name="id"/>.
        /// </summary>
        public string DiagnosePropertyLocation(long id)
        {
            string wanted = id.ToString(CultureInfo.InvariantCulture);
            var report = new StringBuilder();
            report.AppendLine("Поиск значения " + wanted + " во всех свойствах всех моделей.");
            report.AppendLine();

            int hits = 0;
            foreach (Model model in _document.Models)
            {
                foreach (ModelItem item in model.RootItem.DescendantsAndSelf)
                {
                    foreach (PropertyCategory category in item.PropertyCategories)
                    {
                        foreach (DataProperty property in category.Properties)
                        {
                            if (ValueOf(property) != wanted)
                                continue;

                            hits++;
                            report.AppendLine(ElementIdResolver.Resolve(item).Path);
                            report.AppendLine("    категория: " + category.DisplayName + " (" + category.Name + ")");
                            report.AppendLine("    свойство:  " + property.DisplayName + " (" + property.Name + ")");
                        }
                    }
                }
            }

            report.AppendLine(hits == 0
                ? "Ни одно свойство не содержит значение " + wanted + "."
                : "Найдено свойств: " + hits + ".");
            return report.ToString();
        }

        /// <summary>
        /// Walks the tree from the top; a matching item ends its branch, so the geometry children
        /// that inherit its ElementId are not found again.
        /// </summary>
        private static void Collect(ModelItem item, HashSet<long> wanted, string modelName, List<FoundElement> found)
        {
            if (item == null)
                return;

            string elementId = ElementIdResolver.Resolve(item).ElementId;
            if (long.TryParse(elementId, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) && wanted.Contains(id))
            {
                found.Add(new FoundElement { Id = id, DisplayName = item.DisplayName, ModelName = modelName, NavItem = item });
                return;
            }

            foreach (ModelItem child in item.Children)
                Collect(child, wanted, modelName, found);
        }

        // Имя модели: имя файла, иначе имя корневого элемента.
        private static string ModelName(Model model)
        {
            return string.IsNullOrEmpty(model.FileName) ? model.RootItem?.DisplayName : Path.GetFileName(model.FileName);
        }

        private static string ValueOf(DataProperty property)
        {
            try
            {
                return property.Value.ToDisplayString()?.Trim();
            }
            catch
            {
                return null;
            }
        }
    }
}
