using System;
using System.Text.RegularExpressions;

namespace FacileWebApiService.Extensions
{
    /// <summary>
    /// Tests and roundings on numbers called by the accounting and due-date files.
    /// </summary>
    public static partial class NumericExtensions
    {
        /// <summary>
        /// True when the value is zero once rounded to the given decimals.
        /// </summary>
        public static bool TestIfZero(this double value, int decimals = 5)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero) == 0.0;
        }

        /// <summary>
        /// The value rounded up (towards plus infinity) to the given decimals: 33.3333 gives 33.34
        /// with 2. Worked in decimal, so a value already at those decimals stays as it is.
        /// </summary>
        public static double MyCeil(this double value, int decimals)
        {
            decimal factor = (decimal)Math.Pow(10, decimals);
            return (double)(Math.Ceiling((decimal)value * factor) / factor);
        }
    }

    /// <summary>
    /// SQL text checks called by the payment batch files.
    /// </summary>
    public static partial class StringExtensions
    {
        private static readonly Regex SqlDanger = new Regex(
            @";|--|/\*|\*/|\b(DROP|DELETE|INSERT|UPDATE|ALTER|CREATE|TRUNCATE|EXEC|EXECUTE|GRANT|REVOKE|MERGE|CALL|COPY)\b",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// True when text that is put into an SQL statement as it is (a filter, a search, an
        /// order) holds a statement separator, a comment or a reserved word that changes data.
        /// </summary>
        public static bool SqlDangerCheck(this string s)
        {
            return !string.IsNullOrEmpty(s) && SqlDanger.IsMatch(s);
        }
    }
}
