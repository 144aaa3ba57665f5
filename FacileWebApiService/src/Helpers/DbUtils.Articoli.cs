using System;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// DbUtils members called by the articles and stock files.
    /// </summary>
    public static partial class DbUtils
    {
        [ThreadStatic]
        private static bool _noSync;

        /// <summary>
        /// True when the stock counters are not to be adjusted on this thread. No caller turns it
        /// on, so a movement that is changed or deleted is always taken off the counters first.
        /// </summary>
        public static bool FlagNoSync()
        {
            return _noSync;
        }

        /// <summary>
        /// True for an Italian country code: blank, "IT" or "ITA" (any case, spaces ignored).
        /// </summary>
        public static bool IsItalian(string codnaz)
        {
            string naz = (codnaz ?? "").Trim().ToUpper();
            return naz == "" || naz == "IT" || naz == "ITA";
        }
    }
}
