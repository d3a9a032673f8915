using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Navisworks.Api;
using Bcf.Core.Clash;
using Bcf.Core.Conversion;

namespace LorroFen.Services.Bcf
{
    /// <summary>
    /// Разбирает идентификатор объекта из <see cref="ModelItem"/>.
    /// 
    /// Порядок: IFC GUID из свойств → IFC GUID из Revit UniqueId →
    /// IFC GUID из InstanceGuid. Отдельно ищется ElementId по известным
    /// категориям и свойствам.
    /// 
    /// Кандидат сначала определяется формой значения, и только потом —
    /// именем категории или свойства для приоритета.
    /// </summary>
    internal static class ElementIdResolver
    {
        /// <summary>
        /// Сколько уровней дерева (сам элемент и его предки) просматривается
        /// при поиске свойств.
        /// </summary>
        private const int MaxAncestorDepth = 4;

        /// <summary>
        /// Места, где ищется ElementId, в порядке приоритета. Canonical —
        /// сравнение по системному имени, иначе по отображаемому.
        /// </summary>
        private static readonly (string Category, string Property, bool Canonical)[] ElementIdLocations =
        {
            ("LcRevitId", "LcOaNat64AttributeValue", true),
            ("LcRevitData_Element", "LcRevitPropertyElementId", true),
            ("ID объекта", "Значение", false),
            ("Element", "Id", false),
            ("Element", "Element ID", false),
        };

        /// <summary>
        /// "GUID" appears in both hint lists, so a property named just GUID gets priority in both
        /// searches; the value's shape still decides whether it is a candidate.
        /// </summary>
        private static readonly string[] IfcHints = { "IFC", "GLOBALID", "GUID" };
        private static readonly string[] UniqueIdHints = { "UNIQUE", "UNIQUEID", "GUID" };

        /// <summary>
        /// Извлекает идентификатор объекта.
        /// Возвращает пустой <see cref="ClashElementInfo"/> для null —
        /// вызывающий код проверяет <see cref="ClashElementInfo.Origin"/>.
        /// </summary>
        public static ClashElementInfo Resolve(ModelItem item)
        {
            ClashElementInfo info = new ClashElementInfo();
            if (item == null)
            {
                return info;
            }

            info.ModelFileName = ModelFileName(item);
            info.Path = TreePath(item);

            string elementSource;
            // ElementId is filled in on every return path below, independent of which GUID source
            // wins.
            info.ElementId = FindElementId(item, out elementSource);
            info.ElementIdSource = elementSource;

            // Порядок проверки — формой значения, а не категорией: категория
            // лишь подсказка приоритета.
            string ifc = FindByShape(item, IsIfcGuidValue, IfcHints);
            // An IFC GUID found in the properties beats any conversion, since it needs no
            // derivation.
            if (ifc != null)
            {
                info.IfcGuid = ifc;
                info.Origin = ElementIdOrigin.IfcGuidFromNative;
                return info;
            }

            string uniqueId = FindByShape(item, IfcGuidConverter.IsRevitUniqueId, UniqueIdHints);
            if (uniqueId != null)
            {
                // Сбой разбора — не повод останавливаться: следующий
                // кандидат ещё может быть годным.
                try
                {
                    info.IfcGuid = IfcGuidConverter.RevitUniqueIdToIfcGuid(uniqueId);
                    info.Origin = ElementIdOrigin.IfcGuidFromUniqueId;
                    return info;
                }
                catch (Exception ex)
                {
                    PluginLogger.LogError("ElementIdResolver.UniqueId", ex);
                }
            }

            // InstanceGuid — запасной путь.
            try
            {
                // An empty InstanceGuid means there is none, so Origin drops to None instead of
                // encoding zeros.
                if (item.InstanceGuid != Guid.Empty)
                {
                    info.IfcGuid = IfcGuidConverter.ToIfcGuid(item.InstanceGuid);
                    info.Origin = ElementIdOrigin.IfcGuidFromInstanceGuid;
                    return info;
                }
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("ElementIdResolver.InstanceGuid", ex);
            }

            info.Origin = ElementIdOrigin.None;
            return info;
        }

