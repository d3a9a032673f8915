using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json;

namespace LorroFen.Utils
{
    /// <summary>
    /// Helper for applying section cuts after zooming to the selected element(s).
    /// Builds axis-aligned clipping planes just beyond the elements' bounding box
    /// and applies them to the active view via TrySetClippingPlanes().
    /// </summary>
    public static class SectionCutHelper
    {
        // Margin (metres) added around the element bounding box for clipping planes.
        private const double DefaultMargin = 0.15;

        // Built-in Navisworks command: "Show Only Selection" = zoom + SectionBox
        public const string CmdSectionFitSelection = "RoamerGUI_OM_SECTION_FIT_SELECTION";

        // Stores the ClippingPlanes string from before our cut so ClearCut() can restore it.
        private static string _savedClipState;

        // ── Execute a built-in command ────────────────────────────────────
        // Uses LcRmFrameworkInterface.GetImpl().ExecuteCommand() via reflection.
        public static bool ExecuteBuiltInCommand(string commandId)
        {
            try
            {
                // The framework types are internal to the Navisworks API assembly, so they are
                // looked up by name; any missing piece returns false rather than throwing.
                Assembly nav = typeof(Autodesk.Navisworks.Api.Application).Assembly;

                Type frameworkType = nav.GetType("Autodesk.Navisworks.Api.Interop.LcRmFrameworkInterface");
                Type contextType   = nav.GetType("Autodesk.Navisworks.Api.Interop.LcUCIPExecutionContext");

                if (frameworkType == null || contextType == null) return false;

                object impl = frameworkType
                    .GetMethod("GetImpl", BindingFlags.Public | BindingFlags.Static)
                    ?.Invoke(null, null);
                if (impl == null) return false;

                MethodInfo execute = frameworkType.GetMethod("ExecuteCommand",
                    new[] { typeof(string), contextType });
                if (execute == null) return false;

                // The command runs in the ribbon execution context, the same as a user clicking
                // the ribbon button.
                object ctx = Enum.Parse(contextType, "eRIBBON");
                execute.Invoke(impl, new object[] { commandId, ctx });
                return true;
            }
            catch
            {
                // Every reflection or command failure comes back as false, so callers cannot tell
                // the cause apart.
                return false;
            }
        }

        // ── Public entry point ────────────────────────────────────────────

        /// <summary>
        /// Computes the union bounding box of items using item.BoundingBox().
        /// </summary>
        public static BoundingBox3D ComputeBoundingBox(IEnumerable<ModelItem> items)
        {
            // Stays null when items is empty or no item has a box; callers must check for null.
            BoundingBox3D result = null;
            foreach (var item in items)
            {
                var bb = item.BoundingBox();
                if (bb == null) continue;
                // The first box is copied, and each later one widens it per axis. For example, X
                // ranges 0..2 and 1..5 give 0..5.
                if (result == null)
                    result = new BoundingBox3D(bb.Min, bb.Max);
                else
                    result = new BoundingBox3D(
                        new Point3D(
                            Math.Min(result.Min.X, bb.Min.X),
                            Math.Min(result.Min.Y, bb.Min.Y),
                            Math.Min(result.Min.Z, bb.Min.Z)),
                        new Point3D(
                            Math.Max(result.Max.X, bb.Max.X),
                            Math.Max(result.Max.Y, bb.Max.Y),
                            Math.Max(result.Max.Z, bb.Max.Z)));
            }
            return result;
        }

        // ── Public API ────────────────────────────────────────────────────

        public static bool ApplyBoxCut(View view, BoundingBox3D box)
            => ApplyCut(view, box, isPlane: false);

        public static bool ApplyPlaneCut(View view, BoundingBox3D box)
            => ApplyCut(view, box, isPlane: true);

