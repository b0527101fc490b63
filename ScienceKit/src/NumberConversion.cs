/*
 * Formats floats for display in three ways: within a character budget, with a fixed number of
 * decimals, or scaled with an SI prefix. It also packs dotted software versions into an int, one
 * byte per part, and unpacks them. The prefix and factor tables are shared by the engineering-unit
 * formatters.
 */
using System;
using System.Globalization;

namespace ScienceKit
{
    /// <summary>
    /// Various functions to convert numbers to strings. See also BitConverter.
    /// </summary>
    public static class NumberConversion
    {
        /// <summary>
        /// prefix and factor are parallel tables. Index i stands for 10^(3*(i-6)). Index 6 is the
        /// unscaled entry, and its '-' marks no prefix.
        /// </summary>
        private static char[] prefix = new char[] { 'a', 'f', 'p', 'n', 'µ', 'm', '-', 'k', 'M', 'G', 'T' };
        private static float[] factor = new float[] { 1e-18f, 1e-15f, 1e-12f, 1e-9f, 1e-6f, 1e-3f, 1, 1e3f, 1e6f, 1e9f, 1e12f };
        /// <summary>
        /// Converts a float (single-precision floating-point) number to a string
        /// without loosing accuracy and with a maximum number of characters
        /// </summary>
        /// <param name="Number">Floating point number to convert</param>
        /// <param name="MaxChars">Maximum number of characters to be used. 0 or negative for a fixed number of decimals.</param>
        public static string FormatFloat(float Number, int MaxChars)
        {
            if (float.IsNaN(Number)) return "n/a";
            if (Number == 0) return "0";
            float n = Math.Abs(Number);
            // For 4 to 8 characters, plain notation is used while the magnitude fits the budget,
            // otherwise scientific notation. Example with 4: 12345 exceeds 10000 and is formatted
            // as "1E4". Zero and negative MaxChars give 0 to 5 fixed decimals. Any other value
            // falls back to the default ToString. All results use the current culture.
            switch (MaxChars)
            {
                case 4:
                    if (n < 10000 && n >= 0.00999) return Number.ToString("0.##");
                    return Number.ToString("0E0");
                case 5:
                    if (n < 100000 && n >= 0.000999) return Number.ToString("0.###");
                    return Number.ToString("0.0E0");
                case 6:
                    if (n < 1e6 && n >= 9.99e-5) return Number.ToString("0.####");
                    return Number.ToString("0.00E0");
                case 7:
                    if (n < 1e7 && n >= 9.99e-6) return Number.ToString("0.#####");
                    return Number.ToString("0.000E0");
                case 8:
                    if (n < 1e8 && n >= 9.99e-7) return Number.ToString("0.######");
                    return Number.ToString("0.000E0");
                case 0:
                    return Number.ToString("0");
                case -1:
                    return Number.ToString("0.0");
                case -2:
                    return Number.ToString("0.00");
                case -3:
                    return Number.ToString("0.000");
                case -4:
                    return Number.ToString("0.0000");
                case -5:
                    return Number.ToString("0.00000");
                default:
                    return Number.ToString();
            }
        }

        public static string FormatFloatEngUnits(float x, string unit)
        {
            // If the unit already starts with a prefix from n to G (the '-' entry included), the
            // value is rescaled to base units and that prefix dropped. Example: 1500 with "mV"
            // becomes 1.5 formatted as "1.5 " plus "V", giving "1.5 V".
            if (unit.Length > 1)
                for (int i = 3; i < 10; i++) // if it starts with a prefix, don't add another one
                    if (unit[0] == prefix[i]) return FormatFloatEngUnits(x * factor[i]) + unit.Substring(1);

            return FormatFloatEngUnits(x) + unit;
        }

        public static string FormatFloatEngUnits(float x)
        {
            if (x == 0) return "0 ";
            // j is the power-of-thousand group of the magnitude. Example: 0.0047 gives log10
            // -2.33, divided by 3 is -0.78, floored to -1. That selects 1e-3 and 'm' and yields
            // "4.7 m".
            int j = (int)Math.Floor(Math.Log10(Math.Abs(x)) / 3);
            // Magnitudes from 1e15 upward or below 1e-18 have no prefix in the table and are shown
            // in scientific notation. The trailing space keeps the caller's unit separated.
            if (j > 4 || j < -6) return x.ToString("0.000E0") + " ";
            if (j == 0) return x.ToString("0.##") + " ";
            return (x / factor[j + 6]).ToString("0.##") + " " + prefix[j + 6];
        }

        public static string FormatFloatEngUnitsTime(float x)
        {
            if (x == 0) return "0 ";
            int j = (int)Math.Floor(Math.Log10(Math.Abs(x)) / 3);
            // Only sub-unit prefixes are used for times. Values of 1 and above stay plain, so 2500
            // stays "2500 " while 0.0025 becomes "2.5 m".
            if (j >= 0 || j < -6) return x.ToString("0.##") + " ";
            return (x / factor[j + 6]).ToString("0.##") + " " + prefix[j + 6];
        }

        /// <summary>
        /// Converts a software version like 1.3.6.10 to an integer 16975370
        /// </summary>
        public static int SoftwareVersionToInt(this string version)
        {
            // Each part is shifted into its own byte. Missing trailing parts count as zero, so
            // "1.3" gives 1*2^24 + 3*2^16. A part above 255 adds into the next higher byte.
            string[] Subs = version.Split('.');
            if (Subs.Length > 4) throw new ArgumentException("Can't parse software version");
            int n = int.Parse(Subs[0], NumberFormatInfo.InvariantInfo) * 256 * 256 * 256;
            if (Subs.Length > 1) n += int.Parse(Subs[1], NumberFormatInfo.InvariantInfo) * 256 * 256;
            if (Subs.Length > 2) n += int.Parse(Subs[2], NumberFormatInfo.InvariantInfo) * 256;
            if (Subs.Length > 3) n += int.Parse(Subs[3], NumberFormatInfo.InvariantInfo);
            return n;
        }

        /// <summary>
        /// Converts an integer to software version like 1.3.6.10
        /// </summary>
        public static string IntToSoftwareVersion(int value)
        {
            byte[] Bytes = BitConverter.GetBytes(value);
            return Bytes[3].ToString() + "." + Bytes[2].ToString() + "." + Bytes[1].ToString() + "." + Bytes[0].ToString();
        }
    }
}
