/*
 * Searches the loaded models for items by numeric ID, then selects them, zooms to them, or cuts a
 * section around them in the active view. The constructor fills LoadedModels once. Search parses
 * the ID text, limits the search to the checked models, and fills FoundElements, whose count
 * enables the Show and Zoom commands. ZoomToFound selects and focuses the found items, then asks
 * SectionCutHelper for a plane cut or a box cut around their combined bounds; ClearSection asks
 * the helper to restore the view's clipping. The diagnostic uses only the first parsed ID and
 * shows its report in a modal text window.
 */
using Autodesk.Navisworks.Api;
using LorroFen.Services;
using LorroFen.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LorroFen.ViewModels
{
    // ─────────────────────────────────────────────────────────────────────────
    // ViewModels
    // ─────────────────────────────────────────────────────────────────────────

    public class SelectableModelViewModel : ObservableObject
    {
        /// <summary>
        /// SetProperty raises a change notification only when the new value differs from the stored
        /// one.
        /// </summary>
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
        /// <summary>
        /// DisplayName and NavModel raise no notification, so they are meant to be set once, when
        /// RefreshModels creates the row.
        /// </summary>
        public string DisplayName { get; set; }
        public Model NavModel { get; set; }
    }

    /// <summary>
    /// A plain result row with no change notification. Its Label joins Id and DisplayName; for
    /// example, Id 42 and "Wall" give "ID 42  |  Wall".
    /// </summary>
    public class FoundElementViewModel
    {
        public long Id { get; set; }
        public string DisplayName { get; set; }
        public string ModelName { get; set; }
        public ModelItem NavItem { get; set; }
        public string Label => $"ID {Id}  |  {DisplayName}";
        public string SubLabel => ModelName;
    }

    // ─────────────────────────────────────────────────────────────────────────
    // ElementSearchViewModel
    // ─────────────────────────────────────────────────────────────────────────

    public class ElementSearchViewModel : ObservableObject
    {
        private readonly Document              _document;
        private readonly ElementSearchService  _service;

        // ── Bindable properties ───────────────────────────────────────────

        private string _idInputText         = "";
        private string _statusText          = "Введите ID и нажмите НАЙТИ";
        private bool   _isSearching;
        /// <summary>
        /// Plane mode is on by default, so a zoom cuts a plane above the found items unless the
        /// user changes the mode.
        /// </summary>
        private bool   _isPlaneMode         = true;   // plane is default
        private bool   _isBoxMode;

        public string IdInputText      { get => _idInputText;    set => SetProperty(ref _idInputText,    value); }
        public string StatusText       { get => _statusText;     set => SetProperty(ref _statusText,     value); }
        public bool   IsSearching      { get => _isSearching;    set => SetProperty(ref _isSearching,    value); }

        /// <summary>
        /// Setting this to true clears IsBoxMode and raises its change notification so bound
        /// controls stay in step. Setting it to false clears only this flag, so both modes can be
        /// off, and then ZoomToFound applies no cut.
        /// </summary>
        public bool IsPlaneMode
        {
            get => _isPlaneMode;
            set
            {
                // SetProperty returns true only on an actual change, so setting true again leaves
                // the other flag alone.
                if (SetProperty(ref _isPlaneMode, value) && value)
                {
                    _isBoxMode = false;
                    OnPropertyChanged(nameof(IsBoxMode));
                }
            }
        }

        public bool IsBoxMode
        {
            get => _isBoxMode;
            set
            {
                if (SetProperty(ref _isBoxMode, value) && value)
                {
                    _isPlaneMode = false;
                    OnPropertyChanged(nameof(IsPlaneMode));
                }
            }
        }

        /// <summary>
        /// RefreshModels rebuilds this collection; Search reads the IsSelected flags from it to
        /// build the model filter.
        /// </summary>
        public ObservableCollection<SelectableModelViewModel> LoadedModels { get; }
            = new ObservableCollection<SelectableModelViewModel>();

        /// <summary>
        /// Its count is the CanExecute condition for ShowCommand and ZoomCommand.
        /// </summary>
        public ObservableCollection<FoundElementViewModel> FoundElements { get; }
            = new ObservableCollection<FoundElementViewModel>();

        // ── Commands ──────────────────────────────────────────────────────

        public IRelayCommand RefreshModelsCommand  { get; }
        public IRelayCommand SearchCommand         { get; }
        public IRelayCommand ShowCommand           { get; }
        public IRelayCommand ZoomCommand           { get; }
        public IRelayCommand ClearSectionCommand   { get; }
        public IRelayCommand DiagnosticCommand     { get; }

        // ── Constructor ───────────────────────────────────────────────────

        public ElementSearchViewModel(Document document)
        {
            _document = document;
            _service  = new ElementSearchService(document);

            RefreshModelsCommand = new RelayCommand(RefreshModels);
            SearchCommand        = new RelayCommand(Search);
            // RelayCommand re-checks this condition only when NotifyCanExecuteChanged is called,
            // which Search does after it changes FoundElements.
            ShowCommand          = new RelayCommand(Show,
                                       () => FoundElements.Count > 0);
            ZoomCommand          = new RelayCommand(ZoomToFound,
                                       () => FoundElements.Count > 0);
            ClearSectionCommand  = new RelayCommand(ClearSection);
            DiagnosticCommand    = new RelayCommand(RunDiagnostic);

            // Fills the model list at construction, so the panel opens with every loaded model
            // checked.
            RefreshModels();
        }

        // ── Command handlers ──────────────────────────────────────────────

        private void RefreshModels()
        {
            // Clearing drops any earlier checkbox choices, because every model is added again with
            // IsSelected set to true.
            LoadedModels.Clear();
            foreach (var m in _service.GetLoadedModels())
                LoadedModels.Add(new SelectableModelViewModel
                {
                    DisplayName = m.DisplayName,
                    NavModel    = m.NavModel,
                    IsSelected  = true
                });
        }

        private void Search()
        {
            // Old results are cleared before the input is validated, so empty input also leaves no
            // stale results and Show is disabled.
            FoundElements.Clear();
            ShowCommand.NotifyCanExecuteChanged();

            var ids = ElementSearchService.ParseIds(IdInputText);
            if (ids.Count == 0)
            {
                StatusText = "Введите хотя бы один ID";
                return;
            }

            var selectedModels = LoadedModels
                .Where(m => m.IsSelected)
                .Select(m => m.NavModel)
                .ToList();

            // A null filter means search every model. It is used when nothing is checked or
            // everything is checked. For example, with 3 models loaded, 0 or 3 checked gives null,
            // and 2 checked gives a list of those 2.
            var modelFilter = (selectedModels.Count == 0 || selectedModels.Count == LoadedModels.Count)
                ? null
                : selectedModels;

            StatusText  = $"Поиск {ids.Count} ID...";
            IsSearching = true;
            try
            {
                // The search runs on the calling thread, so IsSearching is only true for the
                // length of this call.
                var found = _service.SearchByIds(ids, modelFilter);
                foreach (var fe in found)
                    FoundElements.Add(new FoundElementViewModel
                    {
                        Id          = fe.Id,
                        DisplayName = fe.DisplayName,
                        ModelName   = fe.ModelName,
                        NavItem     = fe.NavItem
                    });

                StatusText = FoundElements.Count > 0
                    ? $"Найдено: {FoundElements.Count} элемент(ов)"
                    : "Элементы с указанными ID не найдены";
            }
            catch (Exception ex)
            {
                // The finally block still re-checks both commands, so their enabled state matches
                // whatever FoundElements holds after the failure.
                StatusText = "Ошибка при поиске";
                PluginLogger.LogError("ElementSearch.Search", ex);
            }
            finally
            {
                IsSearching = false;
                ShowCommand.NotifyCanExecuteChanged();
                ZoomCommand.NotifyCanExecuteChanged();
            }
        }

        private void Show()
        {
            // Repeats the CanExecute check, because Execute can be called directly without it.
            if (FoundElements.Count == 0) return;
            try
            {
                var col = BuildCollection();
                // CopyFrom replaces the document's current selection with the found items; it does
                // not add to it.
                _document.CurrentSelection.CopyFrom(col);
            }
            catch (Exception ex) { PluginLogger.LogError("ElementSearch.Show", ex); }
        }

        private void ZoomToFound()
        {
            if (FoundElements.Count == 0) return;
            try
            {
                var col = BuildCollection();
                _document.CurrentSelection.CopyFrom(col);
                // The view must be focused before the cut, because ApplyCut works on the current,
                // zoomed-in viewpoint.
                _document.ActiveView.FocusOnCurrentSelection();

                // IsPlaneMode is passed as the isPlane flag, so box mode sends false and gets the
                // six-plane box.
                if (IsPlaneMode || IsBoxMode)
                {
                    // The result is null when no found item reports a bounding box; the cut is
                    // then skipped with no message.
                    BoundingBox3D bbox = SectionCutHelper.ComputeBoundingBox(col);
                    // The status changes only when the cut fails, so a successful zoom keeps the
                    // status text left by Search.
                    if (bbox != null &&
                        !SectionCutHelper.ApplyCut(_document.ActiveView, bbox, IsPlaneMode))
                        StatusText = "Приближение OK, подрезка не применена";
                }
            }
            catch (Exception ex)
            {
                // The selection and focus may already have changed by the time this error is
                // reported.
                PluginLogger.LogError("ElementSearch.ZoomToFound", ex);
                MessageBox.Show($"Ошибка при приближении: {ex.Message}",
                                "LorroFen NaVi", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void ClearSection()
        {
            // ClearCut restores the clip state saved before the first cut, then forgets it; a
            // second clear applies an empty, disabled clip set.
            try { SectionCutHelper.ClearCut(_document.ActiveView); }
            catch (Exception ex) { PluginLogger.LogError("ElementSearch.ClearSection", ex); }
        }

        private void RunDiagnostic()
        {
            var ids = ElementSearchService.ParseIds(IdInputText);
            if (ids.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "Введите ID в поле поиска перед запуском диагностики.",
                    "Диагностика поиска",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            StatusText = "Диагностика... (сканирование может занять несколько секунд)";
            try
            {
                // Only the first ID is diagnosed, even if the input holds several.
                string text = _service.DiagnosePropertyLocation(ids[0]);
                ShowDiagnosticWindow(text);
                StatusText = "Диагностика завершена";
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, this error is shown to the user but is not passed to
                // PluginLogger.
                System.Windows.MessageBox.Show(
                    "Ошибка диагностики: " + ex.Message,
                    "Диагностика поиска");
                StatusText = "Ошибка диагностики";
            }
        }

        /// <summary>
        /// Builds a modal window in code: a read-only, non-wrapping monospace text box above a
        /// button that copies the whole report.
        /// </summary>
        private static void ShowDiagnosticWindow(string text)
        {
            var tb = new System.Windows.Controls.TextBox
            {
                Text                          = text,
                IsReadOnly                    = true,
                AcceptsReturn                 = true,
                TextWrapping                  = System.Windows.TextWrapping.NoWrap,
                VerticalScrollBarVisibility   = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                FontFamily                    = new System.Windows.Media.FontFamily("Consolas"),
                FontSize                      = 11,
                Background                    = System.Windows.Media.Brushes.Black,
                Foreground                    = System.Windows.Media.Brushes.LightGreen,
                BorderThickness               = new System.Windows.Thickness(0),
                Padding                       = new System.Windows.Thickness(8)
            };

            var copyBtn = new System.Windows.Controls.Button
            {
                Content           = "📋  Скопировать всё",
                Height            = 32,
                Margin            = new System.Windows.Thickness(0, 6, 0, 0),
                Padding           = new System.Windows.Thickness(12, 0, 12, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            // The handler captures text and copyBtn. After one click the button keeps the "copied"
            // caption until the window closes.
            copyBtn.Click += (s, e) =>
            {
                System.Windows.Clipboard.SetText(text);
                copyBtn.Content = "✓  Скопировано!";
            };

            var panel = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(10) };
            // The button is docked to the bottom and added first. The text box is added last, so
            // with DockPanel's default LastChildFill it takes the remaining space.
            System.Windows.Controls.DockPanel.SetDock(copyBtn, System.Windows.Controls.Dock.Bottom);
            panel.Children.Add(copyBtn);
            panel.Children.Add(tb);

            var win = new System.Windows.Window
            {
                Title                 = "Диагностика поиска — LorroFen NaVi",
                Width                 = 700,
                Height                = 500,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                Content               = panel,
                Background            = System.Windows.Media.Brushes.Black
            };
            // ShowDialog blocks RunDiagnostic until the window closes, so the "finished" status is
            // set only after that.
            win.ShowDialog();
        }

        // ── Helpers ───────────────────────────────────────────────────────

        private ModelItemCollection BuildCollection()
        {
            // Items are added in FoundElements order.
            var col = new ModelItemCollection();
            foreach (var fe in FoundElements)
                col.Add(fe.NavItem);
            return col;
        }
    }
}
