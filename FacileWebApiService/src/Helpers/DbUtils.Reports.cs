using System;
using System.Data.Odbc;
using System.Linq;

namespace FacileWebApiService.Helpers
{
    public static partial class DbUtils
    {
        /// <summary>
        /// Archive id of the current (not archived) database, as GetConnectionString takes it.
        /// </summary>
        public const int FREE_ARCH_ID = 0;

        /// <summary>
        /// True when the error says the database asked for does not exist (SQLSTATE 3D000, or the
        /// server's message on connecting to a missing database).
        /// </summary>
        public static bool IsDatabaseNotExist(OdbcException ex)
        {
            return ex.Errors.Cast<OdbcError>().Any(e => e.SQLState == "3D000")
                || ex.Message.IndexOf("database", StringComparison.OrdinalIgnoreCase) >= 0
                   && ex.Message.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
