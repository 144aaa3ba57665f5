/*
 * Declares an ODBC data-access contract in which every operation receives its OdbcConnection from
 * the caller. Reads take a table, a where text and a SQLParams list; inserts and updates take a
 * Dictionary<string, bool> field map and a source object, and some overloads also accept an
 * OdbcTransaction.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Dynamic;

namespace FacileWebApi.Helpers
{
    /// <summary>
    /// Accesso generico ai dati tramite ODBC
    /// </summary>
    internal interface IDbDataAccess
    {
        /// <summary>
        /// The four CQuery overloads differ only in their trailing parameters; limit and skip are
        /// uint, so negative values cannot be passed.
        /// </summary>
        List<ExpandoObject> CQuery(OdbcConnection connection, string table, string[] fields, string where, List<SQLParams> wparams, uint limit, uint skip, string order);
        List<ExpandoObject> CQuery(OdbcConnection connection, string table, string[] fields, string where, List<SQLParams> wparams, uint limit, uint skip, string order, string groupby);
        /// <summary>
        /// Among the CQuery overloads, only this one returns a Dictionary keyed by string instead
        /// of a List.
        /// </summary>
        Dictionary<string, ExpandoObject> CQuery(OdbcConnection connection, string table, string[] fields, string where, List<SQLParams> wparams, uint limit, uint skip, string order, string groupby, bool update, string id);
        List<ExpandoObject> CQuery(OdbcConnection connection, string table, string[] fields, string where, List<SQLParams> wparams, uint limit, uint skip, string order, string groupby, bool unionself, string[] uparams);

        /// <summary>
        /// Counts come back as uint, the same type as limit and skip.
        /// </summary>
        uint CCount(OdbcConnection connection, string table, string where, List<SQLParams> wparams, string order);
        uint CCount(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams, string order, string groupby);

        object CQueryScalar(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams);
        object CQueryScalar(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams, string groupBy);
        object CQueryScalarUCase(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams);
        /// <summary>
        /// The generic form returns the scalar typed as T rather than as object.
        /// </summary>
        T CQueryScalar<T>(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams);

        ExpandoObject CQuerySingle(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams);

        /// <summary>
        /// Inserts take the field map together with either a plain object or an ExpandoObject as
        /// the source.
        /// </summary>
        void CInsert(OdbcConnection connection, string table, Dictionary<string, bool> fields, object obj);
        /// <summary>
        /// Overloads that take an OdbcTransaction let several writes share one transaction supplied
        /// and owned by the caller.
        /// </summary>
        void CInsert(OdbcConnection connection, OdbcTransaction transaction, string table, Dictionary<string, bool> fields, object obj);
        void CInsert(OdbcConnection connection, OdbcTransaction transaction, string table, Dictionary<string, bool> fields, ExpandoObject obj);
        /// <summary>
        /// Unlike the other inserts, CInsertNoThrow also takes a where text.
        /// </summary>
        void CInsertNoThrow(OdbcConnection connection, OdbcTransaction transaction, string table, Dictionary<string, bool> fields, string where, object obj);

        void CUpdate(OdbcConnection connection, string table, Dictionary<string, bool> fields, object obj, string where);
        void CUpdate(OdbcConnection connection, string table, Dictionary<string, bool> fields, ExpandoObject obj, string where);
        void CUpdate(OdbcConnection connection, OdbcTransaction transaction, string table, Dictionary<string, bool> fields, object obj, string where);
        void CUpdate(OdbcConnection connection, OdbcTransaction transaction, string table, Dictionary<string, bool> fields, ExpandoObject obj, string where);

        void CDelete(OdbcConnection connection, OdbcTransaction transaction, string table, string where);
        void CDelete(OdbcConnection connection, string table, string where);

        void CLoadSchemas(OdbcConnection connection);
    }
}
