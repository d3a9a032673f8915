using System;
using System.Collections.Generic;

namespace LorroFen.Services
{
    /// <summary>
    /// Как составить имя группы коллизий: обрезка значения по разделителю, текстовая метка и
    /// сегодняшняя дата. Новый объект оставляет значение как есть.
    /// </summary>
    public class GroupNameOptions
    {
        public bool TrimBySeparator { get; set; }
        public string Separator { get; set; } = "*";
        public bool UseDateLabel { get; set; }
        public bool UseTextLabel { get; set; }
        public string TextLabel { get; set; } = string.Empty;

        /// <summary>
        /// "prefix - value - label - date", each part only when there is one: for example
        /// Compose("Уровень 1", "Зона A*1") with trimming by "*" gives "Уровень 1 - Зона A".
        /// </summary>
        public string Compose(string prefix, string value)
        {
            value = value ?? string.Empty;
            // Only the value is cut; a value without the separator stays whole.
            int cut = TrimBySeparator && !string.IsNullOrEmpty(Separator) ? value.IndexOf(Separator, StringComparison.Ordinal) : -1;
            if (cut >= 0)
                value = value.Substring(0, cut).Trim();

            var parts = new List<string>();
            if (!string.IsNullOrEmpty(prefix))
                parts.Add(prefix);
            parts.Add(value);
            if (UseTextLabel && !string.IsNullOrWhiteSpace(TextLabel))
                parts.Add(TextLabel.Trim());
            if (UseDateLabel)
                parts.Add(DateTime.Today.ToString("dd.MM.yyyy"));
            return string.Join(" - ", parts);
        }
    }
}
