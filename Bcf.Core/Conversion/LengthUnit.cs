namespace Bcf.Core.Conversion
{
    // Имена совпадают с единицами хоста: источники сопоставляют их по имени.
    public enum LengthUnit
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
}
