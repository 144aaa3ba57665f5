/*
 * Builds SQL text from table names, field lists and filter fragments passed in by the caller, runs
 * it over an ODBC connection, and turns result rows into ExpandoObject instances whose members are
 * named after the columns. The read methods share one row-mapping pattern: column names come from
 * the reader's schema table, string values lose their trailing spaces, and database nulls stay as
 * DBNull. The write methods reflect over an object's public properties or an ExpandoObject's
 * members and bind one positional parameter per column. They either run inside the caller's
 * OdbcTransaction or open and commit their own. CLoadSchemas fills a per-instance schema cache
 * that GetColType reads, so it must run first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data.Odbc;
using System.Data;
using System.Dynamic;

using Mustachio;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

namespace FacileWebApi.Helpers
{
    /// <summary>
    /// The only instance state is the schema cache. Every query method takes its connection as an
    /// argument and neither opens nor closes it, except CLoadSchemas, so callers pass a connection
    /// that is already open.
    /// </summary>
    public class DBAccess : IDbDataAccess
    {
        /// <summary>
        /// Maps a table name to the schema table that GetSchemaTable returned for that table.
        /// CLoadSchemas fills it and GetColType searches it row by row. A table appears only if it
        /// held at least one row when loaded.
        /// </summary>
        private Dictionary<string, DataTable> schemas = new Dictionary<string, DataTable>();

        public DBAccess()
        {

        }

        /// <summary>
        /// Builds and runs a SELECT and returns one ExpandoObject per row. Example: table "t",
        /// fields {"a","b"}, where "x=?", limit 10, skip 20, order "a" gives "SELECT TOP 10 SKIP 20
        /// a,b FROM t WHERE x=? ORDER BY a". The ODBC provider binds parameters by position, so
        /// wparams must follow the order of the ? marks in where; the "@"-prefixed names play no
        /// part in matching.
        /// </summary>
        public List<ExpandoObject> CQuery(OdbcConnection connection, string table, string[] fields, string where, List<SQLParams> wparams, uint limit, uint skip, string order)
        {
            List<ExpandoObject> data = null;

            data = new List<ExpandoObject>();

            // A limit or skip of 0 leaves its keyword out. With both at 0 the prefix is empty and
            // only extra spaces remain in the query.
            string prop = (limit > 0) ? "TOP " + limit.ToString() : "";
            prop += (skip > 0) ? " SKIP " + skip.ToString() : "";


            // order and where are tested against the empty string only; an empty value drops the
            // clause.
            string sorder = (order != "") ? ("ORDER BY " + order) : "";
            if (where != "" )
            {
                where = "WHERE " + where;
            }

            string sfields = "";

            // Null or empty fields selects every column with *.
            if(fields != null && fields.Length > 0)
            {
                foreach(string field in fields)
                {
                    // Fields are joined with commas and no spaces, in the given order. Each entry
                    // goes into the query as SQL text, so an expression such as "SUM(a) AS s" is
                    // taken as written.
                    sfields += (sfields == "") ? field :  "," + field;
                }
            }
            else
            {
                sfields = "*";
            }

            // Parts are joined with single spaces even when they are empty, so unused clauses only
            // add whitespace.
            string query = "SELECT " + prop + " " + sfields + " FROM " + table + " " + where + " " + sorder;           

            try
            {
                // The using block disposes the command. The connection stays with the caller and
                // must already be open.
                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {
                    if (wparams != null)
                    {
                        foreach (SQLParams pr in wparams)
                        {
                            // Values are bound unchanged here, unlike the grouped overload below,
                            // which uppercases string values.
                            mycommand.Parameters.AddWithValue("@" + pr.field, pr.param);
                        }

                    }

                    Console.WriteLine(mycommand.CommandText);

                    using (OdbcDataReader reader = mycommand.ExecuteReader())
                    {
                        // The schema table has one row per result column. Its ColumnName values
                        // give the member names and the order in which each row is copied. Two
                        // result columns with the same name make Add throw an ArgumentException,
                        // which is logged and rethrown.
                        DataTable schemaTable = reader.GetSchemaTable();

                        Dictionary<string, object> dicCols = new Dictionary<string, object>();

                        foreach(DataRow r in schemaTable.Rows)
                        {
                            dicCols.Add((string)r["ColumnName"], r["DataType"]);
                        }

                        // Each row gets a new ExpandoObject, used through IDictionary so that
                        // members can be added by a name known only at run time.
                        while (reader.Read())
                        {
                            IDictionary<string, object> rowData = new ExpandoObject();
                            foreach (var column in dicCols.Keys)
                            {
                                // Only values whose runtime type is string are trimmed, and only
                                // at the end, so padding from fixed-width character columns is
                                // removed. A database null comes back as DBNull.Value, whose type
                                // is not string, so it is stored as DBNull rather than null.
                                var value = (reader[column].GetType().ToString() == "System.String")
                                    ? ((string)reader[column]).TrimEnd()
                                    : reader[column];
                               
                                rowData.Add(column, value);
                               
                            }

                            data.Add((ExpandoObject)rowData);
                        }

                        reader.Close();

                    }

                }
            }
            catch (Exception ex)
            {
                // Failures are written to the console and passed on to the caller.
                Console.WriteLine(ex.StackTrace);
                throw ex;
            }

            return data;

        }

        /// <summary>
        /// Runs the same SELECT as the overload above, plus an optional GROUP BY placed between
        /// WHERE and ORDER BY. Example: where "x=?", groupby "a", order "a" gives "... FROM t WHERE
        /// x=? GROUP BY a ORDER BY a".
        /// </summary>
        public List<ExpandoObject> CQuery(OdbcConnection connection, string table, string[] fields, string where, List<SQLParams> wparams, uint limit, uint skip, string order, string groupby)
        {
            List<ExpandoObject> data = null;

            data = new List<ExpandoObject>();

            string prop = (limit > 0) ? "TOP " + limit.ToString() : "";
            prop += (skip > 0) ? " SKIP " + skip.ToString() : "";


            string sorder = (order != "") ? ("ORDER BY " + order) : "";
            if (where != "")
            {
                where = "WHERE " + where;
            }

            string sfields = "";

            if (fields != null && fields.Length > 0)
            {
                foreach (string field in fields)
                {
                    sfields += (sfields == "") ? field : "," + field;
                }
            }
            else
            {
                sfields = "*";
            }

            // An empty groupby stays empty. Otherwise the leading space is added here, because the
            // query joins where and groupby with no separator.
            groupby = groupby == "" ? groupby : " GROUP BY " + groupby;

            string query = "SELECT " + prop + " " + sfields + " FROM " + table + " " + where + groupby + " " + sorder;

            try
            {
                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {
                    if (wparams != null)
                    {
                        foreach (SQLParams pr in wparams)
                        {
                            // String parameter values are uppercased before binding, so "abc" is
                            // sent as "ABC". Values of other types pass through unchanged.
                            mycommand.Parameters.AddWithValue("@" + pr.field, ((pr.param is string) ? ((string)pr.param).ToUpper() : pr.param));
                        }

                    }

                    Console.WriteLine(mycommand.CommandText);

                    using (OdbcDataReader reader = mycommand.ExecuteReader())
                    {
                        DataTable schemaTable = reader.GetSchemaTable();

                        Dictionary<string, object> dicCols = new Dictionary<string, object>();

                        foreach (DataRow r in schemaTable.Rows)
                        {
                            dicCols.Add((string)r["ColumnName"], r["DataType"]);
                        }


                        while (reader.Read())
                        {
                            IDictionary<string, object> rowData = new ExpandoObject();
                            foreach (var column in dicCols.Keys)
                            {
                                var value = (reader[column].GetType().ToString() == "System.String")
                                   ? ((string)reader[column]).TrimEnd()
                                   : reader[column];

                                rowData.Add(column, value);                               

                            }

                            data.Add((ExpandoObject)rowData);
                        }

                        reader.Close();

                    }

                }
            }
            catch (Exception ex)
            {
                // Only the message is logged here, then the exception is rethrown.
                Console.WriteLine(ex.Message);
                throw ex;
            }

            return data;

        }

        /// <summary>
        /// Returns the rows keyed by the value of the id column instead of as a list. When update
        /// is true it appends FOR UPDATE after the ORDER BY clause. String parameters are
        /// uppercased, as in the overload above.
        /// </summary>
        public Dictionary<string, ExpandoObject> CQuery(OdbcConnection connection, string table, string[] fields, string where, List<SQLParams> wparams, uint limit, uint skip, string order, string groupby, bool update, string id)
        {
            Dictionary<string, ExpandoObject> data = null;

            data = new Dictionary<string, ExpandoObject>();
           

            string prop = (limit > 0) ? "TOP " + limit.ToString() : "";
            prop += (skip > 0) ? " SKIP " + skip.ToString() : "";


            string sorder = (order != "") ? ("ORDER BY " + order) : "";
            if (where != "")
            {
                where = "WHERE " + where;
            }

            string sfields = "";

            if (fields != null && fields.Length > 0)
            {
                foreach (string field in fields)
                {
                    sfields += (sfields == "") ? field : "," + field;
                }
            }
            else
            {
                sfields = "*";
            }

            groupby = groupby == "" ? groupby : " GROUP BY " + groupby;



            // Example: update true, groupby "", order "a" ends the query with "ORDER BY a FOR
            // UPDATE".
            string query = "SELECT " + prop + " " + sfields + " FROM " + table + " " + where + groupby + " " + sorder + ( (update) ? " FOR UPDATE" : "" ) ;
           

            try
            {
                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {
                    if (wparams != null)
                    {
                        foreach (SQLParams pr in wparams)
                        {
                            mycommand.Parameters.AddWithValue("@" + pr.field, ((pr.param is string) ? ((string)pr.param).ToUpper() : pr.param));
                        }

                    }

                    Console.WriteLine(mycommand.CommandText);

                    using (OdbcDataReader reader = mycommand.ExecuteReader())
                    {
                        DataTable schemaTable = reader.GetSchemaTable();

                        Dictionary<string, object> dicCols = new Dictionary<string, object>();

                        foreach (DataRow r in schemaTable.Rows)
                        {
                            dicCols.Add((string)r["ColumnName"], r["DataType"]);
                        }


                        while (reader.Read())
                        {

                            IDictionary<string, object> rowData = new ExpandoObject();

                            // The key column is read by name and cast to string. It must be among
                            // the selected columns, must hold character data and must not be null;
                            // otherwise the read or the cast throws. Two rows with the same key
                            // make data.Add throw an ArgumentException. Each of these cases is
                            // logged and rethrown.
                            string key = (string)reader[id];

                            foreach (var column in dicCols.Keys)
                            {
                                var value = (reader[column].GetType().ToString() == "System.String")
                                     ? ((string)reader[column]).TrimEnd()
                                     : reader[column];

                                rowData.Add(column, value);
                               

                            }



                            data.Add(key,(ExpandoObject)rowData);

                        }

                        reader.Close();

                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw ex;
            }

            return data;

        }

        /// <summary>
        /// Runs the same grouped SELECT as the second overload. Here string parameters are bound as
        /// given, not uppercased, and the command is prepared before it runs whenever wparams is
        /// not null.
        /// </summary>
        public List<ExpandoObject> CQuery(OdbcConnection connection, string table, string[] fields, string where, List<SQLParams> wparams, uint limit, uint skip, string order, string groupby, bool unionself, string[] uparams)
        {
            List<ExpandoObject> data = null;

            data = new List<ExpandoObject>();

            string prop = (limit > 0) ? "TOP " + limit.ToString() : "";
            prop += (skip > 0) ? " SKIP " + skip.ToString() : "";


            string sorder = (order != "") ? ("ORDER BY " + order) : "";
            if (where != "")
            {
                where = "WHERE " + where;
            }

            string sfields = "";

            if (fields != null && fields.Length > 0)
            {
                foreach (string field in fields)
                {
                    sfields += (sfields == "") ? field : "," + field;
                }
            }
            else
            {
                sfields = "*";
            }

            groupby = groupby == "" ? groupby : " GROUP BY " + groupby;

            string query = "SELECT " + prop + " " + sfields + " FROM " + table + " " + where + groupby + " " + sorder;

            try
            {
                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {
                    if (wparams != null)
                    {
                        foreach (SQLParams pr in wparams)
                        {
                            mycommand.Parameters.AddWithValue("@" + pr.field, pr.param);
                        }

                        // Prepare is called only when parameters were added; a null wparams runs
                        // the command unprepared.
                        mycommand.Prepare();
                    }

                    Console.WriteLine(mycommand.CommandText);

                    using (OdbcDataReader reader = mycommand.ExecuteReader())
                    {
                        DataTable schemaTable = reader.GetSchemaTable();

                        Dictionary<string, object> dicCols = new Dictionary<string, object>();

                        foreach (DataRow r in schemaTable.Rows)
                        {
                            dicCols.Add((string)r["ColumnName"], r["DataType"]);
                        }


                        while (reader.Read())
                        {

                            IDictionary<string, object> rowData = new ExpandoObject();
                            foreach (var column in dicCols.Keys)
                            {
                                var value = (reader[column].GetType().ToString() == "System.String")
                                   ? ((string)reader[column]).TrimEnd()
                                   : reader[column];

                                rowData.Add(column, value);
                              
                            }

                            data.Add((ExpandoObject)rowData);
                        }

                        reader.Close();

                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
                throw ex;
            }

            return data;

        }

        /// <summary>
        /// Reads the first row of a SELECT of the field text, which may list several columns, and
        /// copies each column into an ExpandoObject. Returns null when no row matches. Unlike
        /// CQuery, string values are not trimmed and DBNull values are kept as they are.
        /// </summary>
        public ExpandoObject CQuerySingle(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams)
        {
            // rowData starts empty and is set to null below when no row is found, so the final
            // cast returns null in that case.
            IDictionary<string, object> rowData = new ExpandoObject();           

            try
            {

                string query = "SELECT " + field + " FROM " + table;

                // Null and empty where both leave out the WHERE clause here, unlike CQuery, which
                // tests only for the empty string.
                if (where != null && where != "")
                {
                    query += " WHERE " + where;
                }


                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {
                    if (wparams != null)
                    {
                        foreach (SQLParams pr in wparams)
                        {
                            mycommand.Parameters.AddWithValue("@" + pr.field, pr.param);
                        }

                    }


                    using (OdbcDataReader reader = mycommand.ExecuteReader())
                    {

                        // Only the first row is read; any further rows are ignored.
                        if (reader.Read())
                        {

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // Member names come from GetName, so duplicate column names in the
                                // result make Add throw.
                                rowData.Add(reader.GetName(i), reader[reader.GetName(i)]);
                            }

                        }
                        else
                        {
                            rowData = null;
                        }

                        reader.Close();

                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return (ExpandoObject)rowData;


        }

        /// <summary>
        /// Returns the first column of the first row cast to T. The cast unboxes, so T must be the
        /// exact type the provider returns: an Int32 value with T = long throws an
        /// InvalidCastException, which is rethrown.
        /// </summary>
        public T CQueryScalar<T>(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams)
        {
            T ret = default(T);

            try
            {

                string query = "SELECT " + field + " FROM " + table;

                if (where != null && where != "")
                {
                    query += " WHERE " + where;
                }

                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {
                    if (wparams != null)
                    {
                        foreach (SQLParams pr in wparams)
                        {
                            mycommand.Parameters.AddWithValue("@" + pr.field, pr.param);
                        }

                    }

                    // ExecuteScalar gives null when no row comes back and DBNull.Value for a null
                    // column. Both leave ret at default(T), for example 0 for int or null for a
                    // reference type.
                    Object value = mycommand.ExecuteScalar();

                    if (value != null && value != DBNull.Value)
                    {
                        ret = (T)value;
                    }




                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return ret;

        }

        /// <summary>
        /// Non-generic form: returns the raw scalar, and turns both an empty result and a database
        /// null into null. Errors are rethrown.
        /// </summary>
        public object CQueryScalar(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams)
        {
            Object value = null;


            try
            {

                string query = "SELECT " + field + " FROM " + table;

                if (where != null && where != "")
                {
                    query += " WHERE " + where;
                }


                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {
                    if (wparams != null)
                    {
                        foreach (SQLParams pr in wparams)
                        {
                            mycommand.Parameters.AddWithValue("@" + pr.field, pr.param);
                        }

                    }

                    Object tmp = mycommand.ExecuteScalar();

                    // When no row comes back, tmp is already null and is copied as it is, so both
                    // cases end as null.
                    if (tmp != DBNull.Value)
                    {
                        value = tmp;
                    }


                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return value;

        }

        /// <summary>
        /// group_by is appended verbatim after a space, so the caller must supply the GROUP BY
        /// keyword, unlike the CQuery overloads. With grouping, ExecuteScalar returns only the
        /// first column of the first group's row.
        /// </summary>
        public object CQueryScalar(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams, string group_by)
        {
            Object value = null;


            try
            {

                // field, table and where are joined as SQL text; only the values in wparams are
                // bound.
                string query = "SELECT " + field + " FROM " + table;

                if (where != null && where != "")
                {
                    query += " WHERE " + where;
                }


                // A null or empty group_by adds only a trailing space.
                query = query + " " + group_by;


                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {
                    if (wparams != null)
                    {
                        foreach (SQLParams pr in wparams)
                        {
                            mycommand.Parameters.AddWithValue("@" + pr.field, (pr.param is string) ? ((string)pr.param).ToUpper() : pr.param);
                        }

                    }

                    Object tmp = mycommand.ExecuteScalar();

                    if (tmp != DBNull.Value)
                    {
                        value = tmp;
                    }


                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so a failed query and an empty result
                // both return null.
                Console.WriteLine(ex.StackTrace);

            }

            return value;

        }

        /// <summary>
        /// Works like the ungrouped CQueryScalar, except that string parameter values are
        /// uppercased before binding. Failures are logged instead of rethrown, and the method then
        /// returns null.
        /// </summary>
        public object CQueryScalarUCase(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams)
        {
            Object value = null;


            try
            {

                string query = "SELECT " + field + " FROM " + table;

                if (where != null && where != "")
                {
                    query += " WHERE " + where;
                }


                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {
                    if (wparams != null)
                    {
                        foreach (SQLParams pr in wparams)
                        {
                            mycommand.Parameters.AddWithValue("@" + pr.field, (pr.param is string) ? ((string)pr.param).ToUpper() : pr.param);
                        }

                    }

                    Object tmp = mycommand.ExecuteScalar();

                    if (tmp != DBNull.Value)
                    {
                        value = tmp;
                    }


                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
            }

            return value;

        }

        /// <summary>
        /// Counts the rows that match where, using COUNT(*). Example: table "t", where "x=?" gives
        /// "SELECT COUNT(*) AS record_count FROM t  WHERE x=?".
        /// </summary>
        public uint CCount(OdbcConnection connection, string table, string where, List<SQLParams> wparams, string order)
        {
            uint count = 0;

            try
            {

                if (where != "")
                {
                    where = " WHERE " + where;
                }

                string query = "SELECT COUNT(*) AS record_count FROM " + table + " " + where;

                using (OdbcCommand command = new OdbcCommand(query, connection))
                {
                    if (wparams != null)
                    {
                        foreach (SQLParams pr in wparams)
                        {
                            command.Parameters.AddWithValue("@" + pr.field, (pr.param is string) ? ((string)pr.param).ToUpper() : pr.param);
                        }

                    }

                    // The unboxing cast succeeds only if the provider returns a boxed Int32. Any
                    // other type, like any query error, is caught below, and the method returns 0.
                    count = (uint)((int)command.ExecuteScalar());

                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so 0 stands both for no matching rows and for a
                // failure.
                Console.WriteLine(ex.StackTrace);

            }

            return count;


        }

        /// <summary>
        /// Counts the distinct values of field when field is non-empty, otherwise all rows, with an
        /// optional GROUP BY. Example: field "c", groupby "g" gives "SELECT COUNT(DISTINCT c) AS
        /// record_count FROM t  WHERE ... GROUP BY g". ExecuteScalar reads only the first row, so a
        /// grouped query returns the count for the first group only.
        /// </summary>
        public uint CCount(OdbcConnection connection, string table, string field, string where, List<SQLParams> wparams, string order, string groupby)
        {
            uint count = 0;

            try
            {

                if (where != "")
                {
                    where = " WHERE " + where;
                }


                string query = "SELECT "  +
                    ( (field != null && field != "") ? ("COUNT(DISTINCT " + field + ")" ) : "COUNT(*)" ) 
                    + " AS record_count FROM " + 
                    table + " " + where +
                    ( (groupby != null && groupby != "") ? (" GROUP BY " + groupby) : "" );


                using (OdbcCommand command = new OdbcCommand(query, connection))
                {
                    if (wparams != null)
                    {
                        foreach (SQLParams pr in wparams)
                        {
                            command.Parameters.AddWithValue("@" + pr.field, (pr.param is string) ? ((string)pr.param).ToUpper() : pr.param);
                        }

                    }

                    count = (uint)((int)command.ExecuteScalar());

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);

            }

            return count;


        }

        /// <summary>
        /// Opens the given connection, which therefore must be closed on entry, and lists user
        /// tables from systables. It then runs SELECT TOP 1 * on each table to capture its schema.
        /// If the connection is already open, Open throws, the error is logged and the connection
        /// is closed anyway, since the catch does not rethrow.
        /// </summary>
        public void CLoadSchemas(OdbcConnection connection)
        {

            try
            {
                connection.Open();

                // Only rows whose tbltype is 'T' are listed. The table name is read from column
                // tbl and cast to string.
                string mycommand = "SELECT * FROM systables WHERE tbltype='T'";
                string schcommand = "SELECT TOP 1 * FROM ";

                // Table names are gathered into a list, so the first reader is closed before any
                // per-table command runs on the same connection.
                List<string> tables = new List<string>();

                using (OdbcCommand command = new OdbcCommand(mycommand, connection))
                {
                    using (OdbcDataReader reader = command.ExecuteReader())
                    {

                        while (reader.Read())
                        {
                            tables.Add((string)reader["tbl"]);
                        }

                        reader.Close();

                    }
                }

                if (tables.Count > 0)
                {
                    foreach (string table in tables)
                    {
                        // Each table name is concatenated directly onto the schema query.
                        using (OdbcCommand command = new OdbcCommand(schcommand + table, connection))
                        {
                            using (OdbcDataReader reader = command.ExecuteReader())
                            {

                                // The schema is stored inside the read loop, so a table with no
                                // rows gets no entry, and TOP 1 limits the loop to one pass.
                                // Calling this method twice on one instance makes Add throw for a
                                // table already cached, which stops loading at that point.
                                while (reader.Read())
                                {
                                    schemas.Add(table, reader.GetSchemaTable());
                                }

                                reader.Close();

                            }
                        }


                    }


                }



            }
            catch (Exception ex)
            {
                // A failure is only logged; tables loaded before it stay in the cache.
                Console.WriteLine(ex.StackTrace);
            }


            if (connection != null)
            {
                connection.Close();
            }


        }

        /// <summary>
        /// Finds a column's row in the cached schema for table and returns a type name taken from
        /// that row's DataType cell. Returns "" when the column is not found. It also returns ""
        /// when the table was never cached, because the KeyNotFoundException is caught and logged.
        /// </summary>
        private string GetColType(string table, string col)
        {

            string type = "";

            try
            {
                foreach (DataRow r in schemas[table].Rows)
                {
                    // Column names are compared with ==, so the match is case sensitive and
                    // ordinal.
                    if ((string)r["ColumnName"] == col)
                    {
                        type = r["DataType"].GetType().ToString();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
            }

            return type;
        }


        /// <summary>
        /// Maps a short operator code to a SQL comparison fragment that holds a ? placeholder and
        /// can follow a column name. Example: "gte" gives "&gt;=?", so "qty" plus the fragment
        /// forms "qty&gt;=?". An unknown code returns the empty string.
        /// </summary>
        private string GetSQLOperator(string kop)
        {

            string op = "";

            switch (kop)
            {
                case "eq":
                    op = "=?";
                    break;
                case "neq":
                    op = "<>?";
                    break;
                case "gte":
                    op = ">=?";
                    break;
                case "lte":
                    op = "<=?";
                    break;
                case "gt":
                    op = ">?";
                    break;
                case "lt":
                    op = "<?";
                    break;
                // The pattern forms apply UCASE to the bound value on the database side and join %
                // wildcards to it with +. startswith puts % after the value only; contains puts it
                // on both sides.
                case "startswith":
                    op = "LIKE UCASE(?) + '%'"; ;
                    break;
                case "contains":
                    op = "LIKE '%' + UCASE(?) + '%'"; ;
                    break;

            }

            return op;
        }

        /// <summary>
        /// Runs the query text exactly as given, with no parameters, and maps rows as CQuery does:
        /// strings lose trailing spaces and DBNull is kept. There is no try/catch, so errors reach
        /// the caller without being logged.
        /// </summary>
        public List<ExpandoObject> SqlQuery(OdbcConnection connection, string query)
        {
            List<ExpandoObject> data = null;

            data = new List<ExpandoObject>();

           

            using (OdbcCommand mycommand = new OdbcCommand(query, connection))
            {

                using (OdbcDataReader reader = mycommand.ExecuteReader())
                {
                    DataTable schemaTable = reader.GetSchemaTable();

                    Dictionary<string, object> dicCols = new Dictionary<string, object>();

                    foreach (DataRow r in schemaTable.Rows)
                    {
                        dicCols.Add((string)r["ColumnName"], r["DataType"]);
                    }


                    while (reader.Read())
                    {
                        IDictionary<string, object> rowData = new ExpandoObject();
                        foreach (var column in dicCols.Keys)
                        {
                            var value = (reader[column].GetType().ToString() == "System.String")
                                ? ((string)reader[column]).TrimEnd()
                                : reader[column];                            

                            
                            rowData.Add(column, value);
                            
                        }

                        data.Add((ExpandoObject)rowData);
                    }

                    reader.Close();

                }

            }

            return data;
        }

        /// <summary>
        /// Inserts one row built from obj's public properties. It skips properties whose value is
        /// null and those whose name is a key in fields; only the presence of the key matters, not
        /// its bool value. Example: obj {Id=5, Name=" ab ", Note=null} with fields {"Id"} gives
        /// "INSERT INTO t(Name) VALUES(?)" with "AB" bound. Runs in its own transaction on
        /// connection.
        /// </summary>
        public void CInsert(OdbcConnection connection, string table, Dictionary<string, bool> fields, object obj)
        {

            string query = "INSERT INTO " + table;

            string columns = "";

            string values = "";

            try
            {
                // The column list and the parameter list are built in two passes that apply the
                // same filter, so the nth ? lines up with the nth bound value. A change to one
                // filter has to be made to the other as well.
                foreach (PropertyInfo p in obj.GetType().GetProperties())
                {
                    if (p.GetValue(obj, null) != null && !fields.ContainsKey(p.Name))
                    {
                        columns += (columns == "") ? p.Name : "," + p.Name;
                        values += (values == "") ? "?" : ",?";
                    }

                }


                // If every property is null or excluded, the text becomes "INSERT INTO t()
                // VALUES()".
                query += "(" + columns + ") VALUES(" + values + ")";

                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {

                    foreach (PropertyInfo p in obj.GetType().GetProperties())
                    {
                        // The second pass reads each property again, so each getter runs once per
                        // pass.
                        Object prop = p.GetValue(obj, null);
                        if (!fields.ContainsKey(p.Name) && prop != null)
                        {
                            // Strings are uppercased and trimmed at both ends before binding.
                            prop = (prop is string) ? ((string)prop).ToUpper().Trim() : prop;
                            mycommand.Parameters.AddWithValue("@" + p.Name, prop);
                        }
                    }

                    try
                    {
                        // The transaction is started on the connection and attached to the command
                        // just before it runs, so the row is committed only when ExecuteNonQuery
                        // succeeds. Otherwise the transaction is rolled back and the exception
                        // rethrown.
                        mycommand.Transaction = connection.BeginTransaction();
                        mycommand.ExecuteNonQuery();
                        mycommand.Transaction.Commit();
                    }

                    catch (Exception ex)
                    {
                        mycommand.Transaction.Rollback();
                        throw ex;
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
          

        }

        /// <summary>
        /// Performs the same insert as above, but inside the caller's transaction. It neither
        /// commits nor rolls back, leaving both to the caller, and rethrows any exception.
        /// </summary>
        public void CInsert(OdbcConnection connection, OdbcTransaction transaction, string table, Dictionary<string, bool> fields, object obj)
        {

            string query = "INSERT INTO " + table;

            string columns = "";

            string values = "";

            try
            {
                foreach (PropertyInfo p in obj.GetType().GetProperties())
                {
                    if (p.GetValue(obj, null) != null && !fields.ContainsKey(p.Name))
                    {
                        columns += (columns == "") ? p.Name : "," + p.Name;
                        values += (values == "") ? "?" : ",?";
                    }

                }


                query += "(" + columns + ") VALUES(" + values + ")";

                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {

                    foreach (PropertyInfo p in obj.GetType().GetProperties())
                    {
                        if (!fields.ContainsKey(p.Name))
                        {
                            Object prop = p.GetValue(obj, null);
                            if (prop != null)
                            {
                                prop = (prop is string) ? ((string)prop).ToUpper().Trim() : prop;
                                mycommand.Parameters.AddWithValue("@" + p.Name, prop);
                            }
                        }

                    }

                    try
                    {
                        // The command joins the caller's transaction, so the connection must be
                        // the one on which that transaction was started.
                        mycommand.Transaction = transaction;
                        mycommand.ExecuteNonQuery();
                    }

                    catch (Exception ex)
                    {
                        throw ex;
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }

        /// <summary>
        /// ExpandoObject form: columns come from the members' keys instead of reflected properties.
        /// It applies the same exclusion by fields and the same uppercase-and-trim rule for string
        /// values, inside the caller's transaction.
        /// </summary>
        public void CInsert(OdbcConnection connection, OdbcTransaction transaction, string table, Dictionary<string, bool> fields, ExpandoObject obj)
        {

            string query = "INSERT INTO " + table;

            string columns = "";

            string values = "";

            try
            {
                foreach (var p in obj)
                {
                    if (p.Key != null && !fields.ContainsKey(p.Key))
                    {
                        columns += (columns == "") ? p.Key : "," + p.Key;
                        values += (values == "") ? "?" : ",?";
                    }

                }


                query += "(" + columns + ") VALUES(" + values + ")";

                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {

                    foreach (var p in obj)
                    {
                        if (!fields.ContainsKey(p.Key))
                        {
                            Object prop = p.Value;
                            if (prop != null)
                            {
                                prop = (prop is string) ? ((string)prop).ToUpper().Trim() : prop;
                                mycommand.Parameters.AddWithValue("@" + p.Key, prop);
                            }
                        }

                    }

                    try
                    {
                        mycommand.Transaction = transaction;
                        mycommand.ExecuteNonQuery();
                    }

                    catch (Exception ex)
                    {
                        throw ex;
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }

        /// <summary>
        /// Wraps the insert in "IF NOT EXISTS (SELECT 1 FROM t WHERE where) BEGIN INSERT ... END",
        /// so no row is written when where already matches one. where goes in as text and must hold
        /// literal values. The only bound values are the insert's column values, and the provider
        /// fills ? marks by position, so a ? in where would take the first of them.
        /// </summary>
        public void CInsertNoThrow(OdbcConnection connection, OdbcTransaction transaction, string table, Dictionary<string, bool> fields, string where, object obj)
        {

            string query = "IF NOT EXISTS (SELECT 1 FROM " + table + " WHERE " + where + ") BEGIN ";

            string ins = "INSERT INTO " + table;

            string columns = "";

            string values = "";

            try
            {
                foreach (PropertyInfo p in obj.GetType().GetProperties())
                {
                    if (p.GetValue(obj, null) != null && !fields.ContainsKey(p.Name))
                    {
                        columns += (columns == "") ? p.Name : "," + p.Name;
                        values += (values == "") ? "?" : ",?";
                    }

                }


                ins += "(" + columns + ") VALUES(" + values + ")";
                // Example: where "Code='A1'" and a single column Name give "IF NOT EXISTS (SELECT
                // 1 FROM t WHERE Code='A1') BEGIN INSERT INTO t(Name) VALUES(?) END".
                query += ins + " END";

                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {

                    foreach (PropertyInfo p in obj.GetType().GetProperties())
                    {
                        if (!fields.ContainsKey(p.Name))
                        {
                            Object prop = p.GetValue(obj, null);
                            if (prop != null)
                            {
                                prop = (prop is string) ? ((string)prop).ToUpper().Trim() : prop;
                                mycommand.Parameters.AddWithValue("@" + p.Name, prop);
                            }
                        }

                    }

                    try
                    {
                        mycommand.Transaction = transaction;
                        mycommand.ExecuteNonQuery();
                    }

                    catch (Exception ex)
                    {
                        // On failure the caller's transaction is rolled back here before the
                        // rethrow, so the caller gets back a transaction that has already ended.
                        mycommand.Transaction.Rollback();
                        throw ex;
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }

        /// <summary>
        /// Updates the rows matching where, setting each non-null property of obj whose name is not
        /// a key in fields, in a transaction of its own. Example: obj {Id=5, Name="x"}, fields
        /// {"Id"}, where "Id=5" gives "UPDATE t SET Name=? WHERE Id=5" with "X" bound. Only the SET
        /// values are bound, so where must hold its own literal values.
        /// </summary>
        public void CUpdate(OdbcConnection connection, string table, Dictionary<string, bool> fields, object obj, string where)
        {

            string query = "UPDATE " + table + " SET ";

            string columns = "";

            try
            {

                foreach (PropertyInfo p in obj.GetType().GetProperties())
                {
                    if (p.GetValue(obj, null) != null && !fields.ContainsKey(p.Name))
                    {
                        // Each included property adds "Name=?"; for example, Name and Qty give
                        // "SET Name=?,Qty=?".
                        columns += (columns == "") ? p.Name + "=?" : "," + p.Name + "=?";
                    }
                }

                query += columns;

                // A null or empty where leaves out the WHERE clause, so the update applies to
                // every row of the table.
                if (where != null && where != "")
                {
                    query += " WHERE " + where;
                }

                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {

                    foreach (PropertyInfo p in obj.GetType().GetProperties())
                    {

                        if (!fields.ContainsKey(p.Name))
                        {
                            Object prop = p.GetValue(obj, null);

                            if (prop != null)
                            {
                                prop = (prop is string) ? ((string)prop).ToUpper().Trim() : prop;
                                mycommand.Parameters.AddWithValue("@" + p.Name, prop);
                            }
                        }

                    }

                    try
                    {
                        // The transaction is committed only after ExecuteNonQuery succeeds. On
                        // failure it is rolled back and the exception is rethrown.
                        mycommand.Transaction = connection.BeginTransaction();
                        mycommand.ExecuteNonQuery();
                        mycommand.Transaction.Commit();
                    }

                    catch (Exception ex)
                    {
                        mycommand.Transaction.Rollback();
                        throw ex;
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            

        }

        /// <summary>
        /// Caller-transaction form: there is no commit or rollback here.
        /// </summary>
        public void CUpdate(OdbcConnection connection, OdbcTransaction transaction, string table, Dictionary<string, bool> fields, object obj, string where)
        {

            string query = "UPDATE " + table + " SET ";

            string columns = "";

            try
            {
                foreach (PropertyInfo p in obj.GetType().GetProperties())
                {
                    if (p.GetValue(obj, null) != null && !fields.ContainsKey(p.Name))
                    {
                        columns += (columns == "") ? p.Name + "=?" : "," + p.Name + "=?";
                    }
                }

                query += columns;

                if (where != null && where != "")
                {
                    query += " WHERE " + where;
                }

                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {

                    foreach (PropertyInfo p in obj.GetType().GetProperties())
                    {
                        if (!fields.ContainsKey(p.Name))
                        {
                            Object prop = p.GetValue(obj, null);
                            if (prop != null)
                            {
                                prop = (prop is string) ? ((string)prop).ToUpper().Trim() : prop;
                                mycommand.Parameters.AddWithValue("@" + p.Name, prop);
                            }
                        }

                    }

                    try
                    {
                        mycommand.Transaction = transaction;
                        mycommand.ExecuteNonQuery();
                    }

                    catch (Exception ex)
                    {
                        throw ex;
                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure, including one while the query is being built, is logged by its
                // message. It is then replaced by a new Exception whose message is the SQL text
                // built so far, without the original as its inner exception.
                Console.WriteLine(ex.Message);
                throw new Exception(query);
            }
        }

        /// <summary>
        /// ExpandoObject form with its own transaction. Members with null values or with keys
        /// listed in fields are left out of both the SET list and the parameters.
        /// </summary>
        public void CUpdate(OdbcConnection connection, string table, Dictionary<string, bool> fields, ExpandoObject obj, string where)
        {

            string query = "UPDATE " + table + " SET ";

            string columns = "";

            try
            {
                foreach (var p in obj)
                {
                    if (p.Value != null && !fields.ContainsKey(p.Key))
                    {
                        columns += (columns == "") ? p.Key + "=?" : "," + p.Key + "=?";
                    }
                }

                query += columns;

                if (where != null && where != "")
                {
                    query += " WHERE " + where;
                }

                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {

                    foreach (var p in obj)
                    {

                        if (!fields.ContainsKey(p.Key))
                        {
                            Object prop = p.Value;

                            if (prop != null)
                            {
                                prop = (prop is string) ? ((string)prop).ToUpper().Trim() : prop;
                                mycommand.Parameters.AddWithValue("@" + p.Key, prop);
                            }
                        }

                    }

                    try
                    {
                        mycommand.Transaction = connection.BeginTransaction();
                        mycommand.ExecuteNonQuery();
                        mycommand.Transaction.Commit();
                    }

                    catch (Exception ex)
                    {
                        mycommand.Transaction.Rollback();
                        throw ex;
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }

        /// <summary>
        /// ExpandoObject form inside the caller's transaction. As in the property-based overload,
        /// failures are reported as a new Exception that carries the SQL text.
        /// </summary>
        public void CUpdate(OdbcConnection connection, OdbcTransaction transaction, string table, Dictionary<string, bool> fields, ExpandoObject obj, string where)
        {

            string query = "UPDATE " + table + " SET ";

            string columns = "";

            try
            {
                foreach (var p in obj)
                {
                    if (p.Value != null && !fields.ContainsKey(p.Key))
                    {
                        columns += (columns == "") ? p.Key + "=?" : "," + p.Key + "=?";
                    }
                }

                query += columns;

                if (where != null && where != "")
                {
                    query += " WHERE " + where;
                }

                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {

                    foreach (var p in obj)
                    {
                        if (!fields.ContainsKey(p.Key))
                        {
                            Object prop = p.Value;
                            if (prop != null)
                            {
                                prop = (prop is string) ? ((string)prop).ToUpper().Trim() : prop;

                                mycommand.Parameters.AddWithValue("@" + p.Key, prop);
                            }
                        }
                    }

                    try
                    {
                        mycommand.Transaction = transaction;
                        mycommand.ExecuteNonQuery();
                    }

                    catch (Exception ex)
                    {
                        throw ex;
                    }

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);

                throw new Exception(query);
            }
        }


        /// <summary>
        /// Deletes the rows matching where inside the caller's transaction. where goes in as text
        /// and no parameters are bound. An empty where gives "DELETE FROM t " with no filter, which
        /// removes every row.
        /// </summary>
        public void CDelete(OdbcConnection connection, OdbcTransaction transaction, string table, string where)
        {

            // Example: where "Id=5" gives "DELETE FROM t  WHERE Id=5"; the doubled space does no
            // harm.
            string query = "DELETE FROM " + table + " " + ((where != "") ? " WHERE " + where : "");

            try
            {
                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {

                    try
                    {
                        mycommand.Transaction = transaction;
                        mycommand.ExecuteNonQuery();
                    }

                    catch (Exception ex)
                    {
                        throw ex;
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Performs the same delete in a transaction of its own, committed on success and rolled
        /// back on failure before the exception is rethrown.
        /// </summary>
        public void CDelete(OdbcConnection connection, string table, string where)
        {


            string query = "DELETE FROM " + table + " " + ((where != "") ? " WHERE " + where : "");

            try
            {
                using (OdbcCommand mycommand = new OdbcCommand(query, connection))
                {

                    try
                    {
                        mycommand.Transaction = connection.BeginTransaction();
                        mycommand.ExecuteNonQuery();
                        mycommand.Transaction.Commit();
                    }

                    catch (Exception ex)
                    {
                        mycommand.Transaction.Rollback();
                        throw ex;
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }



    }
}
