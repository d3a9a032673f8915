/*
 * Checks IfcGuidConverter's 22-character compression of GUIDs and Revit UniqueIds, its validation,
 * and CameraConverter's mapping of a host position, rotation and units into a metre-based BCF
 * camera.
 */
using System;
using Bcf.Core.Conversion;
using Bcf.Core.Geometry;
using Xunit;

namespace LorroFen.Tests
{
    public class BcfConversionTests
    {
        [Fact]
        public void IfcGuidCompressesGuidsAndRevitUniqueIdsAndRejectsMalformedInput()
        {
            string ifc = IfcGuidConverter.ToIfcGuid(new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301"));
            Assert.Equal("0$9GJWJuaHqveC0mNeB3C1", ifc);
            Assert.True(IfcGuidConverter.IsValidIfcGuid(ifc));

            // Последние 8 цифр GUID 7b73f3da XOR 0001fd0b = 7b720ed1.
            string uniqueId = "60f91daf-3dd7-4283-a86d-24137b73f3da-0001fd0b";
            Assert.True(IfcGuidConverter.IsRevitUniqueId(uniqueId));
            Assert.Equal("1W_HslFTT2WwXj91DxSWxH", IfcGuidConverter.RevitUniqueIdToIfcGuid(uniqueId));

            // Rejected in turn: a first character above 3, which in the compressed form carries
            // only the top two bits; a 21-character string; and a character outside the alphabet.
            Assert.False(IfcGuidConverter.IsValidIfcGuid("4$9GJWJuaHqveC0mNeB3C1"));
            Assert.False(IfcGuidConverter.IsValidIfcGuid("0$9GJWJuaHqveC0mNeB3C"));
            Assert.False(IfcGuidConverter.IsValidIfcGuid("0$9GJWJuaHqveC0mNeB3C-"));
            // The UniqueId check also demands that the last group be eight hex digits.
            Assert.False(IfcGuidConverter.IsRevitUniqueId("60f91daf-3dd7-4283-a86d-24137b73f3da-0001fdzz"));
            // A plain GUID without the element suffix cannot be converted and throws instead of
            // returning a value.
            Assert.Throws<FormatException>(() => IfcGuidConverter.RevitUniqueIdToIfcGuid("60f91daf-3dd7-4283-a86d-24137b73f3da"));
        }

        [Fact]
        public void CameraFollowsHostRotationAndIsStoredInMeters()
        {
            // Без поворота камера смотрит вдоль -Z, верх — +Y.
            var camera = CameraConverter.ToPerspective(new Vector3(1000, 2000, 3000), new Rotation(0, 0, 0, 1),
                Math.PI / 4, 1.5, LengthUnit.Millimeters);
            AssertVector(0, 0, -1, camera.Direction);
            AssertVector(0, 1, 0, camera.UpVector);
            AssertVector(1, 2, 3, camera.Position);
            Assert.Equal(45, camera.FieldOfView, 9);

            // Четверть оборота вокруг X: взгляд вдоль +Y, верх — +Z.
            double half = Math.Sqrt(0.5);
            // Here x and w are both the square root of 0.5, a 90-degree turn about X. In feet, z =
            // 10 becomes 3.048 m, and the view height of 10 becomes a ViewToWorldScale of 3.048.
            camera = CameraConverter.ToOrthogonal(new Vector3(0, 0, 10), new Rotation(half, 0, 0, half), 10, 1.5,
                LengthUnit.Feet);
            AssertVector(0, 1, 0, camera.Direction);
            AssertVector(0, 0, 1, camera.UpVector);
            AssertVector(0, 0, 3.048, camera.Position);
            Assert.True(camera.IsOrthogonal);
            Assert.Equal(3.048, camera.ViewToWorldScale, 9);
        }

        private static void AssertVector(double x, double y, double z, Vector3 actual)
        {
            Assert.Equal(x, actual.X, 9);
            Assert.Equal(y, actual.Y, 9);
            Assert.Equal(z, actual.Z, 9);
        }
    }
}
