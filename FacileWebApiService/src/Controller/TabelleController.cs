/*
 * Exposes the admin.tabelle table over HTTP: records keyed by a type (tab_tipo) and a code
 * (tab_codice) can be read, paged and searched, created, replaced, partly updated, deleted, and
 * exchanged in bulk for synchronisation. Read actions either build SQL here and fill TabelleDb
 * objects through DbUtils.Initialize and DbUtils.SqlRead, or hand single-record work to
 * TabelleDb.Blank and TabelleDb.Search. Writes go through DbUtils.SqlWrite with TabelleDb.Write
 * and a DbMessage mode. Actions that build their own command open a fresh ODBC connection in a
 * using block and keep no state between requests. Results are wrapped in FacileJson with Data and
 * RecordsTotal, and failures become HttpResponseException carrying an RsaResponse that records
 * which kind of exception occurred.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Allows cross-origin calls to this controller from any origin, with any header and any HTTP
    /// method.
    /// </summary>
    [EnableCors( origins: "*", headers: "*", methods: "*" )]
    public class TabelleController : RsaApiController
    {
        // GET api/tabelle/blank
        [Route( "api/tabelle/blank/{tipo}" )]
        [HttpGet]
        public FacileJson<TabelleDb> Blank( short tipo)
        {
            // The catch chain below is repeated in each action. RsaException becomes a 500
            // carrying its own error code. OdbcException becomes a 500 carrying the native error
            // of its first entry, or 0 when the collection is empty. Any other exception becomes a
            // 500 with code 0. HttpResponseException has its own catch placed before the generic
            // one. It only logs and rethrows, so a 400 or 404 built inside the try leaves with its
            // status intact instead of being rewrapped as a 500.
            try
            {
                //**********
                var rsp = new FacileJson<TabelleDb>();
                var rec = new TabelleDb();
                // No command is created here; a null reference is handed to TabelleDb.Blank.
                OdbcCommand cmd = null;
                // TabelleDb.Blank fills rec in place for the requested type.
                TabelleDb.Blank( ref cmd, tipo, ref rec );
                // Data is created on demand if the fresh response has none. The reply always holds
                // exactly one record with RecordsTotal set to 1.
                if ( rsp.Data == null ) rsp.Data = new List<TabelleDb>();
                rsp.Data.Add( rec );
                rsp.RecordsTotal = 1;
                return rsp;
            }
            catch ( RsaException genex )
            {
                var exf = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exf );
            }
            catch ( OdbcException dbex )
            {
                var sqlErr = 0;
                if ( dbex.Errors.Count > 0 ) sqlErr = dbex.Errors[0].NativeError;
                var exn = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, sqlErr, dbex.Message, dbex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exn );
            }
            catch ( HttpResponseException hex )
            {
                // Logs the type, message and stack trace at error level. The bare throw that
                // follows rethrows the same exception, so its HTTP status and stack are kept.
                Serilog.Log.Error( $"Generata HttpResponseException non gestita : {hex.GetType().FullName}: {hex.Message}\n{hex.StackTrace}\n\n" );
                throw;
            }
            catch ( Exception ex )
            {
                var err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }
        //**********
        // GET api/tabelle/get
        [Route( "api/tabelle/get" )]
        [Route( "api/tabelle/getpaginated" )]
        public FacileJson<TabelleDb> GetList( int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false )
        {
            // Returns rows with tab_codice greater than 0, optionally narrowed by a raw SQL
            // condition in filter and by a search text matched against the description or the code
            // as text. Rows are sorted by orderby and paged with top and skip. With inlinecount,
            // RecordsTotal is the count of all matching rows before paging; without it,
            // RecordsTotal is the number of rows actually returned.
            try
            {
                // filter is inserted into the WHERE clause as text rather than as a parameter, so
                // it has to pass SqlDangerCheck first. A hit raises an RsaException with the
                // reserved-words message, which the catch below returns as a 500.
                if ( filter.SqlDangerCheck() ) throw new RsaException( RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr );
                using ( var cnn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cnn.Open();
                    var cmd = new OdbcCommand
                    {
                        Connection = cnn
                    };
                    var response = new FacileJson<TabelleDb>();
                    //**********
                    string sql;
                    // The search text is uppercased and bound as a LIKE pattern without any added
                    // wildcards, so a caller wanting partial matches includes them. For example,
                    // "ab%" becomes "AB%" and matches descriptions starting with AB.
                    // Whitespace-only search counts as no search.
                    var par = string.IsNullOrWhiteSpace( search ) ? string.Empty : search.ToUpper();
                    long conteggio = 0;
                    if ( inlinecount )
                    {
                        // The count query repeats the WHERE clause of the data query below,
                        // without ORDER BY or paging. Both must be edited together to keep the
                        // total consistent with the rows.
                        sql = "SELECT COUNT(*) FROM admin.tabelle";
                        if ( string.IsNullOrWhiteSpace( filter ) ) sql += " WHERE tab_codice > 0";
                        else
                        {
                            sql += " WHERE tab_codice > 0 AND (" + filter + ")";
                        }
                        // ODBC binds ? by position, so the same search value is added twice, once
                        // for each placeholder in the order they appear.
                        if ( !string.IsNullOrWhiteSpace( par ) ) sql += " AND (tab_desc LIKE ? OR TRIM(CAST(tab_codice AS VARCHAR(15))) LIKE ?)";
                        cmd.CommandText = DbUtils.QueryAdapt( sql );
                        if ( !string.IsNullOrWhiteSpace( par ) ) cmd.Parameters.Add( "clip1", OdbcType.VarChar ).Value = par;
                        if ( !string.IsNullOrWhiteSpace( par ) ) cmd.Parameters.Add( "clip2", OdbcType.VarChar ).Value = par;
                        // The COUNT(*) result is kept aside until the rows are read, because
                        // RecordsTotal is incremented per row and only overwritten at the end.
                        conteggio = Convert.ToInt64( cmd.ExecuteScalar() );
                    }
                    sql = "SELECT * FROM admin.tabelle";
                    if ( string.IsNullOrWhiteSpace( filter ) ) sql += " WHERE tab_codice > 0";
                    else
                    {
                        sql += " WHERE tab_codice > 0 AND (" + filter + ")";
                    }
                    if ( !string.IsNullOrWhiteSpace( par ) ) sql += " AND (tab_desc LIKE ? OR TRIM(CAST(tab_codice AS VARCHAR(15))) LIKE ?)";
                    // A client-supplied ordering is used only when IsSafeOrderBy accepts it.
                    // Anything else silently falls back to type then code, with no error returned.
                    if ( string.IsNullOrWhiteSpace( orderby ) || !IsSafeOrderBy( orderby ) ) sql += " ORDER BY tab_tipo, tab_codice";
                    else sql += " ORDER BY " + orderby;
                    // top and skip are handed to QueryAdapt together with the finished statement,
                    // after ORDER BY has been appended.
                    cmd.CommandText = DbUtils.QueryAdapt( sql, top, skip );
                    // The command may still hold the two parameters from the count query. Clearing
                    // before rebinding leaves exactly two parameters for the two placeholders of
                    // this statement.
                    cmd.Parameters.Clear();
                    if ( !string.IsNullOrWhiteSpace( par ) ) cmd.Parameters.Add( "clip1", OdbcType.VarChar ).Value = par;
                    if ( !string.IsNullOrWhiteSpace( par ) ) cmd.Parameters.Add( "clip2", OdbcType.VarChar ).Value = par;
                    var rdr = cmd.ExecuteReader();
                    while ( rdr.Read() )
                    {
                        var rec = new TabelleDb();
                        // Each record is reset with DbUtils.Initialize before DbUtils.SqlRead
                        // copies the current row into it.
                        DbUtils.Initialize( ref rec );
                        DbUtils.SqlRead( ref rdr, ref rec );
                        // Data stays null when no row matches, so an empty result carries Data
                        // null.
                        if ( response.Data == null ) response.Data = new List<TabelleDb>();
                        response.Data.Add( rec );
                        response.RecordsTotal++;
                    }
                    // The reader is closed before the connection. The using block still disposes
                    // the connection if a read throws before reaching here.
                    rdr.Close();
                    cnn.Close();
                    // Replaces the per-row tally with the pre-paging count. For example, 230
                    // matches with top 50 give 50 rows in Data and RecordsTotal 230.
                    if ( inlinecount ) response.RecordsTotal = conteggio;
                    return response;
                }
            }
            catch ( RsaException genex )
            {
                var exf = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exf );
            }
            catch ( OdbcException dbex )
            {
                var sqlErr = 0;
                if ( dbex.Errors.Count > 0 ) sqlErr = dbex.Errors[0].NativeError;
                var exn = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, sqlErr, dbex.Message, dbex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exn );
            }
            catch ( HttpResponseException hex )
            {
                Serilog.Log.Error( $"Generata HttpResponseException non gestita : {hex.GetType().FullName}: {hex.Message}\n{hex.StackTrace}\n\n" );
                throw;
            }
            catch ( Exception ex )
            {
                var err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }
        //**********
        private static bool IsSafeOrderBy( string orderby )
        {
            // Accepts a comma-separated list of column names, each optionally followed by ASC or
            // DESC in any letter case. Each name starts with a letter or underscore and continues
            // with letters, digits, underscores or dots. For example, "tab_desc desc,
            // t.tab_codice" matches. "(tab_codice)" and "1 DESC" do not, because parentheses and a
            // leading digit are outside the pattern.
            return Regex.IsMatch( orderby, @"^\s*[A-Za-z_][A-Za-z0-9_.]*(\s+(ASC|DESC))?(\s*,\s*[A-Za-z_][A-Za-z0-9_.]*(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase );
        }
        //**********
        // GET api/tabelle/get tipo
        [Route( "api/tabelle/GetType/{tipo}" )]
        public FacileJson<TabelleDb> Get( short tipo)
        {
            // Lists every row of the given type whose tab_codice is greater than 0, in the order
            // the database returns them, with no paging or sort. The type is bound as a SMALLINT
            // parameter.
            try
            {
                using ( var cnn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cnn.Open();
                    //**********
                    var cmd = new OdbcCommand
                    {
                        Connection = cnn
                    };
                    var response = new FacileJson<TabelleDb>();
                    //**********
                    cmd.CommandText = DbUtils.QueryAdapt( "SELECT * FROM admin.tabelle WHERE tab_tipo = ? AND tab_codice > 0" );
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add( "tipo", OdbcType.SmallInt ).Value = tipo;
                    var rdr = cmd.ExecuteReader();
                    while ( rdr.Read() )
                    {
                        var rec = new TabelleDb();
                        DbUtils.Initialize( ref rec );
                        DbUtils.SqlRead( ref rdr, ref rec );
                        // When no row has this type, the response carries Data null and
                        // RecordsTotal 0.
                        if ( response.Data == null ) response.Data = new List<TabelleDb>();
                        response.Data.Add( rec );
                        response.RecordsTotal++;
                    }
                    rdr.Close();
                    //**********
                    cnn.Close();
                    return response;
                }
            }
            catch ( RsaException genex )
            {
                var exf = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exf );
            }
            catch ( OdbcException dbex )
            {
                var sqlErr = 0;
                if ( dbex.Errors.Count > 0 ) sqlErr = dbex.Errors[0].NativeError;
                var exn = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, sqlErr, dbex.Message, dbex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exn );
            }
            catch ( HttpResponseException hex )
            {
                Serilog.Log.Error( $"Generata HttpResponseException non gestita : {hex.GetType().FullName}: {hex.Message}\n{hex.StackTrace}\n\n" );
                throw;
            }
            catch ( Exception ex )
            {
                var err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }
        //**********
        // GET api/tabelle/get tipo, id
        [Route( "api/tabelle/get/{tipo}/{id}" )]
        [Route( "api/tabelle/gettype/{tipo}/{id}" )]
        public FacileJson<TabelleDb> Get( short tipo, int id)
        {
            // Looks up one record by type and code through TabelleDb.Search, whose boolean result
            // says whether it exists. A missing record is not an error here: the reply is a normal
            // response with Data null and RecordsTotal 0, unlike Patch and Delete, which answer
            // 404.
            try
            {
                //**********
                var rsp = new FacileJson<TabelleDb>();
                var rec = new TabelleDb();
                OdbcCommand cmd = null;
                if ( TabelleDb.Search( ref cmd, tipo, id, ref rec ) )
                {
                    if ( rsp.Data == null ) rsp.Data = new List<TabelleDb>();
                    rsp.Data.Add( rec );
                    rsp.RecordsTotal++;
                }
                return rsp;
            }
            catch ( RsaException genex )
            {
                var exf = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exf );
            }
            catch (OdbcException dbex )
            {
                var sqlErr = 0;
                if ( dbex.Errors.Count > 0 ) sqlErr = dbex.Errors[0].NativeError;
                var exn = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, sqlErr, dbex.Message, dbex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exn );
            }
            catch ( HttpResponseException hex )
            {
                Serilog.Log.Error( $"Generata HttpResponseException non gestita : {hex.GetType().FullName}: {hex.Message}\n{hex.StackTrace}\n\n" );
                throw;
            }
            catch ( Exception ex )
            {
                var err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }
        //**********
        // GET api/tabelle/getforsync
        [Route( "api/tabelle/getforsync" )]
        [Route( "api/tabelle/getforsync/{limit}" )]
        [Route( "api/tabelle/getforsync/{limit}/{offset}" )]
        [Route( "api/tabelle/getforsync/{limit}/{offset}/{data}" )]
        [HttpGet]
        public FacileJson<TabelleDb> GetForSync( int limit = 0, int offset = 0, DateTime? data = null )
        {
            // Serves rows to a synchronising client in pages of limit rows after skipping offset.
            // With a date, only rows whose tab_last_update is at or after it are returned, oldest
            // update first. Without a date, the whole table is returned ordered by type and code,
            // including rows with tab_codice 0 or less, which the other read actions exclude.
            try
            {
                using ( var cnn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cnn.Open();
                    //**********
                    var cmd = new OdbcCommand
                    {
                        Connection = cnn
                    };
                    var response = new FacileJson<TabelleDb>();
                    //**********
                    if ( data != null )
                    {
                        cmd.CommandText = DbUtils.QueryAdapt( "SELECT * FROM admin.tabelle WHERE tab_last_update >= ? ORDER BY tab_last_update", limit, offset );
                        cmd.Parameters.Clear();
                        // The nullable date is unwrapped for the DateTime parameter; this branch
                        // runs only when it has a value.
                        cmd.Parameters.Add( "data", OdbcType.DateTime ).Value = ( DateTime ) data;
                    }
                    else
                    {
                        cmd.CommandText = DbUtils.QueryAdapt( "SELECT * FROM admin.tabelle ORDER BY tab_tipo, tab_codice", limit, offset );
                        cmd.Parameters.Clear();
                    }
                    var rdr = cmd.ExecuteReader();
                    while ( rdr.Read() )
                    {
                        var rec = new TabelleDb();
                        // Rows are read straight into a new record, without the DbUtils.Initialize
                        // step used by the other list actions.
                        DbUtils.SqlRead( ref rdr, ref rec );
                        if ( response.Data == null ) response.Data = new List<TabelleDb>();
                        response.Data.Add( rec );
                        response.RecordsTotal++;
                    }
                    rdr.Close();
                    //**********
                    cnn.Close();
                    return response;
                }
            }
            catch ( RsaException genex )
            {
                var exf = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exf );
            }
            catch ( OdbcException dbex )
            {
                var sqlErr = 0;
                if ( dbex.Errors.Count > 0 ) sqlErr = dbex.Errors[0].NativeError;
                var exn = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, sqlErr, dbex.Message, dbex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exn );
            }
            catch ( HttpResponseException hex )
            {
                Serilog.Log.Error( $"Generata HttpResponseException non gestita : {hex.GetType().FullName}: {hex.Message}\n{hex.StackTrace}\n\n" );
                throw;
            }
            catch ( Exception ex )
            {
                var err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }
        //**********
        // POST api/tabelle/postfromsync tipo
        [Route( "api/tabelle/postfromsync" )]
        [HttpPost]
        public FacileJson<TableSync> PostFromSync( [FromBody] FacileJson<TabelleDb> value )
        {
            // input validation
            if ( value == null ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
            // These checks run outside the try, so their 400 responses are thrown directly rather
            // than through the logging catch. Data must be present, and its count must equal the
            // RecordsTotal the client declared. For example, three items with RecordsTotal 2 are
            // rejected.
            if ( value.Data == null ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
            if ( value.Data.Count != value.RecordsTotal ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
            //**********
            try
            {
                using ( var cnn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cnn.Open();
                    var cmd = new OdbcCommand
                    {
                        Connection = cnn
                    };
                    var response = new FacileJson<TableSync>();
                    //**********
                    foreach ( var item in value.Data )
                    {
                        var rec = item;
                        var row = new TableSync();
                        row.tipo = rec.tab_tipo;
                        row.codice = rec.tab_codice;
                        try
                        {
                            object dummy = null;
                            // No code is assigned here, unlike Post. The record goes to SqlWrite
                            // in DB_BULK_INS mode with the type and code it arrived with.
                            DbUtils.SqlWrite( ref cmd, TabelleDb.Write, DbMessage.DB_BULK_INS, ref rec, ref dummy, false, false );
                        }
                        catch ( RsaException genex )
                        {
                            var exf = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                            row.ex = exf;
                        }
                        catch ( OdbcException dbex )
                        {
                            var sqlErr = 0;
                            if ( dbex.Errors.Count > 0 ) sqlErr = dbex.Errors[0].NativeError;
                            var exn = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, sqlErr, dbex.Message, dbex.StackTrace, null, null, null );
                            row.ex = exn;
                        }
                        catch ( Exception ex )
                        {
                            var err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null );
                            row.ex = err;
                        }
                        finally
                        {
                            // Runs on success and on each caught failure alike, so RecordsTotal
                            // ends equal to the number of input records.
                            if ( response.Data == null ) response.Data = new List<TableSync>();
                            response.Data.Add( row );
                            response.RecordsTotal++;
                        }
                    }
                    cnn.Close();
                    return response;
                }
            }
            catch ( RsaException genex )
            {
                var exf = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exf );
            }
            catch ( OdbcException dbex )
            {
                var sqlErr = 0;
                if ( dbex.Errors.Count > 0 ) sqlErr = dbex.Errors[0].NativeError;
                var exn = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, sqlErr, dbex.Message, dbex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exn );
            }
            catch ( HttpResponseException hex )
            {
                Serilog.Log.Error( $"Generata HttpResponseException non gestita : {hex.GetType().FullName}: {hex.Message}\n{hex.StackTrace}\n\n" );
                throw;
            }
            catch ( Exception ex )
            {
                var err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }
        //**********
        // POST api/tabelle tipo
        public FacileJson<TabelleDb> Post( short id, [FromBody] FacileJson<TabelleDb> value )
        {
            // input validation
            if ( value == null ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
            if ( value.Data == null ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
            if ( value.Data.Count != value.RecordsTotal ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
            //**********
            try
            {
                using ( var cnn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cnn.Open();
                    var cmd = new OdbcCommand
                    {
                        Connection = cnn
                    };
                    var response = new FacileJson<TabelleDb>();
                    //**********
                    cmd.CommandText = DbUtils.QueryAdapt( "SELECT COALESCE(MAX(tab_codice),0) FROM admin.tabelle WHERE tab_tipo = ?" );
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add( "tipo", OdbcType.SmallInt ).Value = id;
                    // COALESCE makes the maximum 0 for a type with no rows, so its first record
                    // gets code 1.
                    var nid = Convert.ToInt64( cmd.ExecuteScalar() );
                    foreach ( var item in value.Data )
                    {
                        object dummy = null;
                        var rec = item;
                        rec.tab_tipo = id;
                        // The long maximum is cast to int for the code field. The type and code
                        // sent by the client are overwritten.
                        rec.tab_codice = 1 + ( int ) nid;
                        // Descriptions are stored uppercased and trimmed. A null description stays
                        // null and is treated as empty below.
                        rec.tab_desc = rec.tab_desc?.ToUpper().Trim();
                        if ( string.IsNullOrWhiteSpace( rec.tab_desc ) )
                        {
                            // With a single record, an empty description is a 400. With several
                            // records, those with empty descriptions are skipped and left out of
                            // the reply, so RecordsTotal can be lower than the number sent.
                            if ( value.Data.Count == 1 ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );
                        }
                        else
                        {
                            DbUtils.SqlWrite( ref cmd, TabelleDb.Write, DbMessage.DB_INSERT, ref rec, ref dummy, false, false );
                            // nid follows the code of the record just written, so the next record
                            // gets the following number. Skipped records do not use up a code.
                            nid = rec.tab_codice;
                            if ( response.Data == null ) response.Data = new List<TabelleDb>();
                            response.Data.Add( rec );
                            response.RecordsTotal++;
                        }
                    }
                    cnn.Close();
                    return response;
                }
            }
            catch ( RsaException genex )
            {
                var exf = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exf );
            }
            catch ( OdbcException dbex )
            {
                var sqlErr = 0;
                if ( dbex.Errors.Count > 0 ) sqlErr = dbex.Errors[0].NativeError;
                var exn = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, sqlErr, dbex.Message, dbex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exn );
            }
            catch ( HttpResponseException hex )
            {
                Serilog.Log.Error( $"Generata HttpResponseException non gestita : {hex.GetType().FullName}: {hex.Message}\n{hex.StackTrace}\n\n" );
                throw;
            }
            catch ( Exception ex )
            {
                var err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }
        //**********
        // PUT api/tabelle/tipo/id
        [Route( "api/tabelle/put/{tipo}/{id}" )]
        [HttpPut]
        public FacileJson<TabelleDb> Put( short tipo, int id, [FromBody] FacileJson<TabelleDb> value )
        {
            // input validation
            if ( value == null ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
            if ( value.Data == null ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
            if ( value.Data.Count != value.RecordsTotal ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
            // Exactly one record is accepted, in addition to the declared count matching the list.
            if ( value.Data.Count != 1 ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido" );
            //**********
            try
            {
                var rec = value.Data[0];
                // The route's type and id must match the record's own key, otherwise the request
                // fails with a 400. The mismatch is raised inside the try, and the
                // HttpResponseException catch rethrows it unchanged.
                if ( rec.tab_tipo != tipo || rec.tab_codice != id ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati" );
                // Same normalisation as Post: uppercase and trim. An empty or null description is
                // refused with a 400 before any connection is opened.
                rec.tab_desc = rec.tab_desc?.ToUpper().Trim();
                if ( string.IsNullOrWhiteSpace( rec.tab_desc ) ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );
                using ( var cnn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cnn.Open();
                    var cmd = new OdbcCommand
                    {
                        Connection = cnn
                    };
                    object dummy = null;
                    // The submitted record, with its normalised description, is written in
                    // DB_UPDATE mode on this connection and then echoed back.
                    DbUtils.SqlWrite( ref cmd, TabelleDb.Write, DbMessage.DB_UPDATE, ref rec, ref dummy, false, false );
                    var response = new FacileJson<TabelleDb>();
                    if ( response.Data == null ) response.Data = new List<TabelleDb>();
                    response.Data.Add( rec );
                    response.RecordsTotal++;
                    cnn.Close();
                    return response;
                }
            }
            catch ( RsaException genex )
            {
                var exf = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exf );
            }
            catch ( OdbcException dbex )
            {
                var sqlErr = 0;
                if ( dbex.Errors.Count > 0 ) sqlErr = dbex.Errors[0].NativeError;
                var exn = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, sqlErr, dbex.Message, dbex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exn );
            }
            catch ( HttpResponseException hex )
            {
                Serilog.Log.Error( $"Generata HttpResponseException non gestita : {hex.GetType().FullName}: {hex.Message}\n{hex.StackTrace}\n\n" );
                throw;
            }
            catch ( Exception ex )
            {
                var err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }
        //**********
        // PATCH api/tabelle/tipo/id
        [Route( "api/tabelle/patch/{tipo}/{id}" )]
        [HttpPatch]
        public FacileJson<TabelleDb> Patch( short tipo, int id, [FromBody] GenericJson value )
        {
            // input validation
            if ( value == null ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
            if ( value.Data == null ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
            if ( value.Data.Count != value.RecordsTotal ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
            if ( value.Data.Count != 1 ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido" );
            //**********
            try
            {
                //**********
                var rsp = new FacileJson<TabelleDb>();
                // Unlike Put, the body is a GenericJson item rather than a TabelleDb record. The
                // stored record is loaded first, giving a 404 if absent. It is then passed with
                // the submitted item to DbUtils.MapField.
                var rec = new TabelleDb();
                OdbcCommand cmd = null;
                if ( !TabelleDb.Search( ref cmd, tipo, id, ref rec ) ) throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );
                DbUtils.MapField( ref rec, value.Data[0] );
                // The key check runs after mapping, so a body carrying a different tab_tipo or
                // tab_codice is refused with a 400.
                if ( rec.tab_tipo != tipo || rec.tab_codice != id ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati" );
                rec.tab_desc = rec.tab_desc?.ToUpper().Trim();
                // Descriptions are normalised and checked as in Put.
                if ( string.IsNullOrWhiteSpace( rec.tab_desc ) ) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );
                object dummy = null;
                // This SqlWrite overload takes no command, unlike the other writes, which pass a
                // command bound to a connection opened in the action. Patch opens no connection of
                // its own.
                DbUtils.SqlWrite( TabelleDb.Write, DbMessage.DB_UPDATE, ref rec, ref dummy, false );
                if ( rsp.Data == null ) rsp.Data = new List<TabelleDb>();
                rsp.Data.Add( rec );
                rsp.RecordsTotal++;
                return rsp;
            }
            catch ( RsaException genex )
            {
                var exf = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exf );
            }
            catch ( OdbcException dbex )
            {
                var sqlErr = 0;
                if ( dbex.Errors.Count > 0 ) sqlErr = dbex.Errors[0].NativeError;
                var exn = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, sqlErr, dbex.Message, dbex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exn );
            }
            catch ( HttpResponseException hex )
            {
                Serilog.Log.Error( $"Generata HttpResponseException non gestita : {hex.GetType().FullName}: {hex.Message}\n{hex.StackTrace}\n\n" );
                throw;
            }
            catch ( Exception ex )
            {
                var err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }
        //**********
        // DELETE api/tabelle/tipo/id
        [Route( "api/tabelle/delete/{tipo}/{id}" )]
        [HttpDelete]
        public void Delete( short tipo, int id)
        {
            try
            {
                using ( var cnn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cnn.Open();
                    //**********
                    var cmd2 = new OdbcCommand
                    {
                        Connection = cnn
                    };
                    var rec = new TabelleDb();
                    // The record is looked up first, and a missing record is a 404. The same
                    // command cmd2, bound to this connection, is passed both to the search and to
                    // the DB_DELETE write that follows. Nothing is returned on success.
                    if ( !TabelleDb.Search( ref cmd2, tipo, id, ref rec ) ) throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );
                    object dummy = null;
                    DbUtils.SqlWrite( ref cmd2, TabelleDb.Write, DbMessage.DB_DELETE, ref rec, ref dummy );
                    cnn.Close();
                }
            }
            catch ( RsaException genex )
            {
                // An RsaException whose ErrorCode equals CancelErr is answered with 403 Forbidden
                // instead of 500. The response body is built the same way in both cases.
                if ( genex.ErrorCode == RsaException.CancelErr )
                {
                    var exf = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                    throw CreateHttpResponseException( HttpStatusCode.Forbidden, exf );
                }
                var exe = new RsaResponse( ExceptionsType.RSA_EXCEPTION, genex.GetError(), genex.Message, genex.GetStackTrace(), null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exe );
            }
            catch ( OdbcException dbex )
            {
                var sqlErr = 0;
                if ( dbex.Errors.Count > 0 ) sqlErr = dbex.Errors[0].NativeError;
                var exn = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, sqlErr, dbex.Message, dbex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, exn );
            }
            catch ( HttpResponseException hex )
            {
                Serilog.Log.Error( $"Generata HttpResponseException non gestita : {hex.GetType().FullName}: {hex.Message}\n{hex.StackTrace}\n\n" );
                throw;
            }
            catch ( Exception ex )
            {
                var err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }
        //**********
    }
}
