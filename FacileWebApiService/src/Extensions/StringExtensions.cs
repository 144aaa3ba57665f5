namespace FacileWebApiService.Extensions
{
    public static partial class StringExtensions
    {
        /// <summary>
        /// The string as an SQL literal, single quotes doubled; percentBefore and percentAfter add
        /// the LIKE wildcard on that side, escapeWildcards makes % and _ in the text literal.
        /// </summary>
        public static string SqlQuote(this string s, bool percentBefore = false, bool percentAfter = false, bool escapeWildcards = false)
        {
            s = (s ?? "").Replace("'", "''");
            if (escapeWildcards)
                s = s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            return "'" + (percentBefore ? "%" : "") + s + (percentAfter ? "%" : "") + "'";
        }
    }
}
