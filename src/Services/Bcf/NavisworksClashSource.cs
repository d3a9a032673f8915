/*
 * Reads clash tests and results from an open Navisworks document and turns them into clash items,
 * cameras and optional snapshots for BCF export, all converted to metres. The constructor fixes
 * the document's length unit and a scale factor to metres, and every position, distance and extent
 * leaving the class passes through that factor. GetTests records each test's position in the tests
 * collection, and EnumerateClashes later uses that position to find the test again, so both must
 * work against the same unchanged collection. Each ClashItem keeps its ClashResult as
 * SourceHandle, which CreateViewpoint needs. A snapshot changes the live view, and RestoreView
 * puts back the view saved before the first such change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Bcf.Core.Clash;
using Bcf.Core.Conversion;
using Bcf.Core.Geometry;
using Bcf.Core.Model;

namespace LorroFen.Services.Bcf
{
    // Разбор коллизий из активного документа Navisworks: тесты, результаты, вьюпоинты,
    // снимки и изоляция объектов на время кадра. Всё, что специфично для конкретной
    // версии API, живёт только здесь. API Navisworks 2024 — .NET Framework 4.8.
    internal sealed class NavisworksClashSource : IClashSource
    {
        // «Вокруг» притушевывается, а не скрывается: соседи по-прежнему читаются,
        // но больше не спорят визуально с самим конфликтом.
        private const double SurroundingsTransparency = 0.85;

        /// <summary>
        /// Colour handed to the isolation overlay for the two clashing items. It is applied only in
        /// AimAtClash mode, and only when the request asks for an overlay.
        /// </summary>
        private static readonly Color HighlightColor = Color.FromByteRGB(230, 60, 60);

        private readonly Document _document;
        private readonly LengthUnit _units;
        /// <summary>
        /// Multiplier from document units to metres, and its inverse turns metre margins back into
        /// document units. For a factor of 0.001, a clash distance of 250 units becomes 0.25 m and
        /// a 0.5 m margin becomes 500 units.
        /// </summary>
        private readonly double _toMeters;

        /// <summary>
        /// Copy of the user's view, taken before the first snapshot changed it. It is never
        /// cleared, so every later RestoreView returns to that same first view.
        /// </summary>
        private Viewpoint _originalViewpoint;
        /// <summary>
        /// Set when a snapshot overwrote the current view. RestoreView acts only while it is set,
        /// and clears it even if restoring fails.
        /// </summary>
        private bool _viewChanged;
        /// <summary>
        /// Becomes true after the first warm-up render, so warm-up runs once per instance rather
        /// than before every snapshot.
        /// </summary>
        private bool _warmedUp;

        public NavisworksClashSource(Document document)
        {
            // Units and their scale factor are read once here, so a unit change made in the
            // document after construction is not picked up.
            _document = document ?? throw new ArgumentNullException(nameof(document));
            _units = MapUnits(document.Units);
            _toMeters = UnitConverter.ScaleFactorToMeters(_units);
        }

        // Элементы без идентификатора Revit и владеющие им группы Navisworks.
        // Считаются отдельно: такой элемент не получит GUID в файле и его нельзя
        // однозначно найти в модели — об этом пользователь должен знать.
        public int ElementsWithoutGuid { get; private set; }
        /// <summary>
        /// Count of elements whose identifier ElementIdResolver derived from an instance GUID. Like
        /// ElementsWithoutGuid, it accumulates across every clash converted by this instance and is
        /// never reset.
        /// </summary>
        public int ElementsFromInstanceGuid { get; private set; }

        public ClashDocumentInfo GetDocument()
        {
            // FilePath prefers the saved file name and falls back to CurrentFileName when FileName
            // is null or empty.
            var info = new ClashDocumentInfo
            {
                Title = _document.Title,
                FilePath = string.IsNullOrEmpty(_document.FileName) ? _document.CurrentFileName : _document.FileName,
                Units = _units,
            };

            // One entry per loaded model. A model with no file name is labelled with its root
            // item's display name, and its date stays null because FileDate rejects an empty path.
            foreach (var model in _document.Models)
            {
                var fileName = model.FileName;
                info.Models.Add(new ClashModelInfo
                {
                    FileName = string.IsNullOrEmpty(fileName) ? model.RootItem?.DisplayName : Path.GetFileName(fileName),
                    Date = FileDate(fileName),
                });
            }
            return info;
        }

        public IReadOnlyList<ClashTestInfo> GetTests()
        {
            var tests = new List<ClashTestInfo>();
            var collection = _document.GetClash().TestsData.Tests;

            // Index is the position in the raw collection, including entries that are not
            // ClashTest, so EnumerateClashes can index the same collection directly. A non-test
            // entry at position 0 gives the first test Index 1.
            for (var i = 0; i < collection.Count; i++)
            {
                if (!(collection[i] is ClashTest test)) continue;

                // ClashCount includes results inside nested groups, through CountResults.
                tests.Add(new ClashTestInfo
                {
                    Id = test.Guid.ToString("D", CultureInfo.InvariantCulture),
                    Name = test.DisplayName,
                    Index = i,
                    ClashCount = CountResults(test.Children),
                });
            }
            return tests;
        }

        /// <summary>
        /// As an iterator, nothing here runs until enumeration starts, and the index is checked
        /// against the collection as it is at that moment. An out-of-range index or a non-test
        /// entry yields an empty sequence rather than throwing.
        /// </summary>
        public IEnumerable<ClashItem> EnumerateClashes(ClashTestInfo test, CancellationToken cancellationToken)
        {
            var collection = _document.GetClash().TestsData.Tests;
            if (test.Index < 0 || test.Index >= collection.Count) yield break;
            if (!(collection[test.Index] is ClashTest clashTest)) yield break;

            foreach (var item in Walk(clashTest.Children, test, null, cancellationToken))
                yield return item;
        }

        public ClashViewpointData CreateViewpoint(ClashItem clash, SnapshotRequest snapshot, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only items produced by Walk carry a ClashResult as SourceHandle. Anything else gives
            // null instead of a viewpoint.
            var result = clash.SourceHandle as ClashResult;
            if (result == null) return null;

            var data = new ClashViewpointData();

            Viewpoint viewpoint;
            if (snapshot.Mode == SnapshotMode.AimAtClash)
            {
                // Как в Navisworks: вид действительно наведён на коллизию и впритык её
                // охватывает. Сохранённая камера стоит там, где когда-то стояла модель,
                // и ушедший в сторону вью течёт в BCF вместе с вьюпортом Revit.
                viewpoint = BuildAimedViewpoint(result, snapshot, data);
            }
            else
            {
                // Outside aim mode the stored viewpoint wins. Reconstruction from the clash point
                // is the fallback, and it sets a warning.
                viewpoint = TryGetStoredViewpoint(result) ?? BuildViewpointFor(result, data);
            }
            // Null means every strategy failed, so neither a camera nor a snapshot is produced.
            if (viewpoint == null) return null;

            // The camera is taken from the computed viewpoint, and the snapshot below renders that
            // same viewpoint.
            data.Camera = ToCamera(viewpoint);

            if (snapshot.Enabled)
                CaptureSnapshot(viewpoint, result, snapshot, data);

            return data;
        }

        public void RestoreView()
        {
            // Nothing to do unless a snapshot has changed the view since the last restore.
            if (!_viewChanged || _originalViewpoint == null) return;

            try
            {
                // Puts back the first saved view and clears the selection that HighlightClash set.
                _document.CurrentViewpoint.CopyFrom(_originalViewpoint);
                _document.CurrentSelection.Clear();
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("NavisworksClashSource.RestoreView", ex);
            }
            finally
            {
                // Cleared in finally, so a failed restore is not retried on the next call.
                _viewChanged = false;
            }
        }

        /// <summary>
        /// Flattens groups depth-first and joins group names with " / ". A result in group "Ducts"
        /// nested inside group "Level 2" gets "Level 2 / Ducts". Results lying directly under the
        /// test get a null group name.
        /// </summary>
        private IEnumerable<ClashItem> Walk(SavedItemCollection children, ClashTestInfo test, string groupName, CancellationToken cancellationToken)
        {
            foreach (var child in children)
            {
                // Checked before every child, so cancellation stops the enumeration between
                // results by throwing OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();

                if (child is ClashResultGroup group)
                {
                    var nested = string.IsNullOrWhiteSpace(groupName)
                        ? group.DisplayName
                        : groupName + " / " + group.DisplayName;

                    foreach (var nestedItem in Walk(group.Children, test, nested, cancellationToken))
                        yield return nestedItem;
                    continue;
                }

                // Children that are neither groups nor results are skipped.
                if (!(child is ClashResult result)) continue;

                ClashItem item = null;
                try
                {
                    item = ToClashItem(result, test, groupName);
                }
                catch (Exception ex)
                {
                    // Одна кривая запись не должна ронять весь экспорт.
                    PluginLogger.LogError("NavisworksClashSource.ToClashItem", ex);
                }

                // A result that failed conversion is logged and dropped, so the number yielded can
                // be lower than the test's ClashCount.
                if (item != null) yield return item;
            }
        }

        private ClashItem ToClashItem(ClashResult result, ClashTestInfo test, string groupName)
        {
            // SourceHandle keeps the result itself so that CreateViewpoint can work from it later.
            var clash = new ClashItem
            {
                TestId = test.Id,
                TestName = test.Name,
                GroupName = groupName,
                DisplayName = result.DisplayName,
                Status = result.Status.ToString(),
                AssignedTo = result.AssignedTo,
                ApprovedBy = result.ApprovedBy,
                SourceHandle = result,
            };

            // CreatedTime is optional, and without it CreatedDate stays unset. The offset of the
            // DateTimeOffset follows the Kind of the DateTime.
            if (result.CreatedTime.HasValue)
                clash.CreatedDate = new DateTimeOffset(result.CreatedTime.Value);

            // Distance and centre arrive in document units and are scaled to metres here.
            clash.DistanceMeters = result.Distance * _toMeters;
            clash.CenterMeters = ToMeters(result.Center);

            // Grid, elements and comments are filled in that order. Grid and comment failures are
            // caught inside their helpers, but an exception from FillElements reaches Walk and
            // drops the whole item.
            FillGridLocation(result, clash);
            FillElements(result, clash);
            FillComments(result, clash);

            return clash;
        }

        private void FillGridLocation(ClashResult result, ClashItem clash)
        {
            try
            {
                var grids = _document.Grids.ActiveSystem;
                // Without an active grid system, GridLocation and LevelName stay unset.
                if (grids == null) return;

                // ClosestIntersection receives the centre in document units, not metres.
                var intersection = grids.ClosestIntersection(result.Center);
                if (intersection == null) return;

                clash.GridLocation = intersection.DisplayName;
                // An intersection may have no level, and then LevelName becomes null.
                clash.LevelName = intersection.Level?.DisplayName;
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("NavisworksClashSource.GridLocation", ex);
            }
        }

        private void FillElements(ClashResult result, ClashItem clash)
        {
            // CompositeItem возвращает корневой элемент пары. Этого достаточно для
            // идентификатора: Navisworks хранит идентификатор Revit на уровне корня.
            AddElement(clash, result.CompositeItem1 ?? result.Item1);
            // Two attempts, item 1 then item 2. A side with neither a composite nor a plain item
            // adds nothing, so Elements ends with zero to two entries.
            AddElement(clash, result.CompositeItem2 ?? result.Item2);
        }

        private void AddElement(ClashItem clash, ModelItem item)
        {
            if (item == null) return;

            var element = ElementIdResolver.Resolve(item);
            // These counters accumulate over every clash, so an element appearing in several
            // clashes is counted each time.
            if (element.Origin == ElementIdOrigin.None) ElementsWithoutGuid++;
            if (element.Origin == ElementIdOrigin.IfcGuidFromInstanceGuid) ElementsFromInstanceGuid++;

            clash.Elements.Add(element);
        }

        private static void FillComments(ClashResult result, ClashItem clash)
        {
            try
            {
                foreach (var comment in result.Comments)
                {
                    // Comments with blank or whitespace-only bodies are skipped.
                    if (string.IsNullOrWhiteSpace(comment.Body)) continue;

                    // Comment status is stored as the text of its enum name.
                    clash.Comments.Add(new ClashCommentInfo
                    {
                        Author = comment.Author,
                        Text = comment.Body,
                        Date = new DateTimeOffset(comment.CreationDate),
                        Status = comment.Status.ToString(),
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure part-way through keeps the comments already added.
                PluginLogger.LogError("NavisworksClashSource.Comments", ex);
            }
        }

        // ==================================================================
        // ВЬЮПОРТ
        // ==================================================================

        private Viewpoint TryGetStoredViewpoint(ClashResult result)
        {
            // Returns null when the result has no saved view, when the method cannot be found, or
            // when it returns something other than a Viewpoint. Callers then fall back to
            // reconstruction.
            try
            {
                // Метод получения сохранённого вьюпоинта результата вызывается через
                // reflection: его может не оказаться в другой версии API.
                if (!result.HasSavedViewpoint) return null;

                var tests = _document.GetClash().TestsData;
                var method = tests.GetType().GetMethod("TestsViewpointForResult", BindingFlags.Public | BindingFlags.Instance);
                if (method == null) return null;

                return method.Invoke(tests, new object[] { result }) as Viewpoint;
            }
            catch (Exception ex)
            {
                // Устаревшие методы могут исчезнуть в новой версии — тогда реконструируем вид.
                PluginLogger.LogError("NavisworksClashSource.TestsViewpointForResult", ex);
                // Any reflection or invocation failure, including an exception thrown inside the
                // invoked method, is logged and treated as no stored view.
                return null;
            }
        }

        // Реконструкция камеры, когда сохранённого вьюпоинта нет: копия текущего вида
        // перемещается так, чтобы смотреть в точку коллизии.
        private Viewpoint BuildViewpointFor(ClashResult result, ClashViewpointData data)
        {
            try
            {
                // Works on a copy, so the document's current view is untouched. The copy keeps the
                // current rotation and projection.
                var viewpoint = _document.CurrentViewpoint.CreateCopy();

                // BoundingBox is preferred and ViewBounds is the fallback. With neither, the size
                // defaults to 1.
                var box = result.BoundingBox ?? result.ViewBounds;
                var center = result.Center;
                var maxSize = box == null ? 1.0 : Math.Max(Math.Max(box.Size.X, box.Size.Y), box.Size.Z);
                // A zero, negative or NaN largest side also falls back to 1 document unit.
                if (maxSize <= 0 || double.IsNaN(maxSize)) maxSize = 1.0;

                // Камера отступает от точки по своему же направлению взгляда.
                var distance = Math.Max(maxSize * 4.0, 1.0 / _toMeters);
                // The new position is the centre minus direction times distance. The current
                // viewing direction is kept, so the clash centre lies on the line of sight.
                var direction = CameraConverter.GetDirection(ToRotation(viewpoint.Rotation));

                viewpoint.Position = new Point3D(
                    center.X - direction.X * distance,
                    center.Y - direction.Y * distance,
                    center.Z - direction.Z * distance);

                // Orthographic views get a square extent of three times the largest side.
                // Perspective views keep their field of view.
                if (viewpoint.Projection == ViewpointProjection.Orthographic)
                    viewpoint.SetExtentsAtFocalDistance(maxSize * 3.0, maxSize * 3.0);

                // Set on every successful reconstruction, overwriting any warning already in data.
                data.Warning = "Для части коллизий сохранённый вид недоступен — камера построена по точке коллизии.";

                return viewpoint;
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("NavisworksClashSource.BuildViewpointFor", ex);
                return null;
            }
        }

        // Камера, наведённая на коллизию: смотрит в её центр и вмещает её габаритный
        // бокс с запасом на окружение.
        private Viewpoint BuildAimedViewpoint(ClashResult result, SnapshotRequest request, ClashViewpointData data)
        {
            try
            {
                // A copy again, so the aimed camera never touches the live view until a snapshot
                // applies it.
                var viewpoint = _document.CurrentViewpoint.CreateCopy();

                // Чистое наведение: смещения вида сбрасываются, иначе в вид закрадывается
                // остаток прошлого вьюпорта.
                viewpoint.RightOffsetFactor = 0;
                viewpoint.UpOffsetFactor = 0;

                var box = result.BoundingBox ?? result.ViewBounds;
                // The frame is the clash box grown on each side by FrameMargin.
                var frame = ClashIsolation.Expand(box, FrameMargin(box));

                viewpoint.PointAt(result.Center);
                // Without a frame the view is pointed at the centre but keeps its zoom.
                if (frame != null)
                {
                    viewpoint.ZoomBox(frame);
                    PluginLogger.Log(string.Format(
                        CultureInfo.InvariantCulture,
                        "BCF: кадр по габаритам {0:F2} x {1:F2} x {2:F2} ед. документа",
                        frame.Max.X - frame.Min.X,
                        frame.Max.Y - frame.Min.Y,
                        frame.Max.Z - frame.Min.Z));
                }

                return viewpoint;
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("NavisworksClashSource.BuildAimedViewpoint", ex);
                data.Warning = "Не удалось навести камеру на коллизию, взят текущий вид: " + ex.Message;
                // Falls back the same way as the non-aim path: stored view first, then
                // reconstruction, which replaces this warning with its own if it runs.
                return TryGetStoredViewpoint(result) ?? BuildViewpointFor(result, data);
            }
        }

        // Запас вокруг габарита: не меньше полуметра — контекст «что рядом» и в коллизии,
        // и при её изоляции должен остаться.
        private double FrameMargin(BoundingBox3D clashBox)
        {
            // Half a metre expressed in document units is the floor. With a factor of 0.001 that
            // is 500 units.
            var meters = 0.5 / _toMeters;
            if (clashBox == null) return meters;

            var size = Math.Max(clashBox.Max.X - clashBox.Min.X,
                       Math.Max(clashBox.Max.Y - clashBox.Min.Y, clashBox.Max.Z - clashBox.Min.Z));

            // Half the largest side or the floor, whichever is larger. A 2000 × 800 × 400 box gets
            // 1000, and a 300-unit box with a factor of 0.001 gets 500.
            return Math.Max(size * 0.5, meters);
        }

        private BcfCamera ToCamera(Viewpoint viewpoint)
        {
            var position = ToMeters(viewpoint.Position);
            var rotation = ToRotation(viewpoint.Rotation);
            // A non-positive aspect ratio falls back to 4:3.
            var aspect = viewpoint.AspectRatio > 0 ? viewpoint.AspectRatio : 4.0 / 3.0;

            if (viewpoint.Projection == ViewpointProjection.Orthographic)
            {
                var height = viewpoint.VerticalExtentAtFocalDistance;
                // A zero, negative or NaN height falls back to 1. The height is in document units
                // and is converted to metres like the position.
                if (height <= 0 || double.IsNaN(height)) height = 1.0;

                return CameraConverter.ToOrthogonal(position, rotation, height * _toMeters, aspect, LengthUnit.Meters);
            }

            // HeightField is treated as an angle in radians. A value outside the open range from 0
            // to π is replaced by π/4, which is 45 degrees.
            var fov = viewpoint.HeightField;
            if (fov <= 0 || fov >= Math.PI) fov = Math.PI / 4.0;

            return CameraConverter.ToPerspective(position, rotation, fov, aspect, LengthUnit.Meters);
        }

        // ==================================================================
        // СНИМОК И ИЗОЛЯЦИЯ
        // ==================================================================

        private void CaptureSnapshot(Viewpoint viewpoint, ClashResult result, SnapshotRequest request, ClashViewpointData data)
        {
            // Created up front so that the finally block restores it on every path, including the
            // early return when capture gives nothing.
            var isolation = new ClashIsolation(_document);
            try
            {
                // The user's view is saved only before the first change, so later snapshots do not
                // overwrite it with a snapshot view.
                if (_originalViewpoint == null)
                    _originalViewpoint = _document.CurrentViewpoint.CreateCopy();

                // Set before the view changes, so RestoreView still runs if a step below throws.
                _viewChanged = true;
                _document.CurrentViewpoint.CopyFrom(viewpoint);
                // The selection becomes the clashing pair before isolation and capture.
                HighlightClash(result);

                // Isolation is applied only in aim mode. Stored and reconstructed views are
                // captured without it.
                if (request.Mode == SnapshotMode.AimAtClash)
                    ApplyIsolation(isolation, result, request);

                if (!_warmedUp)
                {
                    // Первый кадр нужно только инициировать: камера Direct3D обновляется
                    // асинхронно, и первый реальный снимок бывает пустым.
                    SnapshotCapture.WarmUp(_document.ActiveView, request);
                    _warmedUp = true;
                }

                var captured = SnapshotCapture.Capture(_document.ActiveView, request, result.DisplayName);
                // A null capture leaves Snapshot unset and adds no warning.
                if (captured == null) return;

                data.Snapshot = captured.Png;
                data.SnapshotIsEmpty = captured.IsEmpty;

                // Blank is checked before empty. Either warning is added only when no earlier
                // warning exists, so a camera warning takes precedence.
                if (captured.IsBlank && string.IsNullOrEmpty(data.Warning))
                {
                    data.Warning = "Часть кадров Navisworks не отрисовал вовсе. Обычно это значит, что скрыто слишком многое или бюджет времени на кадр слишком мал. Подробности по каждому снимку — в журнале плагина.";
                }
                else if (captured.IsEmpty && string.IsNullOrEmpty(data.Warning))
                {
                    data.Warning = "Часть снимков вышла пустой: сцена не успевает отрисоваться. Увеличьте бюджет времени на кадр в настройках экспорта.";
                }
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("NavisworksClashSource.CaptureSnapshot", ex);
                data.Warning = "Снимок не снят: " + ex.Message;
            }
            finally
            {
                // Isolation is undone after each snapshot, while the view and selection stay
                // changed until RestoreView.
                isolation.Restore();
            }
        }

        private void ApplyIsolation(ClashIsolation isolation, ClashResult result, SnapshotRequest request)
        {
            // The overlay does not depend on the isolation mode. An isolation value not matched
            // below applies nothing beyond it.
            if (request.IncludeOverlay)
                isolation.Highlight(ClashItems(result), HighlightColor);

            // Габариты в единицах документа: запас задан в метрах.
            switch (request.Isolation)
            {
                case SnapshotIsolation.SectionBox:
                    // With a factor of 0.001, a 1 m margin grows the box by 1000 units.
                    isolation.ApplySectionBox(ClashIsolation.Expand(result.BoundingBox ?? result.ViewBounds, request.BoxMarginMeters / _toMeters));
                    break;

                case SnapshotIsolation.HideOthers:
                    isolation.HideOthers(ClashItems(result));
                    break;

                case SnapshotIsolation.SectionBoxAndHideOthers:
                    isolation.ApplySectionBox(ClashIsolation.Expand(result.BoundingBox ?? result.ViewBounds, request.BoxMarginMeters / _toMeters));
                    isolation.HideOthers(ClashItems(result));
                    break;

                case SnapshotIsolation.Ghost:
                    isolation.ApplySectionBox(ClashIsolation.Expand(result.BoundingBox ?? result.ViewBounds, request.BoxMarginMeters / _toMeters));
                    // Ghost still cuts with the section box, then renders the surroundings at
                    // SurroundingsTransparency instead of hiding them.
                    isolation.Ghost(ClashItems(result), SurroundingsTransparency);
                    break;
            }
        }

        private void HighlightClash(ClashResult result)
        {
            try
            {
                // Only composite items are selected here. Unlike ClashItems, the plain Item1 and
                // Item2 are not used as a fallback.
                var selection = new ModelItemCollection();
                if (result.CompositeItem1 != null) selection.Add(result.CompositeItem1);
                if (result.CompositeItem2 != null) selection.Add(result.CompositeItem2);

                _document.CurrentSelection.CopyFrom(selection);
            }
            catch (Exception ex)
            {
                // A selection failure is logged and the snapshot goes on without it.
                PluginLogger.LogError("NavisworksClashSource.HighlightClash", ex);
            }
        }

        private static ModelItem[] ClashItems(ClashResult result)
        {
            // Two entries, item 1 then item 2, each preferring the composite item. An entry is
            // null when its side has neither item.
            return new[] { result.CompositeItem1 ?? result.Item1, result.CompositeItem2 ?? result.Item2 };
        }

        // ==================================================================
        // ВСПОМОГАТЕЛЬНОЕ
        // ==================================================================

        // Счёт коллизий с учётом вложенных групп.
        private static int CountResults(SavedItemCollection children)
        {
            var count = 0;
            // Groups add their own recursive count, and any other entry that is not a result adds
            // nothing.
            foreach (var child in children)
            {
                if (child is ClashResultGroup group)
                    count += CountResults(group.Children);
                else if (child is ClashResult)
                    count++;
            }
            return count;
        }

        private Vector3 ToMeters(Point3D point)
        {
            // All three axes are scaled by the same factor. With a factor of 0.001, (1000, 2000,
            // 0) becomes (1, 2, 0).
            return new Vector3(point.X * _toMeters, point.Y * _toMeters, point.Z * _toMeters);
        }

        private static Rotation ToRotation(Rotation3D rotation)
        {
            // Copies the four components A to D, in order, into the converter's Rotation type.
            return new Rotation(rotation.A, rotation.B, rotation.C, rotation.D);
        }

        private static LengthUnit MapUnits(Autodesk.Navisworks.Api.Units units)
        {
            // Units are mapped by enum member name, so a Navisworks unit maps only when LengthUnit
            // has a member of the same name.
            if (Enum.TryParse(units.ToString(), out LengthUnit mapped)) return mapped;

            // Unmatched units are logged and treated as metres, so the scale factor becomes that
            // of metres.
            PluginLogger.Log("BCF: неизвестные единицы документа '" + units + "', принято за метры.");
            return LengthUnit.Meters;
        }

        private static DateTimeOffset? FileDate(string fileName)
        {
            try
            {
                // A missing or empty path, or any I/O or permission error caught below, gives null
                // instead of a date.
                if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName)) return null;
                // Last write time is local time, so the offset is the machine's local offset.
                return new DateTimeOffset(File.GetLastWriteTime(fileName));
            }
            catch { return null; }
        }
    }
}
