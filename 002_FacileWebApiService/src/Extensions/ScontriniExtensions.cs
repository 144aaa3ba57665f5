using System;
using System.Text;

namespace FacileWebApiService.Extensions
{
    /// <summary>
    /// Extensions called by the receipts and payments files (and by others with the same need).
    /// </summary>
    public static class ScontriniExtensions
    {
        /// <summary>
        /// True when the value is zero once rounded to the given decimals.
        /// </summary>
        public static bool TestIfZero(this double value, int decimals = 5)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero) == 0.0;
        }

        public static bool TestIfZero(this float value, int decimals = 5)
        {
            return TestIfZero((double)value, decimals);
        }

        /// <summary>
        /// The text with its URI escapes (%20, %2F ...) decoded; null gives "".
        /// </summary>
        public static string DecodeUri(this string s)
        {
            return Uri.UnescapeDataString(s ?? "");
        }

        /// <summary>
        /// The text as UTF-8 bytes in Base64.
        /// </summary>
        public static string ToBase64(this string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        /// <summary>
        /// The text centred in a field of the given width, padded with spaces on both sides (the
        /// odd space goes to the right); longer text is returned as it is.
        /// </summary>
        public static string PadCenter(this string s, int totalWidth)
        {
            s = s ?? "";
            if (s.Length >= totalWidth)
                return s;
            int left = (totalWidth - s.Length) / 2;
            return s.PadLeft(s.Length + left).PadRight(totalWidth);
        }
    }
}
