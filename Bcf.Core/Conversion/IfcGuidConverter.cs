using System;
using System.Globalization;

namespace Bcf.Core.Conversion
{
    // IFC GUID: 128 бит GUID в 22 знаках алфавита IFC по 6 бит, первый знак несёт 2 бита.
    public static class IfcGuidConverter
    {
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public static bool IsValidIfcGuid(string value)
        {
            if (value == null || value.Length != 22 || value[0] < '0' || value[0] > '3') return false;
            foreach (var c in value)
            {
                if (Alphabet.IndexOf(c) < 0) return false;
            }
            return true;
        }

        public static string ToIfcGuid(Guid guid)
        {
            // Байты в порядке записи GUID: "N" — 32 шестнадцатеричные цифры подряд.
            var hex = guid.ToString("N");
            var bytes = new byte[16];
            for (int i = 0; i < 16; i++)
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);

            // Первый байт — два знака, затем пять групп по три байта — по четыре знака.
            var result = new char[22];
            result[0] = Alphabet[bytes[0] >> 6];
            result[1] = Alphabet[bytes[0] & 63];
            for (int group = 0; group < 5; group++)
            {
                int value = (bytes[1 + group * 3] << 16) | (bytes[2 + group * 3] << 8) | bytes[3 + group * 3];
                for (int k = 0; k < 4; k++)
                    result[2 + group * 4 + k] = Alphabet[(value >> (18 - 6 * k)) & 63];
            }
            return new string(result);
        }

        // UniqueId Revit: GUID (36 знаков), '-', 8 шестнадцатеричных цифр элемента.
        public static bool IsRevitUniqueId(string value)
        {
            Guid guid;
            uint element;
            return value != null && value.Length == 45 && value[36] == '-'
                && Guid.TryParseExact(value.Substring(0, 36), "D", out guid)
                && uint.TryParse(value.Substring(37), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out element);
        }

        // GUID экспорта Revit: последние 8 цифр GUID XOR номер элемента, затем сжатие IFC.
        public static string RevitUniqueIdToIfcGuid(string uniqueId)
        {
            if (!IsRevitUniqueId(uniqueId))
                throw new FormatException("Не UniqueId Revit: " + uniqueId);
            uint tail = uint.Parse(uniqueId.Substring(28, 8), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            uint element = uint.Parse(uniqueId.Substring(37), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            var guid = Guid.ParseExact(uniqueId.Substring(0, 28) + (tail ^ element).ToString("x8"), "D");
            return ToIfcGuid(guid);
        }
    }
}
