using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Navisworks.Api;
using LorroFen.Utils;

namespace LorroFen.Services.Bcf
{
    /// <summary>
    /// Временное изолирование коллизии для viewpoint.
    /// 
    /// Все изменения только <b>временные</b>: как только закончился захват
    /// снапшота, <see cref="Restore"/> возвращает состояние пользователя, чтобы
    /// экспорт BCF не менял документ навсегда.
    /// </summary>
    internal sealed class ClashIsolation : IDisposable
    {
        private readonly Document _document;
        /// <summary>
        /// Each flag records only what this instance changed, so Restore undoes only that.
        /// </summary>
        private bool _sectionApplied;
        private bool _highlighted;
        private readonly List<ModelItem> _hidden = new List<ModelItem>();

        public ClashIsolation(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>Секущий бокс вокруг коллизии.</summary>
        public void ApplySectionBox(BoundingBox3D box)
        {
            if (box == null)
            {
                return;
            }
            try
            {
                bool applied = SectionCutHelper.ApplyBoxCut(_document.ActiveView, box);
                if (applied)
                {
                    // A cut that was not applied is not cleared later, so a section the user
                    // already had stays in place.
                    _sectionApplied = true;
                }
                PluginLogger.Log("BCF: секущий бокс " + (applied ? "применён" : "НЕ применён"));
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("ClashIsolation.ApplySectionBox", ex);
            }
        }

        /// <summary>
        /// Прячет всё, кроме элементов keep и их предков.
        /// 
        /// Прятать нужно только корни чужих ветвей: их потомки скрываются
        /// вместе с ними, поэтому отдельные вызовы для листьев не нужны.
        /// </summary>
        public void HideOthers(IEnumerable<ModelItem> keep)
        {
            try
            {
                // A HashSet drops duplicates, so one element listed twice for both sides of a
                // clash is handled once.
                HashSet<ModelItem> targets = new HashSet<ModelItem>(keep.Where(i => i != null));
                HashSet<ModelItem> ancestors = new HashSet<ModelItem>();
                foreach (ModelItem element in targets)
                {
                    foreach (ModelItem ancestor in element.Ancestors)
                    {
                        ancestors.Add(ancestor);
                    }
                }
                // Checked after the ancestor loop, so an empty keep set hides nothing and records
                // nothing.
                if (targets.Count == 0)
                {
                    return;
                }

                // Собираем ТОЛЬКО корни чужих ветвей — элементы, которые нужно
                // спрятать ЦЕЛИКОМ вместе с потомками.
                List<ModelItem> toHide = new List<ModelItem>();
                foreach (ModelItem root in _document.Models.RootItems)
                {
                    CollectSiblingsToHide(root, targets, ancestors, toHide);
                }

                // Уже скрытое повторно не прячем: это лишняя работа, а при
                // восстановлении такие ветви остаются скрытыми, как были.
                List<ModelItem> actuallyHide = toHide.Where(i => !i.IsHidden).ToList();
                PluginLogger.Log(string.Format(
                    CultureInfo.InvariantCulture,
                    "BCF: изоляция — целей {0}, предков {1}, прячем {2} ветвей (из них уже скрыто {3})",
                    targets.Count, ancestors.Count, actuallyHide.Count, toHide.Count - actuallyHide.Count));
                if (actuallyHide.Count == 0)
                {
                    return;
                }
                Stopwatch sw = Stopwatch.StartNew();
                // One batched call for all branches instead of one call per item.
                _document.Models.SetHidden(actuallyHide, true);
                sw.Stop();
                // Added only after SetHidden succeeds; if it throws, nothing is recorded and
                // Restore has nothing to show.
                _hidden.AddRange(actuallyHide);
                PluginLogger.Log("BCF: скрытие заняло " + sw.ElapsedMilliseconds + " мс");
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("ClashIsolation.HideOthers", ex);
            }
        }

        /// <summary>
        /// Временно закрашивает элементы заданным цветом.
        /// </summary>
        public void Highlight(IEnumerable<ModelItem> items, Color color)
        {
            try
            {
                var resolved = items.Where(i => i != null).ToList();
                if (resolved.Count == 0) return;

                // Temporary overrides leave the document's stored appearance unchanged; Restore
                // clears them all at once.
                _document.Models.OverrideTemporaryColor(resolved, color);
                _highlighted = true;
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("ClashIsolation.Highlight", ex);
            }
        }

        /// <summary>
        /// Делает все модели полупрозрачными, а элементы keep возвращает к
        /// непрозрачности (прозрачность 0). Порядок важен: сначала подложка
        /// на всех моделях, затем keep поверх неё.
        /// </summary>
        public void Ghost(IEnumerable<ModelItem> keep, double transparency)
        {
            try
            {
                // With nothing to keep, nothing is ghosted, so the whole model is never dimmed
                // with no focus.
                var keepList = keep.Where(i => i != null).ToList();
                if (keepList.Count == 0) return;
                var roots = _document.Models.RootItems.ToList();
                if (roots.Count == 0) return;
                // Один вызов на подложку всех корневых элементов.
                _document.Models.OverrideTemporaryTransparency(roots, transparency);
                // Keep — снова прозрачность 0, поверх подложки.
                _document.Models.OverrideTemporaryTransparency(keepList, 0.0);
                _highlighted = true;
                PluginLogger.Log(string.Format(CultureInfo.InvariantCulture,
                    "BCF: окружение сделано полупрозрачным ({0:P0}), моделей {1}",
                    transparency, roots.Count));
            }
            catch (Exception ex)
            {
                PluginLogger.LogError("ClashIsolation.Ghost", ex);
            }
        }

        public void Restore()
        {
            // ResetAllTemporaryMaterials also clears temporary colours or transparency set outside
            // this class, not only those set here.
            if (_highlighted)
            {
                try
                {
                    // Сбрасываются временные материалы (цвет и прозрачность).
                    _document.Models.ResetAllTemporaryMaterials();
                }
                catch (Exception ex)
                {
                    PluginLogger.LogError("ClashIsolation.ResetHighlight", ex);
                }
                finally
                {
                    // Flags and lists are cleared in finally, so a second Restore, for example
                    // from Dispose after an explicit call, does nothing even if the first one
                    // failed.
                    _highlighted = false;
                }
            }

            if (_hidden.Count > 0)
            {
                try
                {
                    _document.Models.SetHidden(_hidden, false);
                    PluginLogger.Log("BCF: изоляция снята, показано обратно " + _hidden.Count + " ветвей");
                }
                catch (Exception ex)
                {
                    PluginLogger.LogError("ClashIsolation.RestoreHidden", ex);
                }
                finally
                {
                    _hidden.Clear();
                }
            }

            if (_sectionApplied)
            {
                try
                {
                    SectionCutHelper.ClearCut(_document.ActiveView);
                }
                catch (Exception ex)
                {
                    PluginLogger.LogError("ClashIsolation.ClearCut", ex);
                }
                finally
                {
                    _sectionApplied = false;
                }
            }
        }

        public void Dispose()
        {
            // Makes a using block restore the view even when snapshot capture throws.
            Restore();
        }

        /// <summary>
        /// Бокс, расширенный на margin во все стороны.
        /// </summary>
        public static BoundingBox3D Expand(BoundingBox3D box, double margin)
        {
            if (box == null)
            {
                return null;
            }
            // A zero or negative margin returns the same instance rather than shrinking the box.
            if (margin <= 0)
            {
                return box;
            }
            // With margin 0.5, a box from (0,0,0) to (1,1,1) becomes (-0.5,-0.5,-0.5) to
            // (1.5,1.5,1.5).
            return new BoundingBox3D(
                new Point3D(box.Min.X - margin, box.Min.Y - margin, box.Min.Z - margin),
                new Point3D(box.Max.X + margin, box.Max.Y + margin, box.Max.Z + margin));
        }

        /// <summary>
        /// Обходит дерево сверху вниз. Цели не трогаются; элемент вне целей и
        /// вне предков уходит целиком. В потомков спускаемся только через
        /// предков целей.
        /// </summary>
        private static void CollectSiblingsToHide(
            ModelItem node,
            HashSet<ModelItem> targets,
            HashSet<ModelItem> ancestors,
            List<ModelItem> toHide)
        {
            // A target stops the descent, so its own children stay visible.
            if (targets.Contains(node))
            {
                return;
            }
            // A node that is neither a target nor an ancestor is hidden as a whole subtree; its
            // descendants are never visited.
            if (!ancestors.Contains(node))
            {
                toHide.Add(node);
                return;
            }
            foreach (ModelItem child in node.Children)
            {
                CollectSiblingsToHide(child, targets, ancestors, toHide);
            }
        }
    }
}
