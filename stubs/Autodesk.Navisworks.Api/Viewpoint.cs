// Stand-in of the CAD host's API (Navisworks): the camera and the view, only the members the
// plug-in uses. Not the host's code; GenerateImage draws plain boxes, no rendering engine.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Navisworks.Api
{
    public enum ViewpointProjection
    {
        Perspective,
        Orthographic
    }

    public enum ImageGenerationStyle
    {
        Scene,
        ScenePlusOverlay
    }

    public enum ViewRedrawRequests
    {
        All
    }

    /// <summary>A camera: it looks along -Z of its own frame turned by Rotation, +Y up.</summary>
    public class Viewpoint
    {
        public Point3D Position { get; set; } = new Point3D(0, 0, 0);
        public Rotation3D Rotation { get; set; } = new Rotation3D(0, 0, 0, 1);
        public ViewpointProjection Projection { get; set; }
        public double AspectRatio { get; set; } = 4.0 / 3.0;

        /// <summary>The vertical field of view in radians (perspective).</summary>
        public double HeightField { get; set; } = Math.PI / 4;

        /// <summary>The height of the view (orthographic).</summary>
        public double VerticalExtentAtFocalDistance { get; internal set; } = 10;

        public double RightOffsetFactor { get; set; }
        public double UpOffsetFactor { get; set; }

        public Viewpoint CreateCopy() => (Viewpoint)MemberwiseClone();

        public void CopyFrom(Viewpoint other)
        {
            Position = other.Position;
            Rotation = other.Rotation;
            Projection = other.Projection;
            AspectRatio = other.AspectRatio;
            HeightField = other.HeightField;
            VerticalExtentAtFocalDistance = other.VerticalExtentAtFocalDistance;
            RightOffsetFactor = other.RightOffsetFactor;
            UpOffsetFactor = other.UpOffsetFactor;
        }

        /// <summary>Turns the camera to look at the point from where it stands.</summary>
        public void PointAt(Point3D point)
        {
            Vector3D direction = point.Minus(Position);
            if (direction.Length > 1e-12) Rotation = Rotation3D.LookAlong(direction);
        }

        /// <summary>Moves the camera along its direction until the box fills the view.</summary>
        public void ZoomBox(BoundingBox3D box)
        {
            double radius = Math.Max(box.Size.Length / 2, 1e-6);
            double distance = radius * 2;
            if (Projection == ViewpointProjection.Perspective)
            {
                double half = HeightField / 2;
                half = Math.Min(half, Math.Atan(Math.Tan(half) * AspectRatio));
                distance = radius / Math.Sin(half);
            }
            else
            {
                VerticalExtentAtFocalDistance = 2 * radius * Math.Max(1, 1 / AspectRatio);
            }
            Position = box.Center.Add(Rotation.Forward, -distance);
        }

        /// <summary>Sets the orthographic height so that width × height fits the view.</summary>
        public void SetExtentsAtFocalDistance(double width, double height)
        {
            VerticalExtentAtFocalDistance = Math.Max(height, width / AspectRatio);
        }
    }

    public class View
    {
        // No planes, sectioning off: the state of a freshly opened document.
        private const string NoClipping = "{\"name\":\"ClipPlaneSet\",\"version\":1,\"clippings\":[],\"modified\":false,\"enabled\":false}";

        private static readonly System.Drawing.Color Background = System.Drawing.Color.FromArgb(214, 222, 230);
        private static readonly System.Drawing.Color[] ModelColors =
        {
            System.Drawing.Color.FromArgb(170, 160, 140),
            System.Drawing.Color.FromArgb(80, 130, 190),
            System.Drawing.Color.FromArgb(200, 120, 70),
            System.Drawing.Color.FromArgb(110, 170, 100),
        };

        private readonly Document _document;
        private string _clippingPlanes = NoClipping;

        internal View(Document document)
        {
            _document = document;
        }

        public Viewpoint CurrentViewpoint => _document.CurrentViewpoint;

        public void CopyViewpointFrom(Viewpoint viewpoint) => _document.CurrentViewpoint.CopyFrom(viewpoint);

        public string GetClippingPlanes() => _clippingPlanes;

        /// <summary>Keeps the planes as given; false when the text is not JSON.</summary>
        public bool TrySetClippingPlanes(string json)
        {
            try
            {
                JObject.Parse(json);
            }
            catch (Exception)
            {
                return false;
            }
            _clippingPlanes = json;
            return true;
        }

        public void RequestDelayedRedraw(ViewRedrawRequests requests)
        {
        }

        /// <summary>Fits the current viewpoint to the selected items' box.</summary>
        public void FocusOnCurrentSelection()
        {
            var box = _document.CurrentSelection.SelectedItems.Select(i => i.BoundingBox()).Aggregate((BoundingBox3D)null, BoundingBox3D.Union);
            if (box != null) _document.CurrentViewpoint.ZoomBox(box);
        }

        /// <summary>
        /// Draws the visible items with geometry as filled rectangles (their boxes seen from the
        /// current viewpoint, far ones first) on a light background; with nothing in sight the
        /// frame stays black.
        /// </summary>
        public Bitmap GenerateImage(ImageGenerationStyle style, int width, int height, double budgetSeconds, bool wait)
        {
            var shapes = new List<(double Depth, RectangleF Rect, System.Drawing.Color Color)>();
            for (int i = 0; i < _document.Models.Count; i++)
            {
                foreach (ModelItem item in Visible(_document.Models[i].RootItem).Where(m => m.HasGeometry))
                {
                    var color = Shade(item, ModelColors[i % ModelColors.Length]);
                    var projected = Project(item.Geometry, width, height);
                    if (projected != null && color.A > 0) shapes.Add((projected.Value.Depth, projected.Value.Rect, color));
                }
            }

            var bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(shapes.Count == 0 ? System.Drawing.Color.Black : Background);
                foreach (var shape in shapes.OrderByDescending(s => s.Depth))
                {
                    using (var brush = new SolidBrush(shape.Color)) graphics.FillRectangle(brush, shape.Rect);
                }
            }
            return bitmap;
        }

        private static IEnumerable<ModelItem> Visible(ModelItem item) =>
            item == null || item.IsHidden ? Enumerable.Empty<ModelItem>() : new[] { item }.Concat(item.Children.SelectMany(Visible));

        // The nearest temporary colour and transparency on the item or above it.
        private static System.Drawing.Color Shade(ModelItem item, System.Drawing.Color color)
        {
            var chain = new[] { item }.Concat(item.Ancestors).ToList();
            Color temporary = chain.Select(i => i.TemporaryColor).FirstOrDefault(c => c != null);
            double transparency = chain.Select(i => i.TemporaryTransparency).FirstOrDefault(t => t != null) ?? 0;
            if (temporary != null) color = System.Drawing.Color.FromArgb(temporary.R, temporary.G, temporary.B);
            return System.Drawing.Color.FromArgb((int)Math.Round(255 * (1 - transparency)), color);
        }

        // The screen rectangle around the box's corners in front of the camera, and their mean depth.
        private (double Depth, RectangleF Rect)? Project(BoundingBox3D box, int width, int height)
        {
            Viewpoint viewpoint = _document.CurrentViewpoint;
            Vector3D right = viewpoint.Rotation.Right, up = viewpoint.Rotation.Up, forward = viewpoint.Rotation.Forward;
            double aspect = (double)width / height;
            var points = new List<(double X, double Y, double Depth)>();
            foreach (double x in new[] { box.Min.X, box.Max.X })
            foreach (double y in new[] { box.Min.Y, box.Max.Y })
            foreach (double z in new[] { box.Min.Z, box.Max.Z })
            {
                Vector3D d = new Point3D(x, y, z).Minus(viewpoint.Position);
                double depth = d.Dot(forward);
                double halfHeight = viewpoint.Projection == ViewpointProjection.Perspective
                    ? depth * Math.Tan(viewpoint.HeightField / 2)
                    : viewpoint.VerticalExtentAtFocalDistance / 2;
                if (depth <= 1e-6 || halfHeight <= 0) continue;
                double sx = (d.Dot(right) / (halfHeight * aspect) + 1) / 2 * width;
                double sy = (1 - d.Dot(up) / halfHeight) / 2 * height;
                points.Add((Math.Max(-width, Math.Min(2 * width, sx)), Math.Max(-height, Math.Min(2 * height, sy)), depth));
            }
            if (points.Count == 0) return null;
            float left = (float)points.Min(p => p.X), top = (float)points.Min(p => p.Y);
            var rect = new RectangleF(left, top, Math.Max(1, (float)points.Max(p => p.X) - left), Math.Max(1, (float)points.Max(p => p.Y) - top));
            return (points.Average(p => p.Depth), rect);
        }
    }
}
