/*
 * Items bound to the BCF export dialog's lists. The ObservableObject subclasses are partial
 * because the CommunityToolkit.Mvvm source generator turns each [ObservableProperty] field into a
 * public property that raises change notifications, so check boxes and pickers bound to it stay in
 * sync. The immutable choice items pair a Bcf.Core value (a BCF version, snapshot mode, update
 * mode, isolation or grouping mode) or a vocabulary string with a caption. They override ToString
 * to return that caption, so a combo box without an item template still shows readable text.
 * BcfStatusMappingItem connects one Navisworks status to a chosen vocabulary entry drawn from its
 * Options.
 */
using System.Collections.ObjectModel;
using Bcf.Core;
using Bcf.Core.Clash;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.Models
{
    /// <summary>Тест Clash Detective, видимый выбору экспорта BCF.</summary>
    public partial class BcfTestItem : ObservableObject
    {
        /// <summary>
        /// Id, DisplayName and ClashCount are plain auto-properties. Changing them after binding
        /// does not refresh the view; only IsSelected notifies.
        /// </summary>
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public int ClashCount { get; set; }

        /// <summary>
        /// The generator emits IsSelected from this field. Code should set IsSelected rather than
        /// _isSelected, because writing the field directly raises no notification and a bound check
        /// box would show a stale state.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected;
    }

    /// <summary>Сохранённый вид Navisworks (Saved Viewpoint) для включения в BCF как вид без коллизии.</summary>
    public partial class BcfViewpointItem : ObservableObject
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string FolderPath { get; set; }
        public int CommentCount { get; set; }
        public bool HasVisibilityOverrides { get; set; }

        /// <summary>Подпись для списка.</summary>
        public string Details { get; set; }

        [ObservableProperty]
        private bool _isSelected;
    }

    /// <summary>Состояние жизненного цикла, видимое выбору экспорта BCF.</summary>
    public partial class BcfClashStatusItem : ObservableObject
    {
        public string Status { get; set; }
        public string DisplayName { get; set; }

        [ObservableProperty]
        private bool _isSelected;
    }

    /// <summary>Отдельная метка из набора меток экспорта.</summary>
    public partial class BcfLabelItem : ObservableObject
    {
        /// <summary>
        /// Value is the label stored in the export, while DisplayName is only the caption shown in
        /// the list.
        /// </summary>
        public string Value { get; set; }
        public string DisplayName { get; set; }

        /// <summary>Группа атрибута.</summary>
        public string Group { get; set; }

        [ObservableProperty]
        private bool _isSelected;
    }

    /// <summary>Элемент закрытого словаря статусов BCF, выбираемый в сопоставлении.</summary>
    public class BcfVocabularyItem
    {
        /// <summary>
        /// Both values are fixed at construction, because the properties are get-only.
        /// </summary>
        public BcfVocabularyItem(string value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public string Value { get; }
        public string DisplayName { get; }

        /// <summary>
        /// When no item template is set, list and combo box controls show this caption.
        /// </summary>
        public override string ToString() => DisplayName;
    }

    /// <summary>Строка сопоставления статуса Navisworks -> топик статуса BCF.</summary>
    public partial class BcfStatusMappingItem : ObservableObject
    {
        /// <summary>
        /// Target is null until a choice is made. The generated Target property notifies on change,
        /// so the mapping row updates when the user picks from Options.
        /// </summary>
        [ObservableProperty]
        private BcfVocabularyItem? _target;
        public string NavisworksStatus { get; set; }
        public string DisplayName { get; set; }
        public string Hint { get; set; }
        /// <summary>
        /// Options supplies the choices offered for Target. Nothing in this class checks that
        /// Target is one of them.
        /// </summary>
        public ObservableCollection<BcfVocabularyItem> Options { get; set; }
    }

    /// <summary>Элемент списка выбора версии BCF.</summary>
    public class BcfVersionItem
    {
        public BcfVersionItem(BcfVersion version, string displayName)
        {
            Version = version;
            DisplayName = displayName;
        }

        public BcfVersion Version { get; }
        public string DisplayName { get; }

        public override string ToString() => DisplayName;
    }

    /// <summary>Элемент списка выбора режима снимка вида.</summary>
    public class BcfSnapshotModeItem
    {
        /// <summary>
        /// Hint is extra explanatory text shown next to the choice. The same pattern is used by the
        /// update mode and grouping items.
        /// </summary>
        public BcfSnapshotModeItem(SnapshotMode mode, string displayName, string hint)
        {
            Mode = mode;
            DisplayName = displayName;
            Hint = hint;
        }

        public SnapshotMode Mode { get; }
        public string DisplayName { get; }
        public string Hint { get; }

        public override string ToString() => DisplayName;
    }

    /// <summary>Элемент списка выбора режима обновления BCF.</summary>
    public class BcfUpdateModeItem
    {
        public BcfUpdateModeItem(BcfUpdateMode mode, string displayName, string hint)
        {
            Mode = mode;
            DisplayName = displayName;
            Hint = hint;
        }

        public BcfUpdateMode Mode { get; }
        public string DisplayName { get; }
        public string Hint { get; }

        public override string ToString() => DisplayName;
    }

    /// <summary>Элемент выбора изоляции снимка.</summary>
    public class BcfIsolationItem
    {
        public BcfIsolationItem(SnapshotIsolation isolation, string displayName)
        {
            Isolation = isolation;
            DisplayName = displayName;
        }

        public SnapshotIsolation Isolation { get; }
        public string DisplayName { get; }

        public override string ToString() => DisplayName;
    }

    /// <summary>Элемент выбора группировки.</summary>
    public class BcfGroupingItem
    {
        public BcfGroupingItem(ClashGroupingMode mode, string displayName, string hint)
        {
            Mode = mode;
            DisplayName = displayName;
            Hint = hint;
        }

        public ClashGroupingMode Mode { get; }
        public string DisplayName { get; }
        public string Hint { get; }

        public override string ToString() => DisplayName;
    }
}
