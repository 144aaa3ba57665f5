using System.Data.Odbc;

// In the Helpers namespace: the models that call it import only FacileWebApiService.Helpers.
namespace FacileWebApiService.Helpers
{
    public static class ReportsExtensions
    {
        /// <summary>
        /// True when the error is a duplicate key (see DbUtils.IsDupKeyErr).
        /// </summary>
        public static bool IsDupKeyErr(this OdbcException ex)
        {
            return DbUtils.IsDupKeyErr(ex);
        }
    }
}
