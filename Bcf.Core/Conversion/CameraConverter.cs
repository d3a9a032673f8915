/*
 * Converts a host camera pose into a BcfCamera in metres. Create scales the position by the unit's
 * metre factor and rotates the host's view axis and up axis into world space through the
 * quaternion. ToPerspective then stores the field of view in degrees. ToOrthogonal sets the
 * orthogonal flag and converts the view height to metres.
 */
using System;
using Bcf.Core.Geometry;
using Bcf.Core.Model;

namespace Bcf.Core.Conversion
{
    // Камера хоста смотрит вдоль -Z своей системы, верх — +Y; поворот переводит эту систему в мир.
    public static class CameraConverter
    {
        public static Vector3 GetDirection(Rotation rotation)
        {
            // With the identity rotation (0, 0, 0, 1), every cross term is zero and the result is
            // (0, 0, -1) unchanged.
            return Rotate(rotation, new Vector3(0, 0, -1));
        }

        public static BcfCamera ToPerspective(Vector3 position, Rotation rotation, double fieldOfViewRadians,
            double aspectRatio, LengthUnit unit)
        {
            var camera = Create(position, rotation, aspectRatio, unit);
            // Radians to degrees, as BcfCamera expects; for example π/3 becomes 60.
            camera.FieldOfView = fieldOfViewRadians * 180.0 / Math.PI;
            return camera;
        }

        public static BcfCamera ToOrthogonal(Vector3 position, Rotation rotation, double viewHeight,
            double aspectRatio, LengthUnit unit)
        {
            var camera = Create(position, rotation, aspectRatio, unit);
            camera.IsOrthogonal = true;
            // The view height is in host units like the position, so a 10-foot height becomes
            // 3.048 m.
            camera.ViewToWorldScale = viewHeight * UnitConverter.ScaleFactorToMeters(unit);
            return camera;
        }

        private static BcfCamera Create(Vector3 position, Rotation rotation, double aspectRatio, LengthUnit unit)
        {
            // Only the position is scaled. Direction and up vector are unit-free rotations, and an
            // undefined unit throws before any camera is built.
            double scale = UnitConverter.ScaleFactorToMeters(unit);
            return new BcfCamera
            {
                Position = new Vector3(position.X * scale, position.Y * scale, position.Z * scale),
                Direction = GetDirection(rotation),
                UpVector = Rotate(rotation, new Vector3(0, 1, 0)),
                AspectRatio = aspectRatio
            };
        }

        // v' = v + 2d(q × v) + 2q × (q × v) для единичного кватерниона q = (a, b, c), d.
        private static Vector3 Rotate(Rotation q, Vector3 v)
        {
            // Computes t = 2(q × v) first, so the result is v + d·t + q × t with no matrix. For a
            // 90° turn about Y, q = (0, 0.7071, 0, 0.7071) maps (0, 0, -1) to (-1, 0, 0).
            double tx = 2 * (q.B * v.Z - q.C * v.Y);
            double ty = 2 * (q.C * v.X - q.A * v.Z);
            double tz = 2 * (q.A * v.Y - q.B * v.X);
            return new Vector3(
                v.X + q.D * tx + (q.B * tz - q.C * ty),
                v.Y + q.D * ty + (q.C * tx - q.A * tz),
                v.Z + q.D * tz + (q.A * ty - q.B * tx));
        }
    }
}
