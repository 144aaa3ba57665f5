using System;
using System.Data.Odbc;
using System.Linq;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// DbUtils members called by the accounting and due-date files.
    /// </summary>
    public static partial class DbUtils
    {
        /// <summary>
        /// True when the error says the table or view named does not exist (SQLSTATE 42P01, or the
        /// server's "does not exist" message), as a DROP VIEW of a view not there yet gives.
        /// </summary>
        public static bool IsViewNotExist(OdbcException ex)
        {
            return ex.Errors.Cast<OdbcError>().Any(e => e.SQLState == "42P01")
                || ex.Message.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
