/*
 * Backs a dialog that groups clashes in a Navisworks document's clash tests, either through
 * ClashGrouperService with one group-by option or through AdvancedGroupingFunctions with a primary
 * and a secondary GroupingMode. The constructor loads the tests and options, builds both mode
 * lists from the GroupingMode enum, and removes modes the document cannot support. Ticking tests
 * drives which commands are enabled. OK and both advanced commands set DialogResultOk to true and
 * raise RequestClose only after they finish without an exception. Cancel raises RequestClose with
 * DialogResultOk false, and any error is shown in a message box while the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Models;
using LorroFen.Services;

namespace LorroFen.ViewModels
{
    public class ClashGrouperViewModel : ObservableObject
    {
        /// <summary>
        /// Zone sources with more bodies than this make the user confirm before grouping. For
        /// example, 501 bodies prompt, while 500 run without asking.
        /// </summary>
        private const int ZoneCountWarningThreshold = 500;

        /// <summary>
        /// Source of the clash tests, the grid system, the zone sources and the clash data that the
        /// advanced commands change.
        /// </summary>
        private readonly Document _document;
        private readonly ClashGrouperService _service;

        /// <summary>
        /// Raised after Cancel or after a command finishes. The host reads DialogResultOk to tell
        /// the two cases apart.
        /// </summary>
        public event EventHandler? RequestClose;
        public bool DialogResultOk { get; private set; } = false;

        #region Properties

        /// <summary>
        /// Filled once in the constructor. Which items are ticked decides what every command acts
        /// on and whether it can execute.
        /// </summary>
        public ObservableCollection<ClashTestItem> ClashTests { get; }
        public ObservableCollection<GroupByOption> GroupByOptions { get; }

        private GroupByOption? _selectedGroupByOption;
        public GroupByOption? SelectedGroupByOption
        {
            get => _selectedGroupByOption;
            set
            {
                // OkCommand is null while the constructor sets the first option, because the
                // command is created afterwards, so the null-conditional call is required. After
                // that, a change of option re-evaluates CanExecuteOk.
                if (SetProperty(ref _selectedGroupByOption, value))
                    OkCommand?.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Used only by the advanced commands, along with AdvancedGroupThenOptions.
        /// </summary>
        public ObservableCollection<GroupingModeItem> AdvancedGroupByOptions { get; }

        private GroupingModeItem? _advancedSelectedGroupBy;
        public GroupingModeItem? AdvancedSelectedGroupBy
        {
            get => _advancedSelectedGroupBy;
            set
            {
                // IsZoneModeSelected is computed from both advanced selections, so binding
                // consumers must be told each time either selection changes.
                if (SetProperty(ref _advancedSelectedGroupBy, value))
                    OnPropertyChanged(nameof(IsZoneModeSelected));
            }
        }

        public ObservableCollection<GroupingModeItem> AdvancedGroupThenOptions { get; }

        private GroupingModeItem? _advancedSelectedThenBy;
        public GroupingModeItem? AdvancedSelectedThenBy
        {
            get => _advancedSelectedThenBy;
            set
            {
                if (SetProperty(ref _advancedSelectedThenBy, value))
                    OnPropertyChanged(nameof(IsZoneModeSelected));
            }
        }

        #region Source: zones

        /// <summary>Возможные источники зон — модели и наборы выбора.</summary>
        public ObservableCollection<ZoneSourceItem> ZoneSources { get; }

        /// <summary>
        /// Defaults to the first catalog source, or null when the document has none.
        /// </summary>
        private ZoneSourceItem? _selectedZoneSource;
        /// <summary>Источник зон для группировки по зоне.</summary>
        public ZoneSourceItem? SelectedZoneSource
        {
            get => _selectedZoneSource;
            set => SetProperty(ref _selectedZoneSource, value);
        }

        /// <summary>Группировка по зоне выбрана в любом из двух режимов.</summary>
        public bool IsZoneModeSelected =>
            AdvancedSelectedGroupBy?.Mode == GroupingMode.Zone ||
            AdvancedSelectedThenBy?.Mode == GroupingMode.Zone;

        #endregion

        private bool _isAllSelected;
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                // The new value is pushed to every test only when it actually changes. Ticking
                // tests one by one sets the flag back without touching the tests (see the test
                // handlers in the constructor).
                if (SetProperty(ref _isAllSelected, value))
                    foreach (var t in ClashTests)
                        t.IsSelected = value;
            }
        }

        /// <summary>
        /// Only the advanced grouping path passes this and the two flags below through
        /// GroupingOptions. The standard OK path ignores them.
        /// </summary>
        private bool _keepExistingGroups;
        public bool KeepExistingGroups
        {
            get => _keepExistingGroups;
            set => SetProperty(ref _keepExistingGroups, value);
        }

        private bool _mergeIntoExistingGroups = true;
        /// <summary>Докладывать коллизии в уже имеющиеся по этому же правилу группы.</summary>
        public bool MergeIntoExistingGroups
        {
            get => _mergeIntoExistingGroups;
            set => SetProperty(ref _mergeIntoExistingGroups, value);
        }

        private bool _keepSingleClashGroups = true;
        public bool KeepSingleClashGroups
        {
            get => _keepSingleClashGroups;
            set => SetProperty(ref _keepSingleClashGroups, value);
        }

        /// <summary>
        /// TrimGroupNames and TrimSeparator, like the date and text label fields below, reach
        /// grouping only through BuildNamingOptions.
        /// </summary>
        private bool _trimGroupNames;
        public bool TrimGroupNames
        {
            get => _trimGroupNames;
            set => SetProperty(ref _trimGroupNames, value);
        }

        /// <summary>
        /// Default separator used when TrimGroupNames is on.
        /// </summary>
        private string _trimSeparator = "*";
        public string TrimSeparator
        {
            get => _trimSeparator;
            set => SetProperty(ref _trimSeparator, value);
        }

        private bool _useDateLabel;
        public bool UseDateLabel
        {
            get => _useDateLabel;
            set => SetProperty(ref _useDateLabel, value);
        }

        private bool _useTextLabel;
        public bool UseTextLabel
        {
            get => _useTextLabel;
            set => SetProperty(ref _useTextLabel, value);
        }

        private string _textLabel = string.Empty;
        public string TextLabel
        {
            get => _textLabel;
            set => SetProperty(ref _textLabel, value);
        }

        /// <summary>
        /// Creates a new GroupNameOptions from the current field values on every call. Both the
        /// standard path and each test in the advanced path get their own instance.
        /// </summary>
        private GroupNameOptions BuildNamingOptions() => new GroupNameOptions
        {
            TrimBySeparator = TrimGroupNames,
            Separator = TrimSeparator,
            UseDateLabel = UseDateLabel,
            UseTextLabel = UseTextLabel,
            TextLabel = TextLabel
        };

        public RelayCommand OkCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand AdvancedGroupCommand { get; }
        public RelayCommand AdvancedUngroupCommand { get; }

        #endregion

        /// <summary>
        /// Order matters here. The group-by selection is set before the commands exist, the
        /// advanced selections are set only after unsupported modes are removed, and the test
        /// handlers are attached last.
        /// </summary>
        public ClashGrouperViewModel(Document document, ClashGrouperService service)
        {
            // Both dependencies are required. A null argument throws before anything is loaded.
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _service = service ?? throw new ArgumentNullException(nameof(service));

            var tests = _service.GetClashTests(_document);
            ClashTests = new ObservableCollection<ClashTestItem>(tests);

            var options = _service.GetGroupByOptions(_document);
            GroupByOptions = new ObservableCollection<GroupByOption>(options);
            // When the service returns no options, the selection stays null, so CanExecuteOk keeps
            // OK disabled.
            if (GroupByOptions.Count > 0)
                SelectedGroupByOption = GroupByOptions.First();

            OkCommand = new RelayCommand(ExecuteOk, CanExecuteOk);
            CancelCommand = new RelayCommand(ExecuteCancel);
            AdvancedGroupCommand = new RelayCommand(ExecuteAdvancedGroup, CanExecuteAdvancedAction);
            AdvancedUngroupCommand = new RelayCommand(ExecuteAdvancedUngroup, CanExecuteAdvancedAction);

            // Расширенное группирование
            var gridLevelOptions = Enum.GetValues(typeof(GroupingMode)).Cast<GroupingMode>()
                .Select(m => new GroupingModeItem { Mode = m, DisplayName = GetEnumDescription(m) })
                .ToList();
            // Every GroupingMode value becomes an item whose label comes from its Description
            // attribute, or else from its enum name.
            AdvancedGroupByOptions = new ObservableCollection<GroupingModeItem>(gridLevelOptions);
            // The Then list gets new item objects with the same Mode and DisplayName, so the two
            // collections share no instances.
            AdvancedGroupThenOptions = new ObservableCollection<GroupingModeItem>(
                gridLevelOptions.Select(x => new GroupingModeItem { Mode = x.Mode, DisplayName = x.DisplayName }));

            // Without an active grid system, grid-intersection and level modes are removed from
            // both lists.
            if (_document.Grids.ActiveSystem == null)
            {
                RemoveOption(AdvancedGroupByOptions, GroupingMode.GridIntersection);
                RemoveOption(AdvancedGroupByOptions, GroupingMode.Level);
                RemoveOption(AdvancedGroupThenOptions, GroupingMode.GridIntersection);
                RemoveOption(AdvancedGroupThenOptions, GroupingMode.Level);
            }

            // Источники зон
            ZoneSources = new ObservableCollection<ZoneSourceItem>(ZoneCatalog.GetSources(_document));
            SelectedZoneSource = ZoneSources.FirstOrDefault();
            // With no zone sources, Zone mode is removed from both lists, which also keeps
            // IsZoneModeSelected false.
            if (ZoneSources.Count == 0)
            {
                RemoveOption(AdvancedGroupByOptions, GroupingMode.Zone);
                RemoveOption(AdvancedGroupThenOptions, GroupingMode.Zone);
            }

            // These selections are made after pruning, so they can only point at options that
            // remain. They are null if a list is empty.
            AdvancedSelectedGroupBy = AdvancedGroupByOptions.FirstOrDefault();
            AdvancedSelectedThenBy = AdvancedGroupThenOptions.FirstOrDefault();

            // Handlers are attached only to the tests loaded here. Tests added to ClashTests later
            // would not update IsAllSelected or the commands.
            foreach (var t in ClashTests)
            {
                t.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(ClashTestItem.IsSelected))
                    {
                        // The backing field is written directly so the IsAllSelected setter does
                        // not push the value back to every test. For example, unticking one of
                        // three ticked tests sets the flag to false and leaves the other two
                        // ticked.
                        _isAllSelected = ClashTests.All(x => x.IsSelected);
                        OnPropertyChanged(nameof(IsAllSelected));
                        OkCommand.NotifyCanExecuteChanged();
                        AdvancedGroupCommand.NotifyCanExecuteChanged();
                        AdvancedUngroupCommand.NotifyCanExecuteChanged();
                    }
                };
            }
        }

        // ---------- Стандартный режим ----------

        private bool CanExecuteOk() =>
            ClashTests.Any(t => t.IsSelected) && SelectedGroupByOption != null;

        /// <summary>
        /// Repeats the CanExecuteOk checks as message-box warnings in case the command is invoked
        /// while they fail.
        /// </summary>
        private void ExecuteOk()
        {
            try
            {
                var selected = ClashTests.Where(t => t.IsSelected).ToList();
                if (!selected.Any())
                {
                    System.Windows.MessageBox.Show("Выберите хотя бы одну проверку для группирования.",
                        "Clash Grouper", System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }

                if (SelectedGroupByOption == null)
                {
                    System.Windows.MessageBox.Show("Выберите параметр для группирования.",
                        "Clash Grouper", System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // The service receives the selected test items, the chosen option and a fresh
                // naming snapshot. Any exception it throws skips the close and is reported below.
                _service.GroupClashes(_document, selected, SelectedGroupByOption, BuildNamingOptions());

                // Set before the summary box. RequestClose is raised only after the user dismisses
                // that box.
                DialogResultOk = true;
                System.Windows.MessageBox.Show(
                    $"Группировка завершена.\nОбработано проверок: {selected.Count}\nПараметр: {SelectedGroupByOption.DisplayName}",
                    "Clash Grouper", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);

                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка при группировке коллизий:\n{ex.Message}",
                    "Clash Grouper — Ошибка", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Performs no document work and always closes with a negative result.
        /// </summary>
        private void ExecuteCancel()
        {
            DialogResultOk = false;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        // ---------- Расширенное группирование ----------

        private bool CanExecuteAdvancedAction() => ClashTests.Any(t => t.IsSelected);

        /// <summary>
        /// Works on the document's clash data directly. Zone validation and confirmation happen
        /// before any test is changed, so an abort leaves all tests untouched.
        /// </summary>
        private void ExecuteAdvancedGroup()
        {
            try
            {
                var selected = ClashTests.Where(t => t.IsSelected).ToList();
                if (!selected.Any())
                    return;

                // Fetched once and reused for every selected test below.
                var cd = _document.GetClash();

                // A null selection is treated as GroupingMode.None.
                var modeGroupBy = AdvancedSelectedGroupBy?.Mode ?? GroupingMode.None;
                var modeThenBy = AdvancedSelectedThenBy?.Mode ?? GroupingMode.None;

                // Если задано только второе условие, оно становится основным.
                if (modeGroupBy == GroupingMode.None && modeThenBy != GroupingMode.None)
                {
                    // For example, GroupBy None with ThenBy Level runs as Mode Level and SubMode
                    // None.
                    modeGroupBy = modeThenBy;
                    modeThenBy = GroupingMode.None;
                }

                // Stays null unless either mode is Zone. When it is set, the same list is shared
                // by every test and its count is added to the summary.
                List<ZoneDefinition>? zones = null;
                if (modeGroupBy == GroupingMode.Zone || modeThenBy == GroupingMode.Zone)
                {
                    if (SelectedZoneSource == null)
                    {
                        System.Windows.MessageBox.Show(
                            "Выберите источник зон — модель или набор выбора с телами зон.",
                            "Clash Grouper", System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                        return;
                    }

                    // Builds zone definitions from the chosen source. An empty result stops the
                    // command with a warning.
                    zones = ZoneCatalog.Build(_document, SelectedZoneSource);
                    if (zones.Count == 0)
                    {
                        System.Windows.MessageBox.Show(
                            $"В источнике «{SelectedZoneSource.DisplayName}» не нашлось ни одного тела с габаритами.\n" +
                            "Проверьте, что выбран файл или набор с объёмными зонами.",
                            "Clash Grouper", System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Warning);
                        return;
                    }

                    // Выбор всей модели вместо объёмов разбивки — каждый найденный объект
                    // станет отдельной зоной.
                    if (zones.Count > ZoneCountWarningThreshold)
                    {
                        // Any answer other than Yes returns before grouping starts.
                        var answer = System.Windows.MessageBox.Show(
                            $"В источнике «{SelectedZoneSource.DisplayName}» найдено {zones.Count} тел.\n" +
                            "Похоже, выбран не файл разбивки, а обычная модель: каждое тело станет отдельной группой.\n\n" +
                            "Продолжить?",
                            "Clash Grouper", System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Warning);
                        if (answer != System.Windows.MessageBoxResult.Yes)
                            return;
                    }
                }

                // Each item is looked up by TestIndex in the document's test list. Entries that
                // are not a ClashTest are skipped, yet they still count in the "processed" total
                // shown afterwards.
                foreach (var item in selected)
                {
                    if (cd.TestsData.Tests[item.TestIndex] is ClashTest ct)
                    {
                        // A new GroupingOptions, with its own naming snapshot, is built for each
                        // test from the dialog's current settings.
                        AdvancedGroupingFunctions.GroupClashes(ct, new GroupingOptions
                        {
                            Mode = modeGroupBy,
                            SubMode = modeThenBy,
                            KeepExistingGroups = KeepExistingGroups,
                            MergeIntoExistingGroups = MergeIntoExistingGroups,
                            KeepSingleClashGroups = KeepSingleClashGroups,
                            Zones = zones,
                            Naming = BuildNamingOptions()
                        });
                    }
                }

                DialogResultOk = true;
                System.Windows.MessageBox.Show($"Продвинутая группировка завершена.\nОбработано проверок: {selected.Count}"
                    + (zones != null ? $"\nЗон в источнике: {zones.Count}" : string.Empty),
                    "Clash Grouper", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);

                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка при продвинутой группировке:\n{ex.Message}",
                    "Clash Grouper — Ошибка", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Uses the same TestIndex lookup as grouping and needs no modes or zones. Non-ClashTest
        /// entries are skipped but still counted.
        /// </summary>
        private void ExecuteAdvancedUngroup()
        {
            try
            {
                var selected = ClashTests.Where(t => t.IsSelected).ToList();
                if (!selected.Any())
                    return;

                var cd = _document.GetClash();

                foreach (var item in selected)
                {
                    if (cd.TestsData.Tests[item.TestIndex] is ClashTest ct)
                        AdvancedGroupingFunctions.UnGroupClashes(ct);
                }

                // Like the grouping commands, this reports success and closes the dialog.
                DialogResultOk = true;
                System.Windows.MessageBox.Show($"Разгруппировка завершена.\nОбработано проверок: {selected.Count}",
                    "Clash Grouper", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                RequestClose?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Ошибка при разгруппировке:\n{ex.Message}",
                    "Clash Grouper — Ошибка", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Removes the first item with the given mode. If the mode is already absent, nothing
        /// happens, so repeated removals of one mode are harmless.
        /// </summary>
        private void RemoveOption(ObservableCollection<GroupingModeItem> collection, GroupingMode mode)
        {
            var item = collection.FirstOrDefault(x => x.Mode == mode);
            if (item != null)
                collection.Remove(item);
        }

        /// <summary>
        /// Uses reflection to find the enum field with the value's name and read its
        /// DescriptionAttribute. For example, a value without the attribute displays as its enum
        /// name, such as Level.
        /// </summary>
        private string GetEnumDescription(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
                .FirstOrDefault() as System.ComponentModel.DescriptionAttribute;
            return attribute?.Description ?? value.ToString();
        }
    }

    /// <summary>
    /// One entry in the advanced mode lists, pairing a GroupingMode with its display label.
    /// </summary>
    public class GroupingModeItem
    {
        public GroupingMode Mode { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Controls that render items through ToString show the label instead of the type name.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
