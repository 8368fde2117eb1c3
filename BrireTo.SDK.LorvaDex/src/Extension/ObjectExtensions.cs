/*
 * Tells whether a boxed value is a built-in numeric type, and turns a value into text with the
 * invariant culture so the output does not change with the machine's regional settings. The two
 * methods do not call each other, and ToInvariantString also formats TimeSpan and DateTime, which
 * IsNumber does not count as numbers.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// True only for a boxed sbyte, byte, short, ushort, int, uint, long, ulong, float, double
        /// or decimal. Null, strings of digits, chars, bools and enums give false, because is
        /// matches the exact boxed type.
        /// </summary>
        public static bool IsNumber(this object value)
        {
            return value is sbyte
                    || value is byte
                    || value is short
                    || value is ushort
                    || value is int
                    || value is uint
                    || value is long
                    || value is ulong
                    || value is float
                    || value is double
                    || value is decimal;
        }

        public static string ToInvariantString(this object value)
        {
            // Null gives an empty string rather than throwing.
            if (value == null)
            {
                return string.Empty;
            }

            if (value is sbyte sbyteValue)
            {
                return sbyteValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is byte byteValue)
            {
                return byteValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is short shortValue)
            {
                return shortValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is ushort ushortValue)
            {
                return ushortValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is int intValue)
            {
                return intValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is uint uintValue)
            {
                return uintValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is long longValue)
            {
                return longValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is ulong ulongValue)
            {
                return ulongValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is float floatValue)
            {
                return floatValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is double doubleValue)
            {
                return doubleValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is decimal decimalValue)
            {
                return decimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is TimeSpan timeSpanValue)
            {
                // The "c" format is the constant form, so 1 day, 2 hours and 3 minutes becomes
                // "1.02:03:00" on any machine.
                return timeSpanValue.ToString("c", System.Globalization.CultureInfo.InvariantCulture);
            }
            if (value is DateTime dateTimeValue)
            {
                // The invariant general pattern puts month before day and uses a 24-hour clock.
                return dateTimeValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Any other type falls back to its own ToString, which may still depend on the current
            // culture.
            return value.ToString();
        }
    }
}
