using System;

namespace FacileWebApiService.Extensions
{
    /// <summary>
    /// Tests and roundings on numbers called by the accounting and due-date files.
    /// </summary>
    public static partial class NumericExtensions
    {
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
}
