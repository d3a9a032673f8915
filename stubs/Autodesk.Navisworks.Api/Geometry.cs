// Stand-in of the CAD host's API (Navisworks): points, boxes, rotations, colours and units,
// only the members the plug-in uses. Not the host's code.
using System;

namespace Autodesk.Navisworks.Api
{
    public enum Units
    {
        Meters,
        Centimeters,
        Millimeters,
        Feet,
        Inches,
        Yards,
        Kilometers,
        Micrometers,
        Microinches,
        Mils,
        Miles
    }

    public class Point3D
    {
        public Point3D(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        internal Point3D Add(Vector3D v, double scale) => new Point3D(X + v.X * scale, Y + v.Y * scale, Z + v.Z * scale);

        internal Vector3D Minus(Point3D p) => new Vector3D(X - p.X, Y - p.Y, Z - p.Z);
    }

    public class Vector3D
    {
        public Vector3D(double x, double y, double z)
        {
            X = x; Y = y; Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        internal double Length => Math.Sqrt(Dot(this));

        internal double Dot(Vector3D v) => X * v.X + Y * v.Y + Z * v.Z;

        internal Vector3D Cross(Vector3D v) => new Vector3D(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        internal Vector3D Normalize() => new Vector3D(X / Length, Y / Length, Z / Length);
    }

    public class BoundingBox3D
    {
        public BoundingBox3D(Point3D min, Point3D max)
        {
            Min = min; Max = max;
        }

        public Point3D Min { get; }
        public Point3D Max { get; }
        public Vector3D Size => Max.Minus(Min);

        internal Point3D Center => Min.Add(Size, 0.5);

        // Either box may be null; null only when both are.
        internal static BoundingBox3D Union(BoundingBox3D a, BoundingBox3D b)
        {
            if (a == null || b == null) return a ?? b;
            return new BoundingBox3D(
                new Point3D(Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z)),
                new Point3D(Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z)));
        }
    }

    /// <summary>
    /// Quaternion: A, B, C the vector part, D the scalar part. It turns the camera's own frame
    /// (looking along -Z, +Y up) into the world.
    /// </summary>
    public class Rotation3D
    {
        public Rotation3D(double a, double b, double c, double d)
        {
            A = a; B = b; C = c; D = d;
        }

        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }

        public Vector3D Forward => Rotate(new Vector3D(0, 0, -1));

        internal Vector3D Up => Rotate(new Vector3D(0, 1, 0));

        internal Vector3D Right => Rotate(new Vector3D(1, 0, 0));

        internal Vector3D Rotate(Vector3D v)
        {
            // v + 2D(q × v) + 2q × (q × v)
            double tx = 2 * (B * v.Z - C * v.Y), ty = 2 * (C * v.X - A * v.Z), tz = 2 * (A * v.Y - B * v.X);
            return new Vector3D(
                v.X + D * tx + (B * tz - C * ty),
                v.Y + D * ty + (C * tx - A * tz),
                v.Z + D * tz + (A * ty - B * tx));
        }

        // The rotation of a camera looking along direction with world +Z as up (+Y when looking
        // straight up or down).
        internal static Rotation3D LookAlong(Vector3D direction)
        {
            Vector3D d = direction.Normalize();
            Vector3D up = d.Cross(new Vector3D(0, 0, 1)).Length < 1e-9 ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1);
            Vector3D r = d.Cross(up).Normalize();
            Vector3D u = r.Cross(d);
            // Columns of the matrix: camera X → r, Y → u, Z → -d.
            double m00 = r.X, m01 = u.X, m02 = -d.X;
            double m10 = r.Y, m11 = u.Y, m12 = -d.Y;
            double m20 = r.Z, m21 = u.Z, m22 = -d.Z;
            double trace = m00 + m11 + m22;
            double s;
            if (trace > 0)
            {
                s = Math.Sqrt(trace + 1) * 2;
                return new Rotation3D((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, s / 4);
            }
            if (m00 > m11 && m00 > m22)
            {
                s = Math.Sqrt(1 + m00 - m11 - m22) * 2;
                return new Rotation3D(s / 4, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                s = Math.Sqrt(1 + m11 - m00 - m22) * 2;
                return new Rotation3D((m01 + m10) / s, s / 4, (m12 + m21) / s, (m02 - m20) / s);
            }
            s = Math.Sqrt(1 + m22 - m00 - m11) * 2;
            return new Rotation3D((m02 + m20) / s, (m12 + m21) / s, s / 4, (m10 - m01) / s);
        }
    }

    public class Color
    {
        private Color(byte r, byte g, byte b)
        {
            R = r; G = g; B = b;
        }

        internal byte R { get; }
        internal byte G { get; }
        internal byte B { get; }

        public static Color FromByteRGB(byte r, byte g, byte b) => new Color(r, g, b);
    }
}
