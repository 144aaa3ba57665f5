using System;

namespace FacileWebApiService.Extensions
{
    /// <summary>
    /// Numeric helpers called by the document totals and prints.
    /// </summary>
    public static partial class NumericExtensions
    {
        /// <summary>
        /// Decimal places used by the document calculations.
        /// </summary>
        public static class DecPlaces
        {
            public const int TOT_DECIMAL_PLACES = 2;
        }

        /// <summary>
        /// Cuts value to the given decimals towards minus infinity: MyFloor(12.349, 2) = 12.34.
        /// </summary>
        public static double MyFloor(double value, int decimals)
        {
            double factor = Math.Pow(10, decimals);
            // The small epsilon keeps values like 0.29 (stored as 0.28999...) at 0.29.
            return Math.Floor(value * factor + 1e-9) / factor;
        }

        private static readonly string[] Units =
        {
            "zero", "uno", "due", "tre", "quattro", "cinque", "sei", "sette", "otto", "nove",
            "dieci", "undici", "dodici", "tredici", "quattordici", "quindici", "sedici",
            "diciassette", "diciotto", "diciannove"
        };

        private static readonly string[] Tens =
        {
            "", "", "venti", "trenta", "quaranta", "cinquanta", "sessanta", "settanta", "ottanta", "novanta"
        };

        /// <summary>
        /// Whole part of value written in Italian words, as on a cheque: 123 gives
        /// "centoventitre", 1000 "mille", 2021 "duemilaventuno".
        /// </summary>
        public static string CifreToLettere(double value)
        {
            long n = (long)Math.Floor(Math.Abs(value));
            string words = n == 0 ? Units[0] : Words(n);
            return value < 0 ? "meno" + words : words;
        }

        private static string Words(long n)
        {
            if (n == 0)
                return "";
            if (n < 20)
                return Units[n];
            if (n < 100)
            {
                string t = Tens[n / 10];
                long u = n % 10;
                // venti + uno -> ventuno, trenta + otto -> trentotto
                if (u == 1 || u == 8)
                    t = t.Substring(0, t.Length - 1);
                return t + (u == 0 ? "" : Units[u]);
            }
            if (n < 1000)
            {
                long h = n / 100;
                long r = n % 100;
                string c = (h == 1 ? "" : Units[h]) + "cento";
                // cento + ottanta -> centottanta
                if (r / 10 == 8)
                    c = c.Substring(0, c.Length - 1);
                return c + Words(r);
            }
            if (n < 1000000)
            {
                long m = n / 1000;
                return (m == 1 ? "mille" : Words(m) + "mila") + Words(n % 1000);
            }
            if (n < 1000000000)
            {
                long m = n / 1000000;
                return (m == 1 ? "unmilione" : Words(m) + "milioni") + Words(n % 1000000);
            }
            long b = n / 1000000000;
            return (b == 1 ? "unmiliardo" : Words(b) + "miliardi") + Words(n % 1000000000);
        }
    }
}