        /// <summary>
        /// Ищет у элемента и его предков значение свойства нужной формы.
        /// Значение, у которого имя категории или свойства содержит
        /// подсказку, возвращается сразу; иначе — первое найденное.
        /// </summary>
        private static string FindByShape(
            ModelItem item,
            Func<string, bool> hasShape,
            string[] nameHints)
        {
            string fallback = null;

            ModelItem current = item;
            // Depth 0 is the item itself; with MaxAncestorDepth 4 at most the item and three
            // ancestors are read.
            for (int depth = 0; current != null && depth < MaxAncestorDepth; depth++, current = current.Parent)
            {
                // Сбой на одном уровне не обрывает поиск по остальным.
                PropertyCategoryCollection categories;
                try
                {
                    categories = current.PropertyCategories;
                }
                catch (Exception ex)
                {
                    PluginLogger.LogError("ElementIdResolver.PropertyCategories", ex);
                    continue;
                }

                foreach (PropertyCategory category in categories)
                {
                    foreach (DataProperty property in category.Properties)
                    {
                        string value = SafeValue(property);
                        if (value == null || !hasShape(value))
                        {
                            continue;
                        }
                        // A hinted match anywhere returns at once, even from a higher ancestor
                        // than the unhinted fallback; the fallback keeps the first value in walk
                        // order, nearest level first.
                        if (MatchesHint(category, property, nameHints))
                        {
                            return value;
                        }
                        if (fallback == null)
                        {
                            fallback = value;
                        }
                    }
                }
            }

            return fallback;
        }

        /// <summary>
        /// Проверяет, содержит ли системное или отображаемое имя категории
        /// либо свойства одну из подсказок.
        /// </summary>
        private static bool MatchesHint(PropertyCategory category, DataProperty property, string[] hints)
        {
            foreach (string hint in hints)
            {
                if (Contains(category.Name, hint)
                    || Contains(category.DisplayName, hint)
                    || Contains(property.Name, hint)
                    || Contains(property.DisplayName, hint))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Contains(string value, string hint)
        {
            return !string.IsNullOrEmpty(value)
                && value.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsIfcGuidValue(string value)
        {
            return IfcGuidConverter.IsValidIfcGuid(value);
        }

        private static string SafeValue(DataProperty property)
        {
            try
            {
                // Any failure to read or format the value counts as no value, so one bad property
                // does not abort the search.
                return property.Value.ToDisplayString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ищет ElementId по списку известных мест у элемента и его предков.
        /// В sourceInfo возвращается источник в виде «категория/свойство@глубина».
        /// </summary>
        private static string FindElementId(ModelItem item, out string sourceInfo)
        {
            sourceInfo = null;

            foreach (var location in ElementIdLocations)
            {
                string category = location.Category;
                string property = location.Property;

                ModelItem current = item;
                // For each location the whole ancestor chain is tried before the next location, so
                // a higher-priority location on an ancestor beats a lower one on the item itself.
                for (int depth = 0; current != null && depth < MaxAncestorDepth; depth++, current = current.Parent)
                {
                    try
                    {
                        PropertyCategory found = location.Canonical
                            ? current.PropertyCategories.FindCategoryByName(category)
                            : current.PropertyCategories.FindCategoryByDisplayName(category);
                        if (found == null)
                        {
                            continue;
                        }
                        DataProperty prop = location.Canonical
                            ? found.Properties.FindPropertyByName(property)
                            : found.Properties.FindPropertyByDisplayName(property);
                        if (prop == null)
                        {
                            continue;
                        }
                        string value = SafeValue(prop);
                        if (string.IsNullOrWhiteSpace(value))
                        {
                            continue;
                        }
                        // For example "LcRevitId/LcOaNat64AttributeValue@1" means the value came
                        // from the item's parent.
                        sourceInfo = category + "/" + property + "@" + depth.ToString(CultureInfo.InvariantCulture);
                        return value;
                    }
                    catch (Exception ex)
                    {
                        PluginLogger.LogError("ElementIdResolver.FindElementId", ex);
                        continue;
                    }
                }
            }

            return null;
        }

        private static string ModelFileName(ModelItem item)
        {
            try
            {
                string fileName = item.Model?.FileName;
                // With no file name, the root item's display name is used instead; any exception
                // gives null instead of failing the resolve.
                return string.IsNullOrEmpty(fileName) ? item.Model?.RootItem?.DisplayName : System.IO.Path.GetFileName(fileName);
            }
            catch
            {
                return null;
            }
        }

        private static string TreePath(ModelItem item)
        {
            var chain = new List<string>();
            ModelItem current = item;
            // Не больше 12 уровней пути.
            while (current != null && chain.Count < 12)
            {
                // Nodes with blank names are skipped but still count toward the walk, not toward
                // the 12-name limit.
                if (!string.IsNullOrWhiteSpace(current.DisplayName))
                {
                    chain.Add(current.DisplayName);
                }
                current = current.Parent;
            }
            // The walk runs leaf to root, so the chain is reversed to read root first, e.g.
            // "model.nwd > Level 1 > Wall".
            chain.Reverse();

            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < chain.Count; i++)
            {
                if (i > 0) sb.Append(" > ");
                sb.Append(chain[i]);
            }
            return sb.ToString();
        }
    }
}
