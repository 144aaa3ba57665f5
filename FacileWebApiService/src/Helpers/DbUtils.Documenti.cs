using System;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// DbUtils members called by the documents files.
    /// </summary>
    public static partial class DbUtils
    {
        [ThreadStatic]
        private static bool _flagService;

        [ThreadStatic]
        private static bool _flagModify;

        /// <summary>
        /// True when this thread writes on behalf of a service that may change rows of documents
        /// no longer acquired. No caller turns it on, so such rows are refused.
        /// </summary>
        public static bool FlagService()
        {
            return _flagService;
        }

        /// <summary>
        /// True when this thread may modify rows of confirmed documents. No caller turns it on.
        /// </summary>
        public static bool FlagModify()
        {
            return _flagModify;
        }
    }
}
