/*
 * Serves HTTP endpoints that list, read, prepare, insert, update, partially update and delete user
 * groups stored in admin.usergroups, optionally with their linked rows from admin.autorizza. Most
 * actions open their own ODBC connection, build SQL through DbUtils.QueryAdapt, and hand row
 * reading and writing to DbUtils and to UserGroupsDb.Search and UserGroupsDb.Write. New group
 * codes are computed in the service as the current highest usg_codice plus one, both for the blank
 * template and for inserts. Every action that touches the database wraps its work in the same four
 * catch blocks, which turn RsaException, OdbcException and other failures into an RsaResponse sent
 * with an HTTP error status, while an HttpResponseException raised inside is logged and rethrown
 * as is.
 */
using FacileWebApiService.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;


namespace FacileWebApiService.Controller
{
    /// <summary>
    /// The attribute lets browsers call every action of this controller cross-origin from any
    /// origin, with any header and any HTTP method.
    /// </summary>
    [EnableCors( origins: "*", headers: "*", methods: "*" )]
    public class UserGroupsController : RsaApiController
    {
        /// <summary>
        /// Preparazione di un nuovo elemento vuoto
        /// </summary>
        /// <returns></returns>
        [HttpGet ]
        public FacileJson<UserGroupsDb> Blank()
        {
            // Builds a template group for a client form without inserting anything: the returned
            // object holds the next free code and an empty authorization list, so the caller can
            // add items directly.
            FacileJson<UserGroupsDb> response = new FacileJson<UserGroupsDb>();
            try
            {
                using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    // Preparazione del comando per trovare il massimo dei codici
                    int maxCodice = 0;
                    // Rows come back highest code first, and the loop below keeps the last
                    // usg_codice it reads; the 1, 0 pair is the same top/skip form that GetList
                    // passes to QueryAdapt.
                    cm.CommandText = DbUtils.QueryAdapt( "SELECT usg_codice FROM admin.usergroups ORDER BY usg_codice DESC", 1, 0 );
                    OdbcDataReader rd = cm.ExecuteReader();
                    // If the table is empty the loop never runs, maxCodice stays 0 and the blank
                    // row gets code 1; with a highest code of 7 it gets 8.
                    while( rd.Read() )
                    {
                        maxCodice = rd.GetInt32( rd.GetOrdinal( "usg_codice" ) );
                    }
                    rd.Close();

                    // The connection is closed before the row is built because the rest of the
                    // method works only in memory.
                    cn.Close();

                    UserGroupsDb row = new UserGroupsDb();
                    row.items = new List<AuthorizationsDb>();
                    // The proposed code is not stored, so two clients calling Blank before either
                    // inserts receive the same value; Post computes the code again and ignores the
                    // one the client sends.
                    row.usg_codice = 1 + maxCodice;
                    if( response.Data == null )
                        response.Data = new List<UserGroupsDb>();
                    response.Data.Add( row );
                    // RecordsTotal is incremented once for each row added to Data.
                    response.RecordsTotal++;
                }
            }
            catch( RsaException ex )
            {
                // The RsaException's own error code and stack trace are copied into the response
                // body, which is sent with status 500.
                RsaResponse err = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace() );
                // An exception thrown from a catch block is not handled by the sibling catches
                // below, so this one leaves the method without being logged by the
                // HttpResponseException handler.
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( OdbcException ex )
            {
                // The native driver error comes from the first entry of the error list and stays 0
                // when the list is empty.
                int nativeError = 0;
                if( ex.Errors.Count > 0 )
                    nativeError = ex.Errors[ 0 ].NativeError;
                RsaResponse err = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( HttpResponseException ex )
            {
                // This handler sits before the generic one, so an HttpResponseException raised
                // inside the try is logged and rethrown unchanged instead of being rewrapped as a
                // generic 500 error.
                Log.Error( "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n" );
                throw;
            }
            catch( Exception ex )
            {
                // Any other exception is reported with type GENERIC_EXCEPTION and error code 0.
                RsaResponse err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }

            return response;
        }

