using Bcf.Core.Geometry;

namespace Bcf.Core.Model
{
    // Камера вида BCF; координаты и масштаб — в метрах.
    public sealed class BcfCamera
    {
        public Vector3 Position { get; set; }
        public Vector3 Direction { get; set; }
        public Vector3 UpVector { get; set; }

        // Ортогональная камера задаёт ViewToWorldScale, перспективная — FieldOfView.
        public bool IsOrthogonal { get; set; }

        // Вертикальный угол обзора в градусах.
        public double FieldOfView { get; set; }

        // Высота кадра в метрах.
        public double ViewToWorldScale { get; set; }

        public double AspectRatio { get; set; }
    }
}
