/*
 * Fixed BCF values with Russian interface labels. BcfValueList keeps the values in the given order
 * for selection, plus an ordinal value-to-label map. BcfLabelList adds a value-to-group map.
 * NavisworksStatusToBcf maps host statuses onto TopicStatuses values, and GetRussianLabel falls
 * back to the raw value.
 */
using System;
using System.Collections.Generic;

namespace Bcf.Core.Vocabulary
{
    // Значения полей топика BCF и их русские подписи для интерфейса.
    public static class BcfVocabulary
    {
        /// <summary>
        /// Each entry is { value, Russian label }.
        /// </summary>
        public static readonly BcfValueList TopicTypes = new BcfValueList(
            new[] { "Clash", "Коллизия" },
            new[] { "Issue", "Проблема" },
            new[] { "Request", "Запрос" },
            new[] { "Comment", "Комментарий" });

        public static readonly BcfValueList Priorities = new BcfValueList(
            new[] { "Critical", "Критический" },
            new[] { "Major", "Высокий" },
            new[] { "Normal", "Обычный" },
            new[] { "Minor", "Низкий" });

        public static readonly BcfValueList Stages = new BcfValueList(
            new[] { "Concept", "Концепция" },
            new[] { "Design", "Проектирование" },
            new[] { "Construction", "Строительство" },
            new[] { "AsBuilt", "Исполнительная документация" });

        public static readonly BcfValueList TopicStatuses = new BcfValueList(
            new[] { "Open", "Открыто" },
            new[] { "InProgress", "В работе" },
            new[] { "Resolved", "Решено" },
            new[] { "Closed", "Закрыто" },
            new[] { "Rejected", "Отклонено" });

        /// <summary>
        /// Each entry is { value, Russian label, group }.
        /// </summary>
        public static readonly BcfLabelList TopicLabels = new BcfLabelList(
            new[] { "Architecture", "Архитектура", "discipline" },
            new[] { "Structure", "Конструкции", "discipline" },
            new[] { "HVAC", "Отопление и вентиляция", "discipline" },
            new[] { "Plumbing", "Водоснабжение и канализация", "discipline" },
            new[] { "Electrical", "Электрика", "discipline" },
            new[] { "HardClash", "Пересечение", "nature" },
            new[] { "Clearance", "Недостаточный зазор", "nature" },
            new[] { "Duplicate", "Дубликат", "nature" },
            new[] { "ClashDetective", "Проверка коллизий", "source" },
            new[] { "Viewpoint", "Сохранённый вид", "source" });

        // Статус Clash Detective → статус топика; «Утверждённая» считается закрытой.
        public static readonly IReadOnlyDictionary<string, string> NavisworksStatusToBcf =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "New", "Open" },
                { "Active", "Open" },
                { "Reviewed", "InProgress" },
                { "Approved", "Closed" },
                { "Resolved", "Resolved" }
            };

        // Подпись значения, а без подписи — само значение.
        public static string GetRussianLabel(IReadOnlyDictionary<string, string> labels, string value)
        {
            string label;
            // Priorities.LabelsRu with "Major" gives "Высокий"; "Custom" returns "Custom"; null
            // returns null without a lookup.
            return value != null && labels.TryGetValue(value, out label) ? label : value;
        }
    }

    public class BcfValueList
    {
        /// <summary>
        /// Needs at least two items per entry. A repeated value appears twice in Selectable while
        /// its label map keeps the last label.
        /// </summary>
        public BcfValueList(params string[][] entries)
        {
            var values = new List<string>();
            var labels = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                values.Add(entry[0]);
                labels[entry[0]] = entry[1];
            }
            Selectable = values;
            LabelsRu = labels;
        }

        /// <summary>
        /// The lookups are ordinal and case-sensitive, so "open" does not match "Open".
        /// </summary>
        public IReadOnlyList<string> Selectable { get; }
        public IReadOnlyDictionary<string, string> LabelsRu { get; }
    }

    // Метки топика с группой: "discipline", "nature" или "source".
    public sealed class BcfLabelList : BcfValueList
    {
        public BcfLabelList(params string[][] entries) : base(entries)
        {
            var groups = new Dictionary<string, string>(StringComparer.Ordinal);
            // The base constructor has already walked these entries; here each entry needs a third
            // item, the group.
            foreach (var entry in entries) groups[entry[0]] = entry[2];
            Groups = groups;
        }

        public IReadOnlyDictionary<string, string> Groups { get; }
    }
}