        /// <summary>
        /// Ricerca dei gruppi utente con paginazione
        /// </summary>
        /// <param name="top">Numero di pagine delle RIGHE</param>
        /// <param name="skip">Saltare il numero delle PAGINE delle RIGHE</param>
        /// <param name="orderby">Ordinamento</param>
        /// <param name="search">"Ricerca libera"</param>
        /// <param name="filter">WHERE su SQL</param>
        /// <param name="inlinecount">Conta il numero totale delle RIGHE</param>
        /// <param name="joined">Legge le righe in join</param>
        /// <returns>La lista delle righe con il conteggio totale delle righe</returns>
        [HttpGet ]
        [Route( "api/usergroups/get" )]
        public FacileJson<UserGroupsDb> GetList(
            int top = 0,
            int skip = 0,
            string orderby = "",
            string search = "",
            string filter = "",
            bool inlinecount = false,
            bool joined = false )
        {
            // All three free-text parameters are screened by SqlDangerCheck before any connection
            // is opened; a positive result rejects the request with 400 and a message naming the
            // parameter.
            if( filter.SqlDangerCheck() )
            {
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Danger filter value" );
            }
            if( search.SqlDangerCheck() )
            {
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Danger search value" );
            }
            if( orderby.SqlDangerCheck() )
            {
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Danger orderby value" );
            }
            // On top of the check above, orderby must be a comma-separated list of names made of
            // letters, digits, underscores or dots, each optionally followed by ASC or DESC in any
            // case: "usg_desc DESC, usg_codice" passes, while "upper(usg_desc)" is rejected with
            // 400.
            if( !string.IsNullOrWhiteSpace( orderby ) && !Regex.IsMatch( orderby, @"^\s*[A-Za-z0-9_.]+(\s+(ASC|DESC))?(\s*,\s*[A-Za-z0-9_.]+(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase ) )
            {
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Danger orderby value" );
            }

            try
            {
                using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };
                    FacileJson<UserGroupsDb> response = new FacileJson<UserGroupsDb>();

                    // The search text is upper-cased and passed through SqlQuote before it is
                    // spliced into both queries; ILIKE then compares it without regard to case.
                    string searchQ = search.ToUpper().SqlQuote();

                    // COUNT totale delle RIGHE
                    long recordsTotal = 0;
                    // The total is counted only on request, as a separate query with the same
                    // WHERE clause as the page query but with no ORDER BY or paging, so it gives
                    // the number of matching rows across all pages.
                    if( inlinecount )
                    {
                        // Preparazione del comando di conteggio delle righe "effettive" (senza aver valutato FILTER e SEARCH)
                        string countSql = "SELECT COUNT(*) FROM admin.usergroups";
                        // The condition usg_codice > 0 is always present, so groups with code 0 or
                        // below never appear in counts or lists; a caller filter is placed inside
                        // parentheses and joined with AND.
                        if( string.IsNullOrWhiteSpace( filter ) )
                            countSql += " WHERE usg_codice > 0";
                        else
                            countSql += " WHERE usg_codice > 0 AND (" + filter + ")";
                        if( !string.IsNullOrWhiteSpace( search ) )
                            countSql += " AND (usg_desc ILIKE " + searchQ + " OR TRIM(CAST(usg_codice AS VARCHAR(15))) ILIKE " + searchQ + ")";

                        // Conteggio delle righe totali senza OFFSET e LIMIT
                        cm.CommandText = DbUtils.QueryAdapt( countSql, 0, 0 );
                        // The cast unboxes the scalar, so the driver must return COUNT(*) as a
                        // 64-bit integer for it to succeed.
                        recordsTotal = (long) cm.ExecuteScalar();
                    }

                    // Preparazione del comando di "query" giusto
                    string sqlQuery = "SELECT * FROM admin.usergroups";
                    if( string.IsNullOrWhiteSpace( filter ) )
                        sqlQuery += " WHERE usg_codice > 0";
                    else
                        sqlQuery += " WHERE usg_codice > 0 AND (" + filter + ")";
                    if( !string.IsNullOrWhiteSpace( search ) )
                        sqlQuery += " AND (usg_desc ILIKE " + searchQ + " OR TRIM(CAST(usg_codice AS VARCHAR(15))) ILIKE " + searchQ + ")";
                    if( string.IsNullOrWhiteSpace( orderby ) )
                        sqlQuery += " ORDER BY usg_codice";
                    else
                        sqlQuery += " ORDER BY " + orderby;
                    // top and skip from the request are passed to QueryAdapt for this query, while
                    // the count query above always uses 0, 0.
                    cm.CommandText = DbUtils.QueryAdapt( sqlQuery, top, skip );

                    // Lettura delle righe
                    OdbcDataReader rd = cm.ExecuteReader();
                    while( rd.Read() )
                    {
                        UserGroupsDb row = new UserGroupsDb();
                        // Each row is filled by DbUtils.SqlRead from the current reader position;
                        // RecordsTotal here counts only the rows on this page.
                        DbUtils.SqlRead( ref rd, ref row );
                        if( response.Data == null )
                            response.Data = new List<UserGroupsDb>();
                        response.Data.Add( row );
                        response.RecordsTotal++;
                    }
                    rd.Close();

                    // Lettura degli elementi collegati
                    if( response.Data != null && joined )
                    {
                        foreach( var usergroup in response.Data )
                        {
                            // The same command is reused for every group, so its parameters are
                            // cleared each time; ODBC binds ? placeholders by position, so the
                            // group code must be added before the type.
                            cm.CommandText = DbUtils.QueryAdapt( "SELECT * FROM admin.autorizza WHERE aut_cod_usg = ? AND aut_tipo_end = ?", 0, 0 );
                            cm.Parameters.Clear();
                            cm.Parameters.Add( "@gruppo", OdbcType.Int ).Value = usergroup.usg_codice;
                            cm.Parameters.Add( "@tipo", OdbcType.SmallInt ).Value = usergroup.usg_tipo;
                            // Each reader is closed before the command is executed again for the
                            // next group.
                            rd = cm.ExecuteReader();
                            while( rd.Read() )
                            {
                                AuthorizationsDb row = new AuthorizationsDb();
                                DbUtils.SqlRead( ref rd, ref row );
                                if( usergroup.items == null )
                                    usergroup.items = new List<AuthorizationsDb>();
                                usergroup.items.Add( row );
                            }
                            rd.Close();
                        }
                    }

                    cn.Close();
                    // Without inlinecount the returned RecordsTotal is the number of rows on the
                    // page; with it the value is replaced by the count over all matching rows, for
                    // example 10 rows returned out of 57.
                    if( inlinecount )
                        response.RecordsTotal = recordsTotal;
                    return response;
                }
            }
            catch( RsaException ex )
            {
                RsaResponse err = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace() );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( OdbcException ex )
            {
                int nativeError = 0;
                if( ex.Errors.Count > 0 )
                    nativeError = ex.Errors[ 0 ].NativeError;
                RsaResponse err = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( HttpResponseException ex )
            {
                Log.Error( "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n" );
                throw;
            }
            catch( Exception ex )
            {
                RsaResponse err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }

        /// <summary>
        /// Ricerca dei gruppi utente con paginazione
        /// </summary>
        /// <param name="top">Numero di pagine delle RIGHE</param>
        /// <param name="skip">Saltare il numero delle PAGINE delle RIGHE</param>
        /// <param name="orderby">Ordinamento</param>
        /// <param name="search">"Ricerca libera"</param>
        /// <param name="filter">WHERE su SQL</param>
        /// <param name="inlinecount">Conta il numero totale delle RIGHE</param>
        /// <param name="joined">Legge le righe in join</param>
        /// <returns>La lista delle righe con il conteggio totale delle righe</returns>
        [HttpGet]
        [Route("api/usergroups/getjoined")]
        public FacileJson<UserGroupsDb> GetJoinedList(
            int top = 0,
            int skip = 0,
            string orderby = "",
            string search = "",
            string filter = "",
            bool inlinecount = false,
            bool joined = true )
        {
            // Works like GetList on its own route, except that joined defaults to true, so
            // authorizations are loaded unless the caller passes joined=false.
            return GetList( top, skip, orderby, search, filter, inlinecount, joined );
        }

        /// <summary>
        /// Lettura dell'elemento
        /// </summary>
        /// <returns></returns>
        [HttpGet ]
        [Route( "api/usergroups/get/{codice}" )]
        [Route( "api/usergroups/get/{codice}/{joined}" )]
        public FacileJson<UserGroupsDb> Get(
            int codice,
            bool joined = false )
        {
            // Reads one group by code, with its authorizations when joined is true; both routes
            // map to this action, and the second takes joined from the path.
            try
            {
                using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };
                    FacileJson<UserGroupsDb> response = new FacileJson<UserGroupsDb>();

                    // Chiamata alla procedura di lettura dell'elemento
                    UserGroupsDb row = new UserGroupsDb();
                    // A code that is not found does not produce 404 here: the response comes back
                    // with no Data and RecordsTotal left at its initial value.
                    if( UserGroupsDb.Search( ref cm, codice, ref row, joined ) )
                    {
                        if( response.Data == null )
                            response.Data = new List<UserGroupsDb>();
                        response.Data.Add( row );
                        response.RecordsTotal++;
                    }

                    cn.Close();
                    return response;
                }
            }
            catch( RsaException ex )
            {
                RsaResponse err = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace() );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( OdbcException ex )
            {
                int nativeError = 0;
                if( ex.Errors.Count > 0 )
                    nativeError = ex.Errors[ 0 ].NativeError;
                RsaResponse err = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( HttpResponseException ex )
            {
                Log.Error( "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n" );
                throw;
            }
            catch( Exception ex )
            {
                RsaResponse err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }

        /// <summary>
        /// Inserimento dell'elemento
        /// </summary>
        /// <returns></returns>
        public FacileJson<UserGroupsDb> Post( [FromBody] FacileJson<UserGroupsDb> value )
        {
            // The body checks run before the database is touched: the body and its Data list must
            // exist, and Data.Count must match the declared RecordsTotal, otherwise the request
            // fails with 400.
            if( value == null )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
            if( value.Data == null )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
            if( value.Data.Count != value.RecordsTotal )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );

            try
            {
                using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };

                    // Preparazione del comando per trovare il massimo dei codici
                    int maxCodice = 0;
                    // This is the same highest-code lookup as in Blank; the client's usg_codice is
                    // ignored and replaced with codes counted up from this value.
                    cm.CommandText = DbUtils.QueryAdapt( "SELECT usg_codice FROM admin.usergroups ORDER BY usg_codice DESC", 1, 0 );
                    cm.Parameters.Clear();
                    OdbcDataReader rd = cm.ExecuteReader();
                    while( rd.Read() )
                    {
                        maxCodice = rd.GetInt32( rd.GetOrdinal( "usg_codice" ) );
                    }
                    rd.Close();

                    FacileJson<UserGroupsDb> response = new FacileJson<UserGroupsDb>();
                    foreach( UserGroupsDb item in value.Data )
                    {
                        // Preparazione dei dati - non passati dal chiamante
                        object adapter = null;
                        UserGroupsDb row = item;

                        // Codes are handed out in sequence because maxCodice moves to each
                        // inserted code below: with a highest code of 7 and three items, they get
                        // 8, 9 and 10.
                        row.usg_codice = 1 + maxCodice;
                        // The description is stored upper-cased and trimmed, with null treated as
                        // empty, before the emptiness check.
                        row.usg_desc = ( row.usg_desc ?? "" ).ToUpper().Trim();

                        // Validazione dei dati
                        if( string.IsNullOrWhiteSpace( row.usg_desc ) )
                        {
                            // A single-item request with an empty description fails with 400,
                            // while in a multi-item request such an item is skipped and left out
                            // of the response, and the next item reuses its code because maxCodice
                            // was not advanced.
                            if( value.Data.Count == 1 )
                                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );
                            else
                                continue;
                        }

                        // Invocazione della procedura di inserimento e lettura della response
                        DbUtils.SqlWrite( UserGroupsDb.Write, DbMessage.DB_INSERT, ref row, ref adapter, true );

                        // Aggiornamento del massimo codice
                        maxCodice = row.usg_codice;

                        // Only items that were actually written are added, so the response's
                        // RecordsTotal can be lower than the request's.
                        if( response.Data == null )
                            response.Data = new List<UserGroupsDb>();
                        response.Data.Add( row );
                        response.RecordsTotal++;
                    }
                    cn.Close();
                    return response;
                }
            }
            catch( RsaException ex )
            {
                RsaResponse err = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace() );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( OdbcException ex )
            {
                int nativeError = 0;
                if( ex.Errors.Count > 0 )
                    nativeError = ex.Errors[ 0 ].NativeError;
                RsaResponse err = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( HttpResponseException ex )
            {
                Log.Error( "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n" );
                throw;
            }
            catch( Exception ex )
            {
                RsaResponse err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }

        /// <summary>
        /// Aggiornamento dell'elemento
        /// </summary>
        /// <returns></returns>
        public FacileJson<UserGroupsDb> Put( int id, [FromBody] FacileJson<UserGroupsDb> value )
        {
            // Put replaces exactly one group: besides the checks Post makes, Data must hold a
            // single item whose usg_codice equals the id in the URL.
            if( value == null )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
            if( value.Data == null )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
            if( value.Data.Count != value.RecordsTotal )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
            if( value.Data.Count != 1 )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido" );

            try
            {
                using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    // The item is checked and normalized before the connection is opened, so a
                    // mismatched id or an empty description returns 400 without any database work.
                    UserGroupsDb row = value.Data[ 0 ];

                    // Forcing of the data
                    if( row.usg_codice != id )
                        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati" );

                    // Preparazione dei dati
                    row.usg_desc = ( row.usg_desc ?? "" ).ToUpper().Trim();

                    // Validazione dei dati
                    if( string.IsNullOrWhiteSpace( row.usg_desc ) )
                        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );

                    cn.Open();
                    OdbcCommand cm = new OdbcCommand { Connection = cn };
                    FacileJson<UserGroupsDb> response = new FacileJson<UserGroupsDb>();

                    // Invocazione della procedura di aggioranemto
                    object adapter = null;
                    // This SqlWrite overload takes the open command, and the response holds the
                    // row as it stands after the call, without a separate read.
                    DbUtils.SqlWrite( ref cm, UserGroupsDb.Write, DbMessage.DB_UPDATE, ref row, ref adapter, true, false );

                    if( response.Data == null )
                        response.Data = new List<UserGroupsDb>();
                    response.Data.Add( row );
                    response.RecordsTotal++;

                    cn.Close();
                    return response;
                }
            }
            catch( RsaException ex )
            {
                RsaResponse err = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace() );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( OdbcException ex )
            {
                int nativeError = 0;
                if( ex.Errors.Count > 0 )
                    nativeError = ex.Errors[ 0 ].NativeError;
                RsaResponse err = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( HttpResponseException ex )
            {
                Log.Error( "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n" );
                throw;
            }
            catch( Exception ex )
            {
                RsaResponse err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }

        /// <summary>
        /// Aggiornamento parziale dell'elemento
        /// </summary>
        /// <returns></returns>
        public FacileJson<UserGroupsDb> Patch( int id, [FromBody] GenericJson value )
        {
            // Merges a partial body into the stored group: Put's count checks apply, then the
            // existing row is loaded with its authorizations, the first incoming item is applied
            // onto it with DbUtils.MapField, and the result is validated, written and read back.
            if( value == null )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
            if( value.Data == null )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
            if( value.Data.Count != value.RecordsTotal )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
            if( value.Data.Count != 1 )
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido" );

            // The response is declared outside the try so it can be returned after the catch
            // blocks, which all throw.
            FacileJson<UserGroupsDb> response = new FacileJson<UserGroupsDb>();
            try
            {
                
                // Chiamata alla procedura di lettura dell'elemento
                UserGroupsDb row = new UserGroupsDb();
                OdbcCommand rd = null;
                // No connection is opened in this method: Search receives a null command, and a
                // missing group yields 404.
                if( !UserGroupsDb.Search( ref rd, id, ref row, true ) )
                    throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );

                // STEP I: Lettura del json e mapping su altra istanza
                DbUtils.MapField<UserGroupsDb>( ref row, value.Data[ 0 ] );

                // Forcing of the data
                if( row.usg_codice != id )
                    throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati" );

                // Preparazione dei dati
                row.usg_desc = ( row.usg_desc ?? "" ).ToUpper().Trim();

                // Validazione dei dati
                if( string.IsNullOrWhiteSpace( row.usg_desc ) )
                    throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );

                // Invocazione della procedura di aggioranemto
                object adapter = null;
                // This call uses the SqlWrite overload that takes no command, unlike the one in
                // Put.
                DbUtils.SqlWrite( UserGroupsDb.Write, DbMessage.DB_UPDATE, ref row, ref adapter, false );

                // Chiamata alla procedura di lettura dell'elemento
                rd = null;
                // After the update the same row object is read again by its code with joined
                // false, so the response carries the values found after the write; if the row is
                // gone by then, the result is 404.
                if( !UserGroupsDb.Search( ref rd, row.usg_codice, ref row, false ) )
                    throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );

