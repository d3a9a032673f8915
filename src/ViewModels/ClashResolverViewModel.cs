/*
 * Builds a list of clash-resolution commands from the current Navisworks selection and exports it
 * as JSON for Revit. Selection-change events keep a live count, which goes either to
 * SelectedElementsCount or, in obstacle-picking mode, to PickedObstaclesCount. Picking mode saves
 * the user's selection, lets them select obstacles, groups those by source file name and element
 * ID, and then restores the saved selection. Adding a command groups the selected items the same
 * way and creates one ResolverCommand per file. Each command is kept both in a plain list for
 * export and in an observable list for display. A display item can later reselect its stored items
 * and move the camera to frame them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Autodesk.Navisworks.Api;
using LorroFen.Models;
using LorroFen.Services;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.IO;

namespace LorroFen.ViewModels
{
    /// <summary>
    /// Every add and remove below touches both PendingItems and _pendingCommands, and ClearList
    /// clears both, so the displayed rows and the exported commands stay in step.
    /// </summary>
    public class ClashResolverViewModel : ObservableObject
    {
        private readonly Document _document;
        /// <summary>
        /// Holds a copy of the selection taken by PickObstacles, which FinishPick and CancelPick
        /// restore; it is null until picking has started once.
        /// </summary>
        private ModelItemCollection _savedSelection; // Для режима выбора препятствий

        private int _selectedElementsCount;
        public int SelectedElementsCount
        {
            get => _selectedElementsCount;
            set => SetProperty(ref _selectedElementsCount, value);
        }

        private ResolverAction _currentAction;
        public ResolverAction CurrentAction
        {
            get => _currentAction;
            // The three derived flags are re-announced only when SetProperty reports a real
            // change, so views bound to IsMoveAction, IsBypassAction and IsDeleteAction refresh
            // together.
            set { if (SetProperty(ref _currentAction, value)) { OnPropertyChanged(nameof(IsMoveAction)); OnPropertyChanged(nameof(IsBypassAction)); OnPropertyChanged(nameof(IsDeleteAction)); } }
        }

        public bool IsMoveAction => CurrentAction == ResolverAction.Move;
        public bool IsBypassAction => CurrentAction == ResolverAction.Bypass;
        public bool IsDeleteAction => CurrentAction == ResolverAction.Delete;

        // Параметры Move
        private double _offsetX; public double OffsetX { get => _offsetX; set => SetProperty(ref _offsetX, value); }
        private double _offsetY; public double OffsetY { get => _offsetY; set => SetProperty(ref _offsetY, value); }
        private double _offsetZ; public double OffsetZ { get => _offsetZ; set => SetProperty(ref _offsetZ, value); }
        /// <summary>
        /// ChangeOffset adds or subtracts this step from one offset axis per call.
        /// </summary>
        private double _moveStep = 50.0; public double MoveStep { get => _moveStep; set => SetProperty(ref _moveStep, value); }

        // Параметры Bypass
        private double _bypassOffset = 100.0; public double BypassOffset { get => _bypassOffset; set => SetProperty(ref _bypassOffset, value); }
        private BypassDirection _selectedBypassDirection; public BypassDirection SelectedBypassDirection { get => _selectedBypassDirection; set => SetProperty(ref _selectedBypassDirection, value); }

        // Флаг состояния сбора препятствий
        private bool _isPickingObstacles;
        /// <summary>
        /// While this is true, selection changes update PickedObstaclesCount instead of
        /// SelectedElementsCount.
        /// </summary>
        public bool IsPickingObstacles { get => _isPickingObstacles; set => SetProperty(ref _isPickingObstacles, value); }

        private int _pickedObstaclesCount;
        public int PickedObstaclesCount { get => _pickedObstaclesCount; set => SetProperty(ref _pickedObstaclesCount, value); }



        public IRelayCommand PickObstaclesCommand { get; }
        public IRelayCommand FinishPickCommand { get; }
        public IRelayCommand CancelPickCommand { get; }

        // Список команд, готовых к отправке
        public ObservableCollection<ResolverCollectionItem> PendingItems { get; } = new ObservableCollection<ResolverCollectionItem>();

        // Внутреннее хранилище простых команд для JSON
        private List<ResolverCommand> _pendingCommands = new List<ResolverCommand>();

        public IRelayCommand AddCommand { get; }
        public IRelayCommand ClearListCommand { get; }
        public IRelayCommand ExportJsonCommand { get; }
        public IRelayCommand<ResolverCollectionItem> RemoveItemCommand { get; }
        public IRelayCommand<ResolverCollectionItem> IsolateCommand { get; }
        public IRelayCommand<string> ChangeOffsetCommand { get; }

        /// <summary>
        /// Replaced by FinishPick, copied into each Bypass command, and emptied after a Bypass add,
        /// so each set of obstacles serves a single add.
        /// </summary>
        private List<LorroFen.Models.ObstacleInfo> _pickedObstacles = new List<LorroFen.Models.ObstacleInfo>();

        public ClashResolverViewModel(Document document)
        {
            _document = document;
            _document.CurrentSelection.Changed += CurrentSelection_Changed;

            PickObstaclesCommand = new RelayCommand(PickObstacles);
            FinishPickCommand = new RelayCommand(FinishPick);
            CancelPickCommand = new RelayCommand(CancelPick);

            AddCommand = new RelayCommand(AddCommandImpl);
            ClearListCommand = new RelayCommand(ClearList);
            ExportJsonCommand = new RelayCommand(ExportJson);
            RemoveItemCommand = new RelayCommand<ResolverCollectionItem>(RemoveItem);
            IsolateCommand = new RelayCommand<ResolverCollectionItem>(IsolateItem);
            ChangeOffsetCommand = new RelayCommand<string>(ChangeOffset);

            // Seeds the count from whatever is already selected when the view model is created.
            UpdateSelectionInfo();
        }

        private void CurrentSelection_Changed(object? sender, EventArgs e) 
        { 
            if (IsPickingObstacles) 
            {
                // The count covers every selected item, including items that FinishPick will later
                // drop for having no ID.
                PickedObstaclesCount = _document.CurrentSelection.SelectedItems.Count;
            }
            else 
            {
                UpdateSelectionInfo(); 
            }
        }

        private void UpdateSelectionInfo() { SelectedElementsCount = _document.CurrentSelection.SelectedItems.Count; }

        private void PickObstacles()
        {
            // The items are copied into a new collection so that clearing the live selection on
            // the next steps does not empty the saved copy.
            _savedSelection = new ModelItemCollection();
            _savedSelection.AddRange(_document.CurrentSelection.SelectedItems);
            // Picking starts before the clear, so the clear does not zero the target count.
            IsPickingObstacles = true;
            _document.CurrentSelection.Clear();
            // Drops obstacle state left over from any earlier pick.
            PickedObstaclesCount = 0;
            _pickedObstacles.Clear();
        }

        private void FinishPick()
        {
            ModelItemCollection items = _document.CurrentSelection.SelectedItems;
            var groupedObstacles = new Dictionary<string, List<long>>();

            foreach (ModelItem item in items)
            {
                // Пытаемся найти ID. Если ID нет (например, это линия оси), то пропускаем, 
                // потому что удалить/сдвинуть в Revit по ID невозможно.
                long id = GetRevitId(item);
                // GetRevitId returns 0 when it finds no usable ID, and such items are skipped.
                if (id != 0)
                {
                    string modelName = GetSourceFileName(item);
                    // Items with no resolvable file name are grouped under "Unknown_Model" rather
                    // than dropped.
                    if (string.IsNullOrEmpty(modelName)) modelName = "Unknown_Model";

                    if (!groupedObstacles.ContainsKey(modelName)) groupedObstacles[modelName] = new List<long>();
                    groupedObstacles[modelName].Add(id);
                }
            }

            // Produces one ObstacleInfo per file: IDs 10 and 11 from A.rvt and 20 from B.rvt give
            // two entries, {A.rvt: 10, 11} and {B.rvt: 20}.
            _pickedObstacles = groupedObstacles.Select(kvp => new LorroFen.Models.ObstacleInfo { ModelName = kvp.Key, Ids = kvp.Value }).ToList();

            // The flag is cleared before the saved selection is restored, so the restore counts
            // toward SelectedElementsCount rather than the obstacle count.
            IsPickingObstacles = false;
            if (_savedSelection != null)
            {
                _document.CurrentSelection.CopyFrom(_savedSelection);
            }
        }

        private void CancelPick()
        {
            // PickObstacles already emptied _pickedObstacles, so cancelling leaves no obstacles
            // for the next Bypass command.
            IsPickingObstacles = false;
            PickedObstaclesCount = 0;
            if (_savedSelection != null)
            {
                _document.CurrentSelection.CopyFrom(_savedSelection);
            }
        }

        private void ClearList()
        {
            // An empty list returns at once without asking for confirmation.
            if (PendingItems.Count == 0) return;
            if (MessageBox.Show("Вы уверены, что хотите очистить весь список команд?", "Очистка списка", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _pendingCommands.Clear();
                PendingItems.Clear();
            }
        }

        private void AddCommandImpl()
        {
            // Relies on the count kept current by CurrentSelection_Changed instead of reading the
            // selection again.
            if (SelectedElementsCount == 0) { MessageBox.Show("Выберите элементы для корректировки.", "Clash Resolver", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            ModelItemCollection items = _document.CurrentSelection.SelectedItems;
            // Group by File Name directly (GetSourceFileName returns File Name)
            var groupedElements = new Dictionary<string, (List<long> Ids, ModelItemCollection Items)>();

            foreach (ModelItem item in items)
            {
                long id = GetRevitId(item);
                // Items without an ID are skipped silently; the warning below appears only when
                // every selected item lacks one.
                if (id != 0)
                {
                    string modelName = GetSourceFileName(item);
                    if (string.IsNullOrEmpty(modelName)) modelName = "Unknown_Model";

                    if (!groupedElements.ContainsKey(modelName))
                        groupedElements[modelName] = (new List<long>(), new ModelItemCollection());

                    groupedElements[modelName].Ids.Add(id);
                    groupedElements[modelName].Items.Add(item);
                }
            }

            if (groupedElements.Count == 0) { MessageBox.Show("У выбранных элементов не найден Revit ID.", "Clash Resolver", MessageBoxButton.OK, MessageBoxImage.Warning); return; }


            // Creates one command and one list row per source file: 3 items from A and 2 from B
            // give two commands, with titles ending in "3 эл." and "2 эл.".
            foreach (var group in groupedElements)
            {
                var cmd = new ResolverCommand
                {
                    RevitIds = group.Value.Ids,
                    ModelName = group.Key, // File Name (e.g. "MyFile.nwd")
                    Action = CurrentAction.ToString().ToUpper(),
                    Description = GetActionDescription()
                };

                // Delete commands carry only the IDs, the model name, the action and the
                // description; Move adds the offset vector, and Bypass adds the offset, direction
                // and obstacles.
                if (CurrentAction == ResolverAction.Move)
                {
                    cmd.OffsetX = OffsetX; cmd.OffsetY = OffsetY; cmd.OffsetZ = OffsetZ;
                }
                else if (CurrentAction == ResolverAction.Bypass)
                {
                    cmd.BypassOffset = BypassOffset;
                    cmd.BypassDirection = SelectedBypassDirection.ToString().ToUpper();
                    // The list itself is copied so that the Clear below does not empty it, but the
                    // ObstacleInfo objects are shared with every command made in this add.
                    cmd.Obstacles = new List<LorroFen.Models.ObstacleInfo>(_pickedObstacles);
                }

                _pendingCommands.Add(cmd);
                // StoredItems keeps the Navisworks items so that IsolateItem can reselect them and
                // frame them later.
                PendingItems.Add(new ResolverCollectionItem
                {
                    Command = cmd,
                    Title = $"{GetActionName()}: {group.Value.Ids.Count} эл.",
                    SubTitle = cmd.Description,
                    Model = group.Key,
                    StoredItems = group.Value.Items
                });
            }

            // Сброс для Bypass
            if (CurrentAction == ResolverAction.Bypass)
            {
                // Happens after the loop, so every per-file command from a single add gets the
                // same obstacles.
                _pickedObstacles.Clear();
                PickedObstaclesCount = 0;
            }
        }

        private void IsolateItem(ResolverCollectionItem? item)
        {
            if (item == null || item.StoredItems == null || item.StoredItems.Count == 0) return;
            
            // Selects the task's items before moving the camera; this selection change also
            // updates SelectedElementsCount.
            _document.CurrentSelection.CopyFrom(item.StoredItems);
            try
            {
                // 1. Вычисляем КОМБИНИРОВАННЫЙ BoundingBox всей задачи
                BoundingBox3D? combinedBB = null;
                foreach (ModelItem mi in item.StoredItems)
                {
                    // Items without a bounding box add nothing to the combined box.
                    var bb = mi.BoundingBox();
                    if (bb == null) continue;
                    if (combinedBB == null)
                        combinedBB = new BoundingBox3D(bb.Min, bb.Max);
                    else
                        combinedBB = new BoundingBox3D(
                            new Point3D(Math.Min(combinedBB.Min.X, bb.Min.X), Math.Min(combinedBB.Min.Y, bb.Min.Y), Math.Min(combinedBB.Min.Z, bb.Min.Z)),
                            new Point3D(Math.Max(combinedBB.Max.X, bb.Max.X), Math.Max(combinedBB.Max.Y, bb.Max.Y), Math.Max(combinedBB.Max.Z, bb.Max.Z)));
                }

                // Nothing had a bounding box, so the camera stays where it is.
                if (combinedBB == null) return;

                // 2. Центр задачи
                Point3D center = new Point3D((combinedBB.Min.X + combinedBB.Max.X) / 2, (combinedBB.Min.Y + combinedBB.Max.Y) / 2, (combinedBB.Min.Z + combinedBB.Max.Z) / 2);
                
                // 3. Размер задачи — максимальная сторона комбинированного бокса
                double size = Math.Max(Math.Max(combinedBB.Max.X - combinedBB.Min.X, combinedBB.Max.Y - combinedBB.Min.Y), combinedBB.Max.Z - combinedBB.Min.Z);

                // 4. Дистанция камеры — в 2 раза от размера задачи
                double dist = size * 2.0;
                // A box from (0,0,0) to (4,2,1) has centre (2,1,0.5), size 4 and distance 8; a
                // size of 0.3 gives 0.6, which is raised to 5.
                if (dist < 1.0) dist = 5.0;

                // Viewpoint members are reached through dynamic, so a member that is missing fails
                // only at run time, where the surrounding try blocks catch it.
                dynamic activeView = _document.ActiveView;
                dynamic currentViewpoint = null;
                // Tries CurrentViewpoint first and falls back to Viewpoint; if neither can be
                // read, the method leaves the view unchanged.
                try { currentViewpoint = activeView.CurrentViewpoint; }
                catch { }

                if (currentViewpoint == null)
                {
                    try { currentViewpoint = activeView.Viewpoint; }
                    catch { }
                }

                if (currentViewpoint == null) return;

                // Направление взгляда текущей камеры
                dynamic rotation = currentViewpoint.Rotation;
                Vector3D forward;
                // If the forward vector cannot be read, the camera is assumed to look straight
                // down the negative Z axis.
                try { forward = (Vector3D)rotation.Forward; }
                catch { forward = new Vector3D(0, 0, -1); }

                // Ставим позицию на заранее рассчитанной дистанции от центра задачи
                Point3D camPos = new Point3D(
                    center.X - forward.X * dist,
                    center.Y - forward.Y * dist,
                    center.Z - forward.Z * dist);

                // Создаем копию точки зрения
                dynamic viewpoint = currentViewpoint.CreateCopy();
                // The camera moves back along its own view direction by dist from the centre,
                // keeping its orientation; with forward (0,0,-1), centre (2,1,0.5) and dist 8, it
                // ends at (2,1,8.5).
                viewpoint.Position = camPos;

                try
                {
                    // For perspective views, the vertical extent is set to 1.5 times the task
                    // size; any failure here is ignored and the new position is still applied.
                    if (viewpoint.Projection == ViewpointProjection.Perspective)
                    {
                        viewpoint.VerticalExtent = size * 1.5;
                    }
                }
                catch { }

                // Applies the edited copy to the active view.
                activeView.CopyViewpointFrom(viewpoint);
            }
            catch (Exception ex) { PluginLogger.LogError("IsolateItem.Zoom", ex); }
        }

        /// <summary>
        /// Any action not named here is labelled with the generic "КОМАНДА".
        /// </summary>
        private string GetActionName() => CurrentAction switch { ResolverAction.Move => "СДВИГ", ResolverAction.Delete => "УДАЛЕНИЕ", ResolverAction.Bypass => "ОБХОД", _ => "КОМАНДА" };
        private string GetActionDescription()
        {
            switch (CurrentAction)
            {
                case ResolverAction.Move: return $"Вектор: ({OffsetX}, {OffsetY}, {OffsetZ})";
                case ResolverAction.Delete: return "Удаление элементов";
                case ResolverAction.Bypass:
                    // Counts obstacle IDs across all files, not the number of files.
                    int totalObs = _pickedObstacles.Sum(o => o.Ids.Count);
                    return $"Отступ: {BypassOffset}, Напр: {SelectedBypassDirection}, Препятствий: {totalObs}";
                default: return "";
            }
        }

        /// <summary>
        /// Checks the Russian category and property names first and the English ones second, then
        /// falls back to the model's file name; the directory part is always stripped.
        /// </summary>
        private string GetSourceFileName(ModelItem item)
        {
            // 1. Пытаемся найти категорию Element/Элемент
            var elementCat = item.PropertyCategories.FindCategoryByDisplayName("Элемент");
            if (elementCat == null) elementCat = item.PropertyCategories.FindCategoryByDisplayName("Element");

            if (elementCat != null)
            {
                // Ищем "Файл источника" или "Source File"
                var prop = elementCat.Properties.FindPropertyByDisplayName("Файл источника");
                if (prop == null) prop = elementCat.Properties.FindPropertyByDisplayName("Source File");

                if (prop != null)
                {
                    string fullPath = prop.Value.ToDisplayString();
                    return System.IO.Path.GetFileName(fullPath); // Возвращаем ТОЛЬКО имя файла
                }
            }

            // 2. Fallback: Используем API Model.FileName
            if (item.Model != null)
            {
                return System.IO.Path.GetFileName(item.Model.FileName);
            }

            // Callers replace this empty result with "Unknown_Model".
            return "";
        }

        /// <summary>
        /// Tries each listed category with each listed property name in order, then scans every
        /// property whose upper-cased name contains "ID"; the first value that is an Int32 or
        /// parses as a long wins, and 0 means nothing matched.
        /// </summary>
        private long GetRevitId(ModelItem item)
        {
            // 1. Сначала ищем в категориях Element/Элемент
            string[] categoriesToTry = { "Element", "Элемент", "Revit", "Item", "ID объекта" };
            string[] propsToTry = { "Id", "ID", "Element ID", "Идентификатор", "Значение", "Value" };

            foreach (var catName in categoriesToTry)
            {
                var cat = item.PropertyCategories.FindCategoryByDisplayName(catName);
                if (cat != null)
                {
                    foreach (var pName in propsToTry)
                    {
                        var p = cat.Properties.FindPropertyByDisplayName(pName);
                        if (p != null)
                        {
                            // Int32 values are widened to long; string values are accepted only if
                            // they parse as a whole long.
                            if (p.Value.IsInt32) return p.Value.ToInt32();
                            if (p.Value.IsDisplayString && long.TryParse(p.Value.ToDisplayString(), out long val)) return val;
                        }
                    }
                }
            }

            // 2. Глобальный поиск по всем категориям с полем ID
            foreach (var cat in item.PropertyCategories)
            {
                foreach (var prop in cat.Properties)
                {
                    // The match is broad, but a property still counts only if its value is an
                    // integer or a numeric string.
                    if (prop.DisplayName.ToUpper().Contains("ID"))
                    {
                        if (prop.Value.IsInt32) return prop.Value.ToInt32();
                        if (prop.Value.IsDisplayString && long.TryParse(prop.Value.ToDisplayString(), out long val)) return val;
                    }
                }
            }

            return 0;
        }

        private void RemoveItem(ResolverCollectionItem? item)
        {
            if (item != null)
            {
                // Removes the row and its command together so that the export matches the visible
                // list.
                _pendingCommands.Remove(item.Command);
                PendingItems.Remove(item);
            }
        }

        private void ExportJson()
        {
            // An empty list shows a warning and exports nothing.
            if (_pendingCommands.Count == 0)
            {
                MessageBox.Show("Список команд пуст.", "Экспорт", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var exportData = new ResolverExportData
                {
                    ProjectName = _document.Title,
                    ExportDate = DateTime.Now.ToString("G"),
                    Commands = _pendingCommands
                };

                string json = JsonConvert.SerializeObject(exportData, Formatting.Indented);

                var sfd = new SaveFileDialog
                {
                    Filter = "JSON files (*.json)|*.json",
                    FileName = $"LorroFen_Resolutions_{DateTime.Now:yyyyMMdd_HHmm}.json",
                    Title = "Экспорт данных для Revit"
                };

                // Cancelling the dialog writes nothing and shows no message.
                if (sfd.ShowDialog() == true)
                {
                    File.WriteAllText(sfd.FileName, json);
                    MessageBox.Show($"Данные успешно экспортированы.", "Экспорт", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Failures from serialization, the dialog or the file write all end up in this
                // message box.
                MessageBox.Show($"Ошибка при экспорте: {ex.Message}", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ChangeOffset(string? parameter)
        {
            if (string.IsNullOrEmpty(parameter)) return;

            // Принимает "X+", "X-", "Y+", "Y-", "Z+", "Z-"
            var axis = parameter.Substring(0, 1).ToUpper();
            bool isPositive = parameter.EndsWith("+");
            double delta = isPositive ? MoveStep : -MoveStep;

            switch (axis)
            {
                case "X": OffsetX += delta; break;
                case "Y": OffsetY += delta; break;
                case "Z": OffsetZ += delta; break;
            }
        }
    }
}
