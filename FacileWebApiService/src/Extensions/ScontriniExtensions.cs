using System;

namespace FacileWebApiService.Extensions
{
    /// <summary>
    /// Extensions called by the receipts and payments files (and by others with the same need).
    /// </summary>
    public static class ScontriniExtensions
    {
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
