/*
 * Backs the BCF export dialog: it turns clash tests, saved viewpoints and stored export settings
 * into selectable items, lets the view edit them, and returns an edited copy of the settings. The
 * constructor builds every option list first, then ApplySettings picks the items that match the
 * stored settings, and only after that are the commands created. Setters raise change notices for
 * the derived hints and warnings and ask the export command to re-check whether it can run.
 * Setting the output path reads any existing BCF file so that a version mismatch with a merge mode
 * is caught before export. Export and Cancel record the outcome and raise RequestClose, and
 * ToSettings collects the choices.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using LorroFen.Models;
using LorroFen.Services;
using Bcf.Core;
using Bcf.Core.Clash;
using Bcf.Core.Serialization;
using Bcf.Core.Vocabulary;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace LorroFen.ViewModels
{
    // Диалог выгрузки коллизий в BCF: выбор проверок, состава, версии и настроек снимков.
    public class BcfExportViewModel : ObservableObject
    {
        /// <summary>
        /// Width or height in pixels above which HasSnapshotWarning turns on. 1920 itself does not
        /// warn, but 1921 does.
        /// </summary>
        private const int LargeSnapshotSize = 1920;

        // Порог предупреждения о размере выгрузки.
        private const int HugeExportThreshold = 1000;
        /// <summary>
        /// Source of every initial value and the template that ToSettings clones. It is never null,
        /// because the constructor replaces a null argument with a new default instance.
        /// </summary>
        private readonly BcfExportSettings _settings;
        private bool _isAllTestsSelected;
        private BcfVersionItem _selectedVersion;
        private BcfGroupingItem _selectedGrouping;
        private BcfVocabularyItem _selectedType;
        private BcfVocabularyItem _selectedPriority;
        private BcfVocabularyItem _selectedStage;
        private bool _includeSnapshots;
        private bool _includeSavedViewpoints;
        private bool _groupNameAsLabel;
        private BcfUpdateModeItem _selectedUpdateMode;
        private bool _existingFileExists;
        private string _existingFileSummary;
        /// <summary>
        /// Version read from the file at OutputPath. It stays null when there is no file or when
        /// the file could not be parsed, and in both cases VersionConflict stays empty.
        /// </summary>
        private BcfVersion? _existingVersion;
        private BcfSnapshotModeItem _selectedSnapshotMode;
        private BcfIsolationItem _selectedIsolation;
        private double _snapshotBoxMargin;
        private double _snapshotTimeBudget;
        private bool _snapshotIncludeOverlay;
        private int _snapshotWidth;
        private int _snapshotHeight;
        private int _maxSnapshots;
        private string _author;
        private bool _carryAssignedTo;
        /// <summary>
        /// These defaults of true only last until ApplySettings overwrites them with the stored
        /// values in the constructor.
        /// </summary>
        private bool _viewpointPerClash = true;
        private bool _linkGroupTopics = true;
        private bool _keepReceiverChanges = true;
        private bool _includeComments;
        private bool _includeDistance;
        private bool _includeElementPaths;
        private string _outputPath;

        /// <summary>
        /// Convenience overload for callers without saved viewpoints. It passes null, which the
        /// main constructor treats as an empty list.
        /// </summary>
        public BcfExportViewModel(IReadOnlyList<ClashTestInfo> tests, BcfExportSettings settings,
            string suggestedFileName)
            : this(tests, null, settings, suggestedFileName)
        {
        }

        /// <summary>
        /// The order of steps matters here. The option collections must exist before ApplySettings
        /// can pick items from them. _settings must be assigned before BuildStatusMappings reads
        /// its StatusMapping. The commands are created last, so every setter that runs during
        /// ApplySettings reaches ExportCommand through ?. while it is still null.
        /// </summary>
        public BcfExportViewModel(IReadOnlyList<ClashTestInfo> tests,
            IReadOnlyList<SavedViewpointInfo> viewpoints,
            BcfExportSettings settings, string suggestedFileName)
        {
            _settings = settings ?? new BcfExportSettings();

            // A null test list becomes empty. Every test starts selected, and ApplySettings does
            // not change test selection.
            Tests = new ObservableCollection<BcfTestItem>(
                (tests ?? new List<ClashTestInfo>()).Select(t => new BcfTestItem
                {
                    Id = t.Id,
                    DisplayName = t.Name,
                    ClashCount = t.ClashCount,
                    IsSelected = true
                }));
            // The handler reacts to any property change on an item, not only IsSelected, and
            // recomputes the summary, the size warning and the export availability.
            foreach (var test in Tests)
                test.PropertyChanged += (s, e) => OnTestSelectionChanged();

            // Each viewpoint starts selected. ApplySettings narrows this only when the stored
            // settings list specific viewpoint ids.
            Viewpoints = new ObservableCollection<BcfViewpointItem>(
                (viewpoints ?? new List<SavedViewpointInfo>()).Select(v => new BcfViewpointItem
                {
                    Id = v.Id,
                    DisplayName = v.Name,
                    FolderPath = v.FolderPath,
                    CommentCount = v.Comments.Count,
                    HasVisibilityOverrides = v.HasVisibilityOverrides,
                    Details = ViewpointDetails(v),
                    IsSelected = true
                }));
            foreach (var viewpoint in Viewpoints)
                viewpoint.PropertyChanged += (s, e) => OnViewpointSelectionChanged();

            // The three ObservableCollection constructors enumerate the iterator methods at once,
            // so BuildStatusMappings reads _settings here, during construction.
            ClashStatuses = new ObservableCollection<BcfClashStatusItem>(BuildStatusFilter());
            Labels = new ObservableCollection<BcfLabelItem>(BuildLabels());
            StatusMappings = new ObservableCollection<BcfStatusMappingItem>(BuildStatusMappings());

            // The order of this list matters. Index 0 (BCF 3.0) is the fallback that ApplySettings
            // uses when the stored version matches no entry.
            Versions = new ObservableCollection<BcfVersionItem>
            {
                new BcfVersionItem(BcfVersion.V30, "BCF 3.0 — основной формат"),
                new BcfVersionItem(BcfVersion.V21, "BCF 2.1 — для сторонних приёмников")
            };
            // The first entry, one topic per clash group, is the fallback for an unknown stored
            // grouping. ToSettings uses the same mode when nothing is selected.
            Groupings = new ObservableCollection<BcfGroupingItem>
            {
                new BcfGroupingItem(ClashGroupingMode.PerCollisionGroup,
                    "Одна группа — одно замечание",
                    "Замечание создаётся на группу Clash Detective. Несгруппированные коллизии выгружаются по отдельности."),
                new BcfGroupingItem(ClashGroupingMode.PerClash, "Каждая коллизия — отдельное замечание",
                    "Самый подробный режим. На больших наборах даёт файл, который тяжело открыть и невозможно разобрать."),
                new BcfGroupingItem(ClashGroupingMode.ByLevel, "Группировать по уровню",
                    "Замечание на уровень по сетке документа. Если сетки нет, все коллизии попадут в «Без уровня».")
            };
            SnapshotModes = new ObservableCollection<BcfSnapshotModeItem>
            {
                new BcfSnapshotModeItem(SnapshotMode.AimAtClash, "Кастомный — наводить камеру и обрезать окружение",
                    "Камера наводится на коллизию и подгоняется по её габаритам, окружение обрезается, выделение подсвечивается."),
                new BcfSnapshotModeItem(SnapshotMode.Builtin, "Встроенный — вид как есть в Navisworks",
                    "Снимается вид, который отдаёт Navisworks, без наведения и обрезки. Оболочка здания может закрывать коллизию.")
            };
            // UpdateModes[0] (Overwrite) is the fallback for an unknown stored mode. Every other
            // mode counts as a merge mode for IsMergeMode and for the version-conflict check.
            UpdateModes = new ObservableCollection<BcfUpdateModeItem>
            {
                new BcfUpdateModeItem(BcfUpdateMode.Overwrite, "Перезаписать файл",
                    "Файл создаётся заново. Всё, что появилось в нём у приёмника, теряется."),
                new BcfUpdateModeItem(BcfUpdateMode.MergeNew, "Добавить только новые замечания",
                    "Существующие замечания переносятся байт в байт вместе со статусами, комментариями и вложениями."),
                new BcfUpdateModeItem(BcfUpdateMode.MergeAll, "Обновить существующие и добавить новые",
                    "Наши замечания переписываются свежими данными. Замечание, в котором приёмник оставил то, чего выгрузка не хранит, не трогается.")
            };
            // Isolations[0] (Ghost) is the fallback in ApplySettings, but ToSettings falls back to
            // SectionBox when nothing is selected, so the two defaults differ.
            Isolations = new ObservableCollection<BcfIsolationItem>
            {
                new BcfIsolationItem(SnapshotIsolation.Ghost, "Бокс и полупрозрачное окружение"),
                new BcfIsolationItem(SnapshotIsolation.SectionBoxAndHideOthers, "Бокс и скрыть остальное"),
                new BcfIsolationItem(SnapshotIsolation.SectionBox, "Только секущий бокс"),
                new BcfIsolationItem(SnapshotIsolation.HideOthers, "Только скрыть остальное"),
                new BcfIsolationItem(SnapshotIsolation.None, "Ничего не трогать")
            };
            // Types, priorities and stages each pair the vocabulary's selectable values with their
            // Russian labels. Items are later matched by Value with an ordinal comparison.
            Types = new ObservableCollection<BcfVocabularyItem>(Vocabulary(BcfVocabulary.TopicTypes.Selectable, BcfVocabulary.TopicTypes.LabelsRu));
            Priorities = new ObservableCollection<BcfVocabularyItem>(Vocabulary(BcfVocabulary.Priorities.Selectable,
                BcfVocabulary.Priorities.LabelsRu));
            Stages = new ObservableCollection<BcfVocabularyItem>(Vocabulary(BcfVocabulary.Stages.Selectable, BcfVocabulary.Stages.LabelsRu));

            // This applies the stored choices to the items built above. Because OutputPath is set
            // inside this call, an existing output file is already read here.
            ApplySettings(_settings, suggestedFileName);

            SelectAllViewpointsCommand = new RelayCommand(() => SetAllViewpoints(true));
            ClearAllViewpointsCommand = new RelayCommand(() => SetAllViewpoints(false));
            SelectAllCommand = new RelayCommand(() => SetAllTests(true));
            ClearAllCommand = new RelayCommand(() => SetAllTests(false));
            BrowseCommand = new RelayCommand(Browse);
            ExportCommand = new RelayCommand(Export, CanExport);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Raised by both Export and Cancel. DialogResultOk is set before the event, so a handler
        /// can read it to tell the two apart.
        /// </summary>
        public event EventHandler RequestClose;

        public bool DialogResultOk { get; private set; }

        #region Списки

        public ObservableCollection<BcfTestItem> Tests { get; }
        public ObservableCollection<BcfViewpointItem> Viewpoints { get; }
        public ObservableCollection<BcfClashStatusItem> ClashStatuses { get; }
        public ObservableCollection<BcfLabelItem> Labels { get; }
        public ObservableCollection<BcfStatusMappingItem> StatusMappings { get; }
        public ObservableCollection<BcfVersionItem> Versions { get; }
        public ObservableCollection<BcfGroupingItem> Groupings { get; }
        public ObservableCollection<BcfVocabularyItem> Types { get; }
        public ObservableCollection<BcfVocabularyItem> Priorities { get; }
        public ObservableCollection<BcfVocabularyItem> Stages { get; }

        #endregion

        #region Команды (вызываются в XAML)

        public RelayCommand SelectAllCommand { get; }
        public RelayCommand ClearAllCommand { get; }
        public RelayCommand BrowseCommand { get; }
        public RelayCommand ExportCommand { get; }
        public RelayCommand CancelCommand { get; }

        #endregion

        #region Состав выгрузки

        /// <summary>
        /// Checking or unchecking this box selects or clears every test. The setter only calls
        /// SetAllTests when the value actually changes, because SetProperty returns false for an
        /// equal value.
        /// </summary>
        public bool IsAllTestsSelected
        {
            get => _isAllTestsSelected;
            set { if (SetProperty(ref _isAllTestsSelected, value)) SetAllTests(value); }
        }

        /// <summary>
        /// Changing the version can create or remove a conflict with an existing file in a merge
        /// mode, so the conflict texts and the export availability are refreshed along with the
        /// hint.
        /// </summary>
        public BcfVersionItem SelectedVersion
        {
            get => _selectedVersion;
            set
            {
                if (!SetProperty(ref _selectedVersion, value)) return;
                OnPropertyChanged(nameof(VersionHint));
                OnPropertyChanged(nameof(VersionConflict));
                OnPropertyChanged(nameof(HasVersionConflict));
                ExportCommand?.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// A null selection falls into the 3.0 branch, so the 3.0 text is shown.
        /// </summary>
        public string VersionHint => SelectedVersion?.Version == BcfVersion.V21
            ? "В 2.1 угол обзора ограничен схемой диапазоном 45–60°, поэтому вид может отличаться от исходного. " +
              "Отношение сторон вида в 2.1 не сохраняется."
            : "Расширение файла .bcfzip. В 3.0 некоторые приёмники принимают и .bcf — переименовать файл можно после выгрузки.";

        /// <summary>
        /// The size warning depends on the grouping (only PerClash warns), so it is refreshed here
        /// as well as when the test selection changes.
        /// </summary>
        public BcfGroupingItem SelectedGrouping
        {
            get => _selectedGrouping;
            set { if (SetProperty(ref _selectedGrouping, value)) { OnPropertyChanged(nameof(GroupingHint)); OnPropertyChanged(nameof(SizeWarning)); OnPropertyChanged(nameof(HasSizeWarning)); } }
        }

        public string GroupingHint => SelectedGrouping?.Hint ?? string.Empty;

        public BcfVocabularyItem SelectedType { get => _selectedType; set => SetProperty(ref _selectedType, value); }
        public BcfVocabularyItem SelectedPriority { get => _selectedPriority; set => SetProperty(ref _selectedPriority, value); }
        public BcfVocabularyItem SelectedStage { get => _selectedStage; set => SetProperty(ref _selectedStage, value); }

        #endregion

        #region Видовые точки

        /// <summary>
        /// Turning this on can make export possible even with no test or status selected, as the
        /// second branch of CanExport shows. That is why the command is re-checked.
        /// </summary>
        public bool IncludeSavedViewpoints
        {
            get => _includeSavedViewpoints;
            set { if (SetProperty(ref _includeSavedViewpoints, value)) { OnPropertyChanged(nameof(ViewpointSummary)); ExportCommand?.NotifyCanExecuteChanged(); } }
        }

        /// <summary>
        /// For example, 5 viewpoints with 3 selected give «Выбрано видов: 3 из 5». With no
        /// viewpoints at all, a fixed text is shown instead.
        /// </summary>
        public string ViewpointSummary => Viewpoints.Count == 0
            ? "В документе нет сохранённых видов."
            : string.Format(CultureInfo.CurrentCulture, "Выбрано видов: {0} из {1}",
                Viewpoints.Count(v => v.IsSelected), Viewpoints.Count);

        public RelayCommand SelectAllViewpointsCommand { get; private set; }
        public RelayCommand ClearAllViewpointsCommand { get; private set; }

        #endregion

        #region Снимки и режимы обновления

        public bool IncludeSnapshots { get => _includeSnapshots; set => SetProperty(ref _includeSnapshots, value); }

        public ObservableCollection<BcfSnapshotModeItem> SnapshotModes { get; }
        public ObservableCollection<BcfIsolationItem> Isolations { get; }
        public ObservableCollection<BcfUpdateModeItem> UpdateModes { get; }

        /// <summary>
        /// Switching between Overwrite and a merge mode turns the version conflict on or off, so
        /// every dependent property is re-raised and the export command is re-checked.
        /// </summary>
        public BcfUpdateModeItem SelectedUpdateMode
        {
            get => _selectedUpdateMode;
            set
            {
                if (!SetProperty(ref _selectedUpdateMode, value)) return;
                OnPropertyChanged(nameof(UpdateModeHint));
                OnPropertyChanged(nameof(IsMergeMode));
                OnPropertyChanged(nameof(VersionConflict));
                OnPropertyChanged(nameof(HasVersionConflict));
                ExportCommand?.NotifyCanExecuteChanged();
            }
        }

        public string UpdateModeHint => SelectedUpdateMode?.Hint ?? string.Empty;
        /// <summary>
        /// False when nothing is selected, so a missing selection behaves like Overwrite for the
        /// conflict check.
        /// </summary>
        public bool IsMergeMode => SelectedUpdateMode != null && SelectedUpdateMode.Mode != BcfUpdateMode.Overwrite;

        public bool KeepReceiverChanges
        {
            get => _keepReceiverChanges;
            set => SetProperty(ref _keepReceiverChanges, value);
        }

        /// <summary>
        /// Setting this to true also raises HasVersionConflict. The change notice fires only when
        /// the value actually flips.
        /// </summary>
        public bool ExistingFileExists
        {
            get => _existingFileExists;
            private set { if (SetProperty(ref _existingFileExists, value)) OnPropertyChanged(nameof(HasVersionConflict)); }
        }
        public string ExistingFileSummary { get => _existingFileSummary; private set => SetProperty(ref _existingFileSummary, value); }

        /// <summary>
        /// A conflict needs all of the following: an existing file, a merge mode, a version that
        /// could be read, and a selected version that differs from it. For example, a file written
        /// in 2.1 with a merge mode and 3.0 selected produces the message, and selecting 2.1 or
        /// Overwrite clears it.
        /// </summary>
        public string VersionConflict
        {
            get
            {
                if (!ExistingFileExists || !IsMergeMode || !_existingVersion.HasValue) return string.Empty;
                if (SelectedVersion == null || _existingVersion.Value == SelectedVersion.Version) return string.Empty;
                return "Файл записан в формате BCF " + _existingVersion.Value.ToVersionId() +
                       ", а выбрана версия " + SelectedVersion.Version.ToVersionId() +
                       ". Выберите ту же версию, другой файл или режим «Перезаписать файл».";
            }
        }

        /// <summary>
        /// While this is true, CanExport returns false, so export stays blocked until the user
        /// changes the version, the file or the mode.
        /// </summary>
        public bool HasVersionConflict => !string.IsNullOrEmpty(VersionConflict);

        #endregion

        #region Параметры снимков

        public BcfSnapshotModeItem SelectedSnapshotMode
        {
            get => _selectedSnapshotMode;
            set { if (SetProperty(ref _selectedSnapshotMode, value)) { OnPropertyChanged(nameof(SnapshotModeHint)); OnPropertyChanged(nameof(IsCustomSnapshotMode)); } }
        }

        public string SnapshotModeHint => SelectedSnapshotMode?.Hint ?? string.Empty;
        /// <summary>
        /// True only for AimAtClash. The view can use this to show options that apply only to the
        /// custom camera mode.
        /// </summary>
        public bool IsCustomSnapshotMode => SelectedSnapshotMode != null && SelectedSnapshotMode.Mode == SnapshotMode.AimAtClash;

        public BcfIsolationItem SelectedIsolation { get => _selectedIsolation; set => SetProperty(ref _selectedIsolation, value); }
        public double SnapshotBoxMargin { get => _snapshotBoxMargin; set => SetProperty(ref _snapshotBoxMargin, value); }
        public double SnapshotTimeBudget { get => _snapshotTimeBudget; set => SetProperty(ref _snapshotTimeBudget, value); }
        public bool SnapshotIncludeOverlay { get => _snapshotIncludeOverlay; set => SetProperty(ref _snapshotIncludeOverlay, value); }

        /// <summary>
        /// Width and height are stored as given, with no range check. Only HasSnapshotWarning
        /// reacts to them.
        /// </summary>
        public int SnapshotWidth
        {
            get => _snapshotWidth;
            set { if (SetProperty(ref _snapshotWidth, value)) OnPropertyChanged(nameof(HasSnapshotWarning)); }
        }

        public int SnapshotHeight
        {
            get => _snapshotHeight;
            set { if (SetProperty(ref _snapshotHeight, value)) OnPropertyChanged(nameof(HasSnapshotWarning)); }
        }

        public int MaxSnapshots { get => _maxSnapshots; set => SetProperty(ref _maxSnapshots, value); }

        /// <summary>
        /// For example, 2560×1440 warns because of the width, while 1920×1080 does not.
        /// </summary>
        public bool HasSnapshotWarning => SnapshotWidth > LargeSnapshotSize || SnapshotHeight > LargeSnapshotSize;

        #endregion

        #region Автор и представление коллизий

        /// <summary>
        /// An empty or whitespace author blocks export, so every change re-checks the command.
        /// </summary>
        public string Author { get => _author; set { if (SetProperty(ref _author, value)) ExportCommand?.NotifyCanExecuteChanged(); } }
        public bool CarryAssignedTo { get => _carryAssignedTo; set => SetProperty(ref _carryAssignedTo, value); }

        public bool ViewpointPerClash
        {
            get => _viewpointPerClash;
            set => SetProperty(ref _viewpointPerClash, value);
        }

        public bool LinkGroupTopics
        {
            get => _linkGroupTopics;
            set => SetProperty(ref _linkGroupTopics, value);
        }

        public bool GroupNameAsLabel
        {
            get => _groupNameAsLabel;
            set => SetProperty(ref _groupNameAsLabel, value);
        }

        public bool IncludeComments { get => _includeComments; set => SetProperty(ref _includeComments, value); }
        public bool IncludeDistance { get => _includeDistance; set => SetProperty(ref _includeDistance, value); }
        public bool IncludeElementPaths { get => _includeElementPaths; set => SetProperty(ref _includeElementPaths, value); }

        #endregion

        #region Файл

        /// <summary>
        /// Each new path first re-reads the file there, which updates the conflict state, and only
        /// then re-checks the command. CanExport therefore sees the fresh HasVersionConflict.
        /// </summary>
        public string OutputPath
        {
            get => _outputPath;
            set
            {
                if (!SetProperty(ref _outputPath, value)) return;
                RefreshExistingFile();
                ExportCommand?.NotifyCanExecuteChanged();
            }
        }

        #endregion

        #region Прочее

        /// <summary>
        /// Shows how many tests are selected out of the total, together with the sum of their clash
        /// counts from SelectedClashCount.
        /// </summary>
        public string SelectionSummary
        {
            get
            {
                int tests = Tests.Count(t => t.IsSelected);
                var clashes = SelectedClashCount;
                return string.Format(CultureInfo.CurrentCulture, "Выбрано проверок: {0} из {1}, коллизий: {2}", tests, Tests.Count,
                    clashes);
            }
        }

        /// <summary>
        /// Adds up the ClashCount of the selected tests. For example, tests with 600 and 500
        /// clashes give 1100.
        /// </summary>
        public int SelectedClashCount => Tests.Where(t => t.IsSelected).Sum(t => t.ClashCount);

        /// <summary>
        /// Only PerClash grouping can warn, and only strictly above 1000. So 1100 selected clashes
        /// warn, while exactly 1000 do not.
        /// </summary>
        public bool HasSizeWarning => SelectedGrouping != null &&
                                      SelectedGrouping.Mode == ClashGroupingMode.PerClash &&
                                      SelectedClashCount > HugeExportThreshold;

        public string SizeWarning => HasSizeWarning
            ? "Выбрано " + SelectedClashCount.ToString(CultureInfo.CurrentCulture) +
              " коллизий в режиме «каждая отдельно». Файл получится очень большим, а работать с ним в приёмнике будет тяжело — рассмотрите группировку."
            : string.Empty;

        public BcfExportSettings ToSettings()
        {
            // Клон, а не новый объект: поля, которыми диалог не управляет, остаются прежними.
            var s = _settings.Clone();
            // Each null selection falls back to a fixed default: 3.0, per-group grouping,
            // Overwrite, and "Clash", "Normal", "Design" for the vocabulary fields.
            s.Version = SelectedVersion != null ? SelectedVersion.Version : BcfVersion.V30;
            s.Grouping = SelectedGrouping != null ? SelectedGrouping.Mode : ClashGroupingMode.PerCollisionGroup;
            s.SelectedTestIds = Tests.Where(t => t.IsSelected).Select(t => t.Id).ToList();
            s.UpdateMode = SelectedUpdateMode != null ? SelectedUpdateMode.Mode : BcfUpdateMode.Overwrite;
            s.KeepReceiverChanges = KeepReceiverChanges;
            s.IncludeSavedViewpoints = IncludeSavedViewpoints;
            s.SelectedViewpointIds = Viewpoints.Where(v => v.IsSelected).Select(v => v.Id).ToList();
            s.IncludedClashStatuses = ClashStatuses.Where(c => c.IsSelected).Select(c => c.Status).ToList();
            s.TopicType = SelectedType != null ? SelectedType.Value : "Clash";
            s.Priority = SelectedPriority != null ? SelectedPriority.Value : "Normal";
            s.Stage = SelectedStage != null ? SelectedStage.Value : "Design";
            s.Labels = Labels.Where(l => l.IsSelected).Select(l => l.Value).ToList();
            // Statuses whose target is unset are left out of the dictionary. The keys come from
            // the five distinct statuses of BuildStatusFilter, so ToDictionary cannot meet a
            // duplicate key.
            s.StatusMapping = StatusMappings.Where(m => m.Target != null)
                .ToDictionary(m => m.NavisworksStatus, m => m.Target.Value, StringComparer.Ordinal);
            s.IncludeSnapshots = IncludeSnapshots;
            s.SnapshotMode = SelectedSnapshotMode != null ? SelectedSnapshotMode.Mode : SnapshotMode.AimAtClash;
            s.SnapshotIsolation = SelectedIsolation != null ? SelectedIsolation.Isolation : SnapshotIsolation.SectionBox;
            s.SnapshotBoxMarginMeters = SnapshotBoxMargin;
            s.SnapshotTimeBudgetSeconds = SnapshotTimeBudget;
            s.SnapshotIncludeOverlay = SnapshotIncludeOverlay;
            s.SnapshotWidth = SnapshotWidth;
            s.SnapshotHeight = SnapshotHeight;
            s.MaxSnapshots = MaxSnapshots;
            s.Author = Author;
            s.CarryAssignedTo = CarryAssignedTo;
            s.ViewpointPerClash = ViewpointPerClash;
            s.LinkGroupTopics = LinkGroupTopics;
            s.GroupNameAsLabel = GroupNameAsLabel;
            s.IncludeComments = IncludeComments;
            s.IncludeDistance = IncludeDistance;
            s.IncludeElementPaths = IncludeElementPaths;
            s.OutputPath = OutputPath;
            return s;
        }

        #endregion

        #region Инициализация

        private void ApplySettings(BcfExportSettings settings, string suggestedFileName)
        {
            // Each lookup falls back to the first list entry when the stored value matches
            // nothing.
            SelectedVersion = Versions.FirstOrDefault(v => v.Version == settings.Version) ?? Versions[0];
            SelectedGrouping = Groupings.FirstOrDefault(g => g.Mode == settings.Grouping) ?? Groupings[0];
            // If the stored value is not in the vocabulary, a fixed default is used instead. If
            // even that is missing, the selection stays null and ToSettings applies its own
            // default.
            SelectedType = Find(Types, settings.TopicType) ?? Find(Types, "Clash");
            SelectedPriority = Find(Priorities, settings.Priority) ?? Find(Priorities, "Normal");
            SelectedStage = Find(Stages, settings.Stage) ?? Find(Stages, "Design");
            // Labels end up selected exactly as listed in the settings. The match is ordinal, so
            // case must agree, and stored labels that are not in the vocabulary are ignored.
            var labels = new HashSet<string>(settings.Labels ?? new List<string>(), StringComparer.Ordinal);
            foreach (var l in Labels) l.IsSelected = labels.Contains(l.Value);
            // Statuses that are not listed start unchecked, so a null or empty stored list leaves
            // every status off, and export then needs selected viewpoints instead.
            var included = new HashSet<string>(settings.IncludedClashStatuses ?? new List<string>(), StringComparer.Ordinal);
            foreach (var cs in ClashStatuses)
            {
                cs.IsSelected = included.Contains(cs.Status);
                // The handler is attached after the initial assignment, so setting IsSelected
                // above does not trigger it. Later toggles re-check the command, because CanExport
                // needs at least one status.
                cs.PropertyChanged += (s, e) => ExportCommand?.NotifyCanExecuteChanged();
            }

            SelectedUpdateMode = UpdateModes.FirstOrDefault(m => m.Mode == settings.UpdateMode) ?? UpdateModes[0];
            KeepReceiverChanges = settings.KeepReceiverChanges;
            IncludeSavedViewpoints = settings.IncludeSavedViewpoints;
            // Пустой список — все виды остаются выбранными.
            var wantIds = new HashSet<string>(settings.SelectedViewpointIds ?? new List<string>(),
                StringComparer.Ordinal);
            if (wantIds.Count > 0)
            {
                // With a non-empty list, viewpoints whose id is not in it are cleared. Ids in the
                // list that match no viewpoint in the document are ignored.
                foreach (var v in Viewpoints) v.IsSelected = wantIds.Contains(v.Id);
            }

            IncludeSnapshots = settings.IncludeSnapshots;
            SelectedSnapshotMode = SnapshotModes.FirstOrDefault(m => m.Mode == settings.SnapshotMode) ?? SnapshotModes[0];
            SelectedIsolation = Isolations.FirstOrDefault(i => i.Isolation == settings.SnapshotIsolation) ?? Isolations[0];
            // A stored margin or time budget of zero or less is replaced by 2.5 m or 5 s. Width,
            // height and MaxSnapshots are copied without such a fallback.
            SnapshotBoxMargin = settings.SnapshotBoxMarginMeters > 0 ? settings.SnapshotBoxMarginMeters : 2.5;
            SnapshotTimeBudget = settings.SnapshotTimeBudgetSeconds > 0 ? settings.SnapshotTimeBudgetSeconds : 5.0;
            SnapshotIncludeOverlay = settings.SnapshotIncludeOverlay;
            SnapshotWidth = settings.SnapshotWidth;
            SnapshotHeight = settings.SnapshotHeight;
            MaxSnapshots = settings.MaxSnapshots;

            Author = settings.Author;
            CarryAssignedTo = settings.CarryAssignedTo;
            ViewpointPerClash = settings.ViewpointPerClash;
            LinkGroupTopics = settings.LinkGroupTopics;
            GroupNameAsLabel = settings.GroupNameAsLabel;
            IncludeComments = settings.IncludeComments;
            IncludeDistance = settings.IncludeDistance;
            IncludeElementPaths = settings.IncludeElementPaths;

            // Setting the path runs RefreshExistingFile. This comes after the version and update
            // mode have been set, so the conflict check uses the restored values.
            OutputPath = string.IsNullOrWhiteSpace(settings.OutputPath) ? SuggestPath(suggestedFileName) : settings.OutputPath;
            // All tests start selected, so this is true whenever there is at least one test.
            // Setting true calls SetAllTests(true), which changes nothing. With no tests the value
            // stays false and the setter does nothing.
            IsAllTestsSelected = Tests.Count > 0 && Tests.All(t => t.IsSelected);
        }

        /// <summary>
        /// Builds a path in the user's Personal folder from the name, an underscore, the current
        /// local date in invariant yyyy-MM-dd, and .bcfzip. A blank name is replaced by "clashes".
        /// </summary>
        private static string SuggestPath(string suggestedFileName)
        {
            var name = string.IsNullOrWhiteSpace(suggestedFileName) ? "clashes" : suggestedFileName;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                name + "_" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".bcfzip");
        }

        /// <summary>
        /// Each selectable value becomes an item whose display text is its label from the given
        /// Russian label table, looked up through GetRussianLabel.
        /// </summary>
        private static IEnumerable<BcfVocabularyItem> Vocabulary(IReadOnlyList<string> values,
            IReadOnlyDictionary<string, string> labels)
        {
            return values.Select(v => new BcfVocabularyItem(v, BcfVocabulary.GetRussianLabel(labels, v)));
        }

        /// <summary>
        /// Returns the first item whose Value equals the given value ordinally, or null when none
        /// does.
        /// </summary>
        private static BcfVocabularyItem Find(IEnumerable<BcfVocabularyItem> items, string value)
        {
            return items.FirstOrDefault(i => string.Equals(i.Value, value, StringComparison.Ordinal));
        }

        /// <summary>
        /// Produces one filter item per Navisworks clash status, each paired with its Russian name.
        /// This method also supplies the rows for BuildStatusMappings.
        /// </summary>
        private static IEnumerable<BcfClashStatusItem> BuildStatusFilter()
        {
            var labels = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "New", "Новая" },
                { "Active", "Активная" },
                { "Reviewed", "Проверенная" },
                { "Approved", "Утверждённая" },
                { "Resolved", "Устранённая" }
            };
            foreach (var kv in labels)
                yield return new BcfClashStatusItem { Status = kv.Key, DisplayName = kv.Value };
        }

        private static IEnumerable<BcfLabelItem> BuildLabels()
        {
            foreach (var value in BcfVocabulary.TopicLabels.Selectable)
                yield return new BcfLabelItem
                {
                    Value = value,
                    DisplayName = BcfVocabulary.GetRussianLabel(BcfVocabulary.TopicLabels.LabelsRu, value),
                    Group = GroupName(value)
                };
        }

        /// <summary>
        /// Turns a label's group key into a Russian heading for the view. Unknown keys are shown as
        /// they are, and labels with no group get an empty string.
        /// </summary>
        private static string GroupName(string label)
        {
            string group;
            if (!BcfVocabulary.TopicLabels.Groups.TryGetValue(label, out group)) return string.Empty;
            switch (group)
            {
                case "discipline": return "Дисциплина";
                case "nature": return "Характер";
                case "source": return "Источник";
                default: return group;
            }
        }

        /// <summary>
        /// All rows share one options collection. For each status, the stored mapping wins. If
        /// there is none, the library's default Navisworks-to-BCF table is tried. If neither has an
        /// entry, value is null, Find matches nothing, and the row's Target stays null, so
        /// ToSettings leaves it out.
        /// </summary>
        private IEnumerable<BcfStatusMappingItem> BuildStatusMappings()
        {
            var options = new ObservableCollection<BcfVocabularyItem>(
                Vocabulary(BcfVocabulary.TopicStatuses.Selectable, BcfVocabulary.TopicStatuses.LabelsRu));
            foreach (var status in BuildStatusFilter())
            {
                string value;
                // On a miss, TryGetValue sets value to null, so the second lookup starts from a
                // clean state.
                if (!_settings.StatusMapping.TryGetValue(status.Status, out value))
                    BcfVocabulary.NavisworksStatusToBcf.TryGetValue(status.Status, out value);
                yield return new BcfStatusMappingItem
                {
                    NavisworksStatus = status.Status,
                    DisplayName = status.DisplayName,
                    Options = options,
                    Target = Find(options, value),
                    Hint = status.Status == "Approved"
                        ? "У «Утверждённая» две трактовки: «исправление проверено» — это Закрыто, «пересечение признано допустимым» — это Отклонено."
                        : null
                };
            }
        }

        #endregion

        #region Зависимости

        /// <summary>
        /// This changes only the items. Each item's PropertyChanged then triggers
        /// OnTestSelectionChanged, while _isAllTestsSelected is left as it is.
        /// </summary>
        private void SetAllTests(bool value)
        {
            foreach (var t in Tests) t.IsSelected = value;
        }

        /// <summary>
        /// Every property derived from the test selection is raised here, because none of them is
        /// stored and each is recomputed on read.
        /// </summary>
        private void OnTestSelectionChanged()
        {
            OnPropertyChanged(nameof(SelectionSummary));
            OnPropertyChanged(nameof(SelectedClashCount));
            OnPropertyChanged(nameof(HasSizeWarning));
            OnPropertyChanged(nameof(SizeWarning));
            ExportCommand?.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Joins the non-empty parts with " · ". For example, folder "A", 3 comments and hidden
        /// parts give "A · комментариев: 3 · часть модели скрыта". A viewpoint with none of these
        /// gets an empty string.
        /// </summary>
        private static string ViewpointDetails(SavedViewpointInfo viewpoint)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(viewpoint.FolderPath)) parts.Add(viewpoint.FolderPath);
            if (viewpoint.Comments.Count > 0)
                parts.Add("комментариев: " + viewpoint.Comments.Count.ToString(CultureInfo.CurrentCulture));
            if (viewpoint.HasVisibilityOverrides) parts.Add("часть модели скрыта");
            return string.Join(" · ", parts.ToArray());
        }

        // Версия существующего файла читается заранее, чтобы конфликт версий был виден до выгрузки.
        private void RefreshExistingFile()
        {
            // The state is reset before the read, so a version from the previous path cannot
            // survive when the new path has no file.
            _existingVersion = null;
            ExistingFileSummary = string.Empty;
            ExistingFileExists = false;

            try
            {
                // Blank or absent paths return here, but the finally block still raises the
                // conflict notices for the cleared state.
                if (string.IsNullOrWhiteSpace(OutputPath) || !File.Exists(OutputPath)) return;
                BcfArchiveSummary summary;
                // FileShare.ReadWrite lets the read succeed even while another process holds the
                // file open for writing.
                using (var stream = File.Open(OutputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    summary = BcfArchiveReader.Peek(stream);
                _existingVersion = summary.Version;
                ExistingFileExists = true;
                ExistingFileSummary = string.Format(CultureInfo.CurrentCulture,
                    "Файл уже существует: замечаний {0}, формат BCF {1}.",
                    summary.TopicCount, summary.Version.ToVersionId());
            }
            catch (Exception ex)
            {
                // Сбой разбора не является сбоем записи: файл всё равно можно перезаписать.
                PluginLogger.LogError("BcfExportViewModel.RefreshExistingFile", ex);
                // The file is marked as existing but its version stays null, so VersionConflict
                // stays empty and no conflict blocks export.
                ExistingFileExists = true;
                ExistingFileSummary = "Файл уже существует, но не читается (" + ex.Message + "). Его можно только перезаписать.";
            }
            finally
            {
                // These notices are raised on every path through the method, because the conflict
                // depends on the version that was just reset or read.
                OnPropertyChanged(nameof(VersionConflict));
                OnPropertyChanged(nameof(HasVersionConflict));
            }
        }

        /// <summary>
        /// As with tests, each item's PropertyChanged then runs OnViewpointSelectionChanged for the
        /// summary and the command.
        /// </summary>
        private void SetAllViewpoints(bool value)
        {
            foreach (var v in Viewpoints) v.IsSelected = value;
        }

        private void OnViewpointSelectionChanged()
        {
            OnPropertyChanged(nameof(ViewpointSummary));
            ExportCommand?.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the content rule is (any test and any status
        /// selected) or (saved viewpoints included and any of them selected). In every case, there
        /// must be no version conflict and both the author and the path must be non-blank.
        /// </summary>
        private bool CanExport()
        {
            return (Tests.Any(t => t.IsSelected) && ClashStatuses.Any(s => s.IsSelected) ||
                    IncludeSavedViewpoints && Viewpoints.Any(v => v.IsSelected)) &&
                   !HasVersionConflict &&
                   !string.IsNullOrWhiteSpace(Author) &&
                   !string.IsNullOrWhiteSpace(OutputPath);
        }

        #endregion

        #region Операции

        private void Browse()
        {
            // The dialog does not ask before overwriting. Whether an existing file is replaced or
            // merged is decided by the update mode.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Куда сохранить выгрузку",
                Filter = "Архив BCF (*.bcfzip)|*.bcfzip|Файл BCF (*.bcf)|*.bcf",
                DefaultExt = ".bcfzip",
                OverwritePrompt = false
            };
            if (!string.IsNullOrWhiteSpace(OutputPath))
            {
                // GetDirectoryName and GetFileName can throw ArgumentException on an invalid path.
                // The dialog then opens with its defaults.
                try
                {
                    dialog.InitialDirectory = Path.GetDirectoryName(OutputPath);
                    dialog.FileName = Path.GetFileName(OutputPath);
                }
                catch (ArgumentException) { }
            }

            // ShowDialog returns a nullable bool, and only an explicit true takes the chosen name.
            // Setting OutputPath re-reads the file and re-checks the command.
            if (dialog.ShowDialog() == true)
                OutputPath = dialog.FileName;
        }

        /// <summary>
        /// The command runs only when CanExport allows it. DialogResultOk is set before the event
        /// so a handler sees the result.
        /// </summary>
        private void Export()
        {
            DialogResultOk = true;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cancel is always available and closes with DialogResultOk false.
        /// </summary>
        private void Cancel()
        {
            DialogResultOk = false;
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