        /// <summary>
        /// Applies clipping planes to the CURRENT (zoomed-in) viewpoint.
        /// Must be called AFTER the view has been zoomed to the target element.
        /// </summary>
        public static bool ApplyCut(View view, BoundingBox3D box, bool isPlane)
        {
            // Any exception, such as an empty box or a serialization error, is reported as false.
            try
            {
                // Save the document's original clip state on first use only.
                if (_savedClipState == null)
                    _savedClipState = SafeGetClippingPlanes(view);

                // fixedMargin: plane mode uses a fixed 15 cm gap.
                // box mode: proportional 5 % (floor 15 cm).
                double diag        = Math.Max(box.Max.X - box.Min.X,
                                       Math.Max(box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z));
                // Box mode example: an 8 m tall element gives a margin of max(0.15, 0.4) = 0.4; a
                // 1 m element stays at 0.15.
                double fixedMargin = isPlane ? DefaultMargin : Math.Max(DefaultMargin, diag * 0.05);

                // Both modes cut from Z_max downward.
                // Plane: one plane at the top of the model — hides ceiling above the element.
                // Box:   six planes closing the box — element is fully enclosed.
                // The plane is always horizontal (normal = -Z).
                object[] planes = isPlane
                    ? new object[] { MakePlane(new[] { 0.0,  0.0, -1.0}, -(box.Max.Z + fixedMargin)) }
                    : new object[]
                    {
                        MakePlane(new[] { 0.0,  0.0, -1.0}, -(box.Max.Z + fixedMargin)), // Z_max  top
                        MakePlane(new[] { 0.0,  0.0,  1.0},  (box.Min.Z - fixedMargin)), // Z_min  bottom
                        MakePlane(new[] {-1.0,  0.0,  0.0}, -(box.Max.X + fixedMargin)), // X_max
                        MakePlane(new[] { 1.0,  0.0,  0.0},  (box.Min.X - fixedMargin)), // X_min
                        MakePlane(new[] { 0.0, -1.0,  0.0}, -(box.Max.Y + fixedMargin)), // Y_max
                        MakePlane(new[] { 0.0,  1.0,  0.0},  (box.Min.Y - fixedMargin)), // Y_min
                    };

                // This anonymous object serializes to the JSON clip-plane layout that
                // TrySetClippingPlanes accepts; property names and nesting must stay as written.
                var clipObj = new
                {
                    name            = "ClipPlaneSet",
                    version         = 1,
                    clippings       = planes,           // array of ClipPlane objects
                    modified        = true,
                    enabled         = true
                };

                // The saved state is captured only when nothing is stored yet, so cuts applied one
                // after another still return to the state before the first cut.
                string clipJson = JsonConvert.SerializeObject(clipObj);
                // Apply to the active view.
                return view.TrySetClippingPlanes(clipJson);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Restores the document's original clip state.</summary>
        public static bool ClearCut(View view)
        {
            try
            {
                // A null or empty saved state skips the restore and falls through to the disabled
                // empty set.
                if (!string.IsNullOrEmpty(_savedClipState))
                {
                    bool ok = view.TrySetClippingPlanes(_savedClipState);
                    // Cleared even when the restore fails, so the next ApplyCut captures the
                    // current state again.
                    _savedClipState = null;
                    if (ok) return true;
                }

                // No saved state — apply an empty, disabled clip set.
                var clearObj = new
                {
                    name            = "ClipPlaneSet",
                    version         = 1,
                    clippings       = new object[0],
                    modified        = true,
                    enabled         = false
                };
                // Fallback: no planes and enabled false turns sectioning off instead of keeping
                // the last cut.
                string clearJson = JsonConvert.SerializeObject(clearObj);
                return view.TrySetClippingPlanes(clearJson);
            }
            catch { return false; }
        }

        // ── Private helpers ───────────────────────────────────────────────

        private static string SafeGetClippingPlanes(View view)
        {
            // Returns null on failure, so ApplyCut tries to capture the state again on its next
            // call.
            try   { return view.GetClippingPlanes(); }
            catch { return null; }
        }

        /// <summary>
        /// Creates a ClipPlane entry: { name, version, normal[3], distance, enabled }.
        /// </summary>
        private static object MakePlane(double[] normal, double distance)
        {
            // The normal points toward the kept side; distance is negated for the negative normals
            // so that each plane sits at the box face plus the margin.
            return new
            {
                name     = "ClipPlane",
                version  = 1,
                normal   = normal,
                distance = distance,
                enabled  = true
            };
        }
    }
}