                if( response.Data == null )
                    response.Data = new List<UserGroupsDb>();
                response.Data.Add( row );
                response.RecordsTotal++;
            }
            catch( RsaException ex )
            {
                RsaResponse err = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace() );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( OdbcException ex )
            {
                int nativeError = 0;
                if( ex.Errors.Count > 0 )
                    nativeError = ex.Errors[ 0 ].NativeError;
                RsaResponse err = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( HttpResponseException ex )
            {
                Log.Error( "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n" );
                throw;
            }
            catch( Exception ex )
            {
                RsaResponse err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }

            return response;
        }

        /// <summary>
        /// Cancellazione dell'elemento
        /// </summary>
        /// <returns></returns>
        public void Delete( int id )
        {
            // Deletes a group after checking that it exists; the action returns nothing, so a
            // success carries no body.
            try
            {
                using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString() ) )
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand();
                    cm.Connection = cn;

                    // Chiamata alla procedura di lettura dell'elemento
                    UserGroupsDb row = new UserGroupsDb();
                    OdbcCommand rd = null;
                    // The lookup is given a null command rather than the one built above, and a
                    // missing id yields 404 before any delete is attempted.
                    if( !UserGroupsDb.Search( ref rd, id, ref row, false ) )
                        throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );

                    object adapter = null;
                    DbUtils.SqlWrite( UserGroupsDb.Write, DbMessage.DB_DELETE, ref row, ref adapter, false );

                    cn.Close();
                }
            }
            catch( RsaException ex )
            {
                // A CancelErr raised during the delete is reported as 403 Forbidden, while any
                // other RsaException becomes 500.
                if( ex.ErrorCode == RsaException.CancelErr )
                {
                    RsaResponse err1 = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace() );
                    throw CreateHttpResponseException( HttpStatusCode.Forbidden, err1 );
                }

                RsaResponse err2 = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace() );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err2 );
            }
            catch( OdbcException ex )
            {
                int nativeError = 0;
                if( ex.Errors.Count > 0 )
                    nativeError = ex.Errors[ 0 ].NativeError;
                RsaResponse err = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
            catch( HttpResponseException ex )
            {
                Log.Error( "Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n" );
                throw;
            }
            catch( Exception ex )
            {
                RsaResponse err = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, err );
            }
        }
    }
}
