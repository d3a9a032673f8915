/*
 * Gives the number of metres in one unit of each LengthUnit. CameraConverter multiplies host
 * positions and orthogonal view heights by this factor.
 */
using System;

namespace Bcf.Core.Conversion
{
    public static class UnitConverter
    {
        // Сколько метров в одной единице.
        public static double ScaleFactorToMeters(LengthUnit unit)
        {
            switch (unit)
            {
                case LengthUnit.Meters: return 1.0;
                case LengthUnit.Centimeters: return 0.01;
                case LengthUnit.Millimeters: return 0.001;
                // International foot; inches, mils and microinches follow from 0.0254 m per inch.
                case LengthUnit.Feet: return 0.3048;
                case LengthUnit.Inches: return 0.0254;
                case LengthUnit.Yards: return 0.9144;
                case LengthUnit.Kilometers: return 1000.0;
                case LengthUnit.Micrometers: return 1e-6;
                case LengthUnit.Microinches: return 2.54e-8;
                case LengthUnit.Mils: return 2.54e-5;
                case LengthUnit.Miles: return 1609.344;
                // An integer cast to LengthUnit outside the named members throws here rather than
                // falling back to metres.
                default: throw new ArgumentOutOfRangeException(nameof(unit));
            }
        }
    }
}
