/*
 * Formats integers as uppercase hexadecimal with a "0x" prefix, optionally zero-padded to a given
 * digit count.
 */
using System;

namespace WelveMex.Common
{
    public static class OsNumberExtensions
    {
        private static string ToHexString(Func<string, string> toString, int digit)
        {
            // A digit of -1 means no padding, so 255 gives "0xFF" and 255 with 4 gives "0x00FF". A
            // negative int shows its two's complement, so -1 gives "0xFFFFFFFF".
            return "0x" + toString("X"+(digit == -1 ? string.Empty : digit.ToString()));
        }

        public static string ToHexString(this int value, int digit = -1) => ToHexString(value.ToString, digit);
        public static string ToHexString(this uint value, int digit = -1) => ToHexString(value.ToString, digit);
        public static string ToHexString(this long value, int digit = -1) => ToHexString(value.ToString, digit);
        public static string ToHexString(this ulong value, int digit = -1) => ToHexString(value.ToString, digit);
    }
}
