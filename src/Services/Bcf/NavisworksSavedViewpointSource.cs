/*
 * Lists Navisworks saved viewpoints and turns each one into BCF camera data, optionally with a PNG
 * snapshot. GetSavedViewpoints walks the saved-viewpoint tree recursively, builds folder paths,
 * and copies every comment whose body is not blank. The SavedViewpoint object travels in
 * SourceHandle so CreateViewpoint can use it later. CreateViewpoint scales positions to meters
 * with the units mapped once in the constructor. For a snapshot it copies the saved camera into
 * the document's current viewpoint. The first snapshot keeps a copy of the view that was current
 * before, and RestoreView puts it back, so RestoreView belongs after the last CreateViewpoint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Navisworks.Api;
using Bcf.Core.Clash;
using Bcf.Core.Conversion;
using Bcf.Core.Geometry;
using BcfCamera = Bcf.Core.Model.BcfCamera;

namespace LorroFen.Services.Bcf
{
    /// <summary>
    /// Основной источник видов — встроенные <c>Saved Viewpoints</c> Нависа.
    /// Это те виды, которые пользователь сохранил вручную, по ним и ведутся
    /// согласования, поэтому выгружаем именно их, со снимком сцены.
    /// </summary>
    internal sealed class NavisworksSavedViewpointSource : ISavedViewpointSource
    {
        private readonly Document _document;
        private readonly LengthUnit _units;

        /// <summary>Вид, с которого начался обход — возвращаемся на него после снимков.</summary>
        private Viewpoint _originalViewpoint;

        /// <summary>Менялся ли вид хоть раз; если нет — возвращать нечего.</summary>
        private bool _viewChanged;

        public NavisworksSavedViewpointSource(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
            // Units are mapped once here, and every ToCamera call scales by them.
            _units = MapUnits(document.Units);
        }

        /// <summary>
        /// Errors during the walk are logged, never thrown, and viewpoints found before the failure
        /// are still returned.
        /// </summary>
        public IReadOnlyList<SavedViewpointInfo> GetSavedViewpoints()
        {
            List<SavedViewpointInfo> found = new List<SavedViewpointInfo>();
            try
            {
                // A missing root gives null children, so Walk returns at once and the list stays
                // empty.
                Walk(_document.SavedViewpoints.RootItem?.Children, null, found);
            }
            catch (Exception exception)
            {
                PluginLogger.LogError("NavisworksSavedViewpointSource.GetSavedViewpoints", exception);
            }

            return found;
        }

        public ClashViewpointData CreateViewpoint(
            SavedViewpointInfo viewpoint, SnapshotRequest snapshot, System.Threading.CancellationToken cancellationToken)
        {
            // Cancellation is checked only here, before any camera change, and not during snapshot
            // capture.
            cancellationToken.ThrowIfCancellationRequested();
            // A handle that is not a SavedViewpoint yields null instead of an exception.
            if (!(viewpoint.SourceHandle is SavedViewpoint saved) || saved == null)
            {
                return null;
            }

            ClashViewpointData data = new ClashViewpointData();
            Viewpoint navisCamera = saved.Viewpoint;
            if (navisCamera == null)
            {
                return null;
            }

            // The camera is always converted, and the snapshot is added only on request.
            data.Camera = ToCamera(navisCamera);
            if (snapshot.Enabled)
            {
                CaptureSnapshot(navisCamera, viewpoint, snapshot, data);
            }

            return data;
        }

        public void RestoreView()
        {
            // Nothing is restored unless a snapshot actually moved the current view.
            if (!_viewChanged || _originalViewpoint == null)
            {
                return;
            }

            try
            {
                _document.CurrentViewpoint.CopyFrom(_originalViewpoint);
            }
            catch (Exception exception)
            {
                PluginLogger.LogError("NavisworksSavedViewpointSource.RestoreView", exception);
            }
            finally
            {
                // The flag is cleared even if the copy fails, so a second call does not retry.
                // _originalViewpoint is kept, so a later snapshot round returns to the same first
                // view.
                _viewChanged = false;
            }
        }

        /// <summary>
        /// Рекурсивный обход древа сохранённых видов. Навис хранит их папками,
        /// и вложенность терять нельзя — путь папки попадает в описание вида.
        /// </summary>
        private void Walk(
            SavedItemCollection items, string folderPath, List<SavedViewpointInfo> found)
        {
            // Null children end the recursion for empty folders.
            if (items == null)
            {
                return;
            }

            foreach (SavedItem item in items)
            {
                if (item is FolderItem folder)
                {
                    // For example, folder "Level 1" inside "Block A" gives "Block A / Level 1". A
                    // top-level folder uses its name alone, and views at the root get a null
                    // folder path.
                    string path = string.IsNullOrWhiteSpace(folderPath)
                        ? folder.DisplayName
                        : folderPath + " / " + folder.DisplayName;
                    Walk(folder.Children, path, found);
                    continue;
                }

                // Items that are neither folders nor viewpoints are skipped.
                if (!(item is SavedViewpoint saved) || saved == null)
                {
                    continue;
                }

                try
                {
                    found.Add(ToInfo(saved, folderPath));
                }
                catch (Exception exception)
                {
                    // Одно повреждённое сохранение не обрывает обход остальных.
                    PluginLogger.LogError("NavisworksSavedViewpointSource.ToInfo", exception);
                }
            }
        }

        private static SavedViewpointInfo ToInfo(SavedViewpoint saved, string folderPath)
        {
            // The "D" format gives the 36-character hyphenated GUID text.
            SavedViewpointInfo info = new SavedViewpointInfo
            {
                Id = saved.Guid.ToString("D", CultureInfo.InvariantCulture),
                Name = saved.DisplayName,
                FolderPath = folderPath,
                HasVisibilityOverrides = saved.ContainsVisibilityOverrides,
                SourceHandle = saved,
            };

            // Комментарии к виду Нависа уходят в комментарии BCF-топика — их
            // пишут согласующие, терять при переносе нельзя.
            try
            {
                // If enumeration throws, comments gathered so far are kept and the info is still
                // returned.
                foreach (Autodesk.Navisworks.Api.Comment comment in saved.Comments)
                {
                    // Blank comments are dropped, so they neither appear in the topic nor set
                    // CreatedDate.
                    if (string.IsNullOrWhiteSpace(comment.Body))
                    {
                        continue;
                    }

                    // The DateTimeOffset constructor uses the DateTime Kind: a UTC time gets a
                    // zero offset, while local and unspecified times get the local offset.
                    info.Comments.Add(new ClashCommentInfo
                    {
                        Author = comment.Author,
                        Text = comment.Body,
                        Date = new DateTimeOffset(comment.CreationDate),
                        Status = comment.Status.ToString(),
                    });

                    // Первый комментарий — стартовый; его дата создавала топик.
                    if (!info.CreatedDate.HasValue)
                    {
                        // On the first non-blank comment, Comments[0] is the entry just added.
                        // Later passes skip this because CreatedDate already has a value, and a
                        // view without such comments leaves CreatedDate as it was.
                        info.CreatedDate = info.Comments[0].Date;
                    }
                }
            }
            catch (Exception exception)
            {
                PluginLogger.LogError("NavisworksSavedViewpointSource.Comments", exception);
            }

            return info;
        }

        private void CaptureSnapshot(
            Viewpoint camera, SavedViewpointInfo viewpoint, SnapshotRequest request, ClashViewpointData data)
        {
            try
            {
                // Only the first snapshot saves the original view, so later snapshots do not
                // overwrite it with a saved camera.
                if (_originalViewpoint == null)
                {
                    _originalViewpoint = _document.CurrentViewpoint.CreateCopy();
                }

                // The flag is set before the camera changes, so RestoreView still tries to go back
                // if CopyFrom or the capture throws.
                _viewChanged = true;
                // The capture renders whatever is the current viewpoint, so the saved camera has
                // to become current first.
                _document.CurrentViewpoint.CopyFrom(camera);

                SnapshotCapture.Result capture = SnapshotCapture.Capture(
                    _document.ActiveView, request, viewpoint.FullName);
                // A null capture leaves the data without a snapshot and without a warning.
                if (capture == null)
                {
                    return;
                }

                data.Snapshot = capture.Png;
                data.SnapshotIsEmpty = capture.IsEmpty;
            }
            catch (Exception exception)
            {
                // Топик без снимка полезнее, чем аварийный обрыв всей выгрузки.
                PluginLogger.LogError("NavisworksSavedViewpointSource.CaptureSnapshot", exception);
                // The warning carries the exception message so the topic records why its snapshot
                // is missing.
                data.Warning = "Снимок вида «" + viewpoint.FullName + "» не снят: " + exception.Message;
            }
        }

        private BcfCamera ToCamera(Viewpoint viewpoint)
        {
            // Only position and orthographic extent are scaled. Rotation and field of view have no
            // length unit, and the result is always declared in meters.
            double metersPerUnit = UnitConverter.ScaleFactorToMeters(_units);

            Vector3 position = new Vector3(
                viewpoint.Position.X * metersPerUnit,
                viewpoint.Position.Y * metersPerUnit,
                viewpoint.Position.Z * metersPerUnit);

            // The quaternion components are copied in A, B, C, D order without change.
            Rotation rotation = new Rotation(
                viewpoint.Rotation.A, viewpoint.Rotation.B, viewpoint.Rotation.C, viewpoint.Rotation.D);

            // A non-positive aspect ratio falls back to 4:3, about 1.333.
            double aspectRatio = viewpoint.AspectRatio > 0 ? viewpoint.AspectRatio : 4.0 / 3.0;

            if (viewpoint.Projection == ViewpointProjection.Orthographic)
            {
                // Для орто-вида берётся высота кадра в точке фокусирования.
                double extentAtFocus = viewpoint.VerticalExtentAtFocalDistance;
                // Comparisons with NaN are false, so NaN needs its own test. The fallback extent
                // of 1.0 is in model units and is scaled to meters below.
                if (extentAtFocus <= 0 || double.IsNaN(extentAtFocus))
                {
                    extentAtFocus = 1.0;
                }

                return CameraConverter.ToOrthogonal(
                    position, rotation, extentAtFocus * metersPerUnit, aspectRatio, LengthUnit.Meters);
            }

            // Поле зрения Нависа — в радианах; вне (0, π) берётся 45°.
            double fieldOfView = viewpoint.HeightField;
            // The bounds are exclusive, so exactly 0 or exactly π also falls back.
            if (fieldOfView <= 0 || fieldOfView >= Math.PI)
            {
                fieldOfView = Math.PI / 4;
            }

            return CameraConverter.ToPerspective(
                position, rotation, fieldOfView, aspectRatio, LengthUnit.Meters);
        }

        private static LengthUnit MapUnits(Units units)
        {
            // A Units member maps only when a LengthUnit member has the same name, because this
            // overload compares case-sensitively. Anything else becomes meters.
            if (Enum.TryParse(units.ToString(), out LengthUnit mapped))
            {
                return mapped;
            }

            return LengthUnit.Meters;
        }
    }
}
