/*
 * Immutable three-component value used for positions in metres and for unit directions; the writer
 * emits it as X, Y, Z elements.
 */
namespace Bcf.Core.Geometry
{
    // Точка или направление в мировых координатах.
    public struct Vector3
    {
        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }
}
