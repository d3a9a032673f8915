namespace Bcf.Core.Geometry
{
    // Кватернион хоста: A, B, C — векторная часть, D — скалярная.
    public struct Rotation
    {
        public Rotation(double a, double b, double c, double d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }
    }
}
