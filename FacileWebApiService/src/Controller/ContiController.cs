/*
 * Serves the admin.conti table over HTTP. Each row is keyed by con_mas and con_codice, and the
 * endpoints read, page, search, sync, insert, update, patch and delete those rows. Most actions
 * either open their own ODBC connection or call ContiDb.Search and write through DbUtils.SqlWrite
 * with ContiDb.Write, so no connection or command outlives a request. Results travel in a
 * FacileJson envelope whose Data list is created on the first row and whose RecordsTotal is
 * incremented per row added. Failures inside each try become 500 responses with an RsaResponse
 * body, while an HttpResponseException raised inside the try is logged and rethrown so its own
 * status survives.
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
  /// Allows cross-origin calls from any origin, with any header and any method, on every action of
  /// this controller; the base class supplies CreateHttpResponseException.
  /// </summary>
  [EnableCors( origins: "*", headers: "*", methods: "*" )]
  public class ContiController : RsaApiController
  {
    /// <summary>
    /// Returns one template row for a new record: an empty ContiDb when codMas is 0 or
    /// MastriDb.Search finds no mastro, otherwise a row prefilled with the mastro's code and
    /// description and the next free con_codice under it.
    /// </summary>
    [HttpGet]
    [Route( "api/conti/blank" )]
    [Route( "api/conti/blank/{codMas}" )]
    public FacileJson<ContiDb> Blank( int codMas = 0 )
    {
      var result = new FacileJson<ContiDb>();

      try
      {
        // codMas defaults to 0 when the route has no segment, and in that case the database is not
        // touched at all.
        if( codMas == 0 )
        {
          var item = new ContiDb();

          if( result.Data == null )
          {
            result.Data = new List<ContiDb>();
          }

          result.Data.Add( item );
          result.RecordsTotal++;
        }
        else
        {
          using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString( 0 ) ) )
          {
            cn.Open();
            // The command has a connection but no text yet; MastriDb.Search receives it by ref,
            // and the same object is then reused for the MAX query.
            OdbcCommand cmd = new OdbcCommand { Connection = cn };

            var m = new MastriDb();
            // MastriDb.Search fills m by ref; when it returns false, the else branch still adds an
            // empty item, so the caller gets a row either way.
            if( MastriDb.Search( ref cmd, codMas, ref m ) )
            {

              // COALESCE turns the MAX of an empty set into 0, so the first code under a new
              // mastro is 1; if the mastro already holds codes up to 7, the template gets 8.
              cmd.CommandText = DbUtils.QueryAdapt( "SELECT COALESCE(MAX(con_codice),0) as codice FROM admin.conti WHERE con_mas = ?" );
              // cmd went through MastriDb.Search by ref and may still carry parameters, so they
              // are cleared before codMas is bound to the single placeholder.
              cmd.Parameters.Clear();
              cmd.Parameters.Add( "@mas", OdbcType.Int ).Value = codMas;

              OdbcDataReader r = cmd.ExecuteReader();
              // An aggregate without GROUP BY yields exactly one row, so this loop adds exactly
              // one item.
              while( r.Read() )
              {
                var item = new ContiDb
                           {
                             con_mas = m.mas_codice,
                             mas_desc = m.mas_desc,
                             con_codice = 1 + r.GetInt32( r.GetOrdinal( "codice" ) ),
                           };

                if( result.Data == null )
                {
                  result.Data = new List<ContiDb>();
                }

                result.Data.Add( item );
                result.RecordsTotal++;
              }

              r.Close();
            }
            else
            {
              var item = new ContiDb();

              if( result.Data == null )
              {
                result.Data = new List<ContiDb>();
              }

              result.Data.Add( item );
              result.RecordsTotal++;
            }

            cn.Close();
          }
        }
      }
      catch( RsaException rex )
      {
        // Each catch turns a failure into a 500 response with an RsaResponse body; an exception
        // thrown from one catch clause is not caught by its sibling clauses.
        RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace() );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( OdbcException oex )
      {
        // The native code of the first driver error is reported, or 0 when the driver supplied no
        // error entries.
        int cod = 0;
        if( oex.Errors.Count > 0 )
        {
          cod = oex.Errors[0].NativeError;
        }

        RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, cod, oex.Message, oex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( HttpResponseException hex )
      {
        // An HttpResponseException already carries its status, so it is logged and rethrown as is;
        // without this clause, the Exception catch below would wrap it in a 500.
        Serilog.Log.Error( "Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n" );
        throw;
      }
      catch( Exception ex )
      {
        // Any other failure becomes a generic 500 with error code 0.
        RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }

      return result;
    }

    /// <summary>
    /// Lists conti rows with optional paging (top, skip), a raw SQL filter, a text search on
    /// description and code, and an ORDER BY clause. joined switches to ContiDb's join query and
    /// keeps the joined columns. inlinecount replaces RecordsTotal with an unpaged COUNT over the
    /// same conditions.
    /// </summary>
    [HttpGet]
    [Route( "api/conti/get" )]
    public FacileJson<ContiDb> Get( int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false )
    {
      try
      {
        // filter is inserted into the WHERE clause as written, so it is first checked with
        // SqlDangerCheck; a hit raises an RsaException, which the catch turns into a 500.
        if( filter.SqlDangerCheck() )
        {
          throw new RsaException( RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr );
        }
        using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString( 0 ) ) )
        {
          cn.Open();
          // A single command serves both the count query and the data query, so its parameters are
          // cleared between the two.
          OdbcCommand cmd = new OdbcCommand { Connection = cn };
          var result = new FacileJson<ContiDb>();

          string qry;

          // The search text is only upper-cased, with no wildcards added: 'cas%' becomes 'CAS%',
          // and plain 'cas' matches only an exact 'CAS'. This pairs with the upper-casing of
          // con_desc in Post, Put and Patch.
          var cleanSearch = string.IsNullOrWhiteSpace( search ) ? "" : search.ToUpper();
          // total stays 0 and is ignored when inlinecount is false.
          long total = 0;
          // The count query repeats the WHERE conditions of the data query but has no ORDER BY or
          // paging, so it gives the full filtered size, e.g. 250 while top=50 returns 50 rows.
          if( inlinecount )
          {
            if( joined )
            {
              qry = ContiDb.GetCountQuery();
            }
            else
            {
              qry = "SELECT COUNT(*) FROM admin.conti";
            }

            if( string.IsNullOrWhiteSpace( filter ) )
            {
              // con_codice > 0 is always required, so code-0 rows are never listed; filter is
              // ANDed inside parentheses, so an OR inside it cannot reach past that condition.
              qry = qry + " WHERE con_codice > 0";
            }
            else
            {
              qry = qry + " WHERE con_codice > 0 AND (" + filter + ")";
            }

            if( ! string.IsNullOrWhiteSpace( search ) )
            {
              // ODBC placeholders are positional, so the two parameters below must match this
              // order; the code is cast to text, so a search of '12%' matches codes 12, 120 and
              // 1234.
              qry = qry + " AND (con_desc LIKE ?  OR TRIM(CAST(con_codice As VARCHAR(15))) LIKE ?)";
            }

            cmd.CommandText = DbUtils.QueryAdapt( qry );
            if( ! string.IsNullOrWhiteSpace( search ) )
            {
              cmd.Parameters.Add( "clip1", OdbcType.VarChar ).Value = cleanSearch;
              cmd.Parameters.Add( "clip2", OdbcType.VarChar ).Value = cleanSearch;
            }

            // Convert.ToInt64 accepts whatever numeric type the driver returns for COUNT(*).
            total = Convert.ToInt64( cmd.ExecuteScalar() );
          }

          if( joined )
          {
            qry = ContiDb.GetJoinQuery();
          }
          else
          {
            qry = "SELECT * FROM admin.conti";
          }

          if( string.IsNullOrWhiteSpace( filter ) )
          {
            qry = qry + " WHERE con_codice > 0";
          }
          else
          {
            qry = qry + " WHERE con_codice > 0 AND (" + filter + ")";
          }

          if( ! string.IsNullOrWhiteSpace( search ) )
          {

            qry = qry + " AND (con_desc LIKE ?  OR TRIM(CAST(con_codice AS VARCHAR(15))) LIKE ?)";

          }

          // orderby is used only if it consists of word characters, dots, whitespace and commas,
          // like 'con_desc desc, con_mas'; anything with quotes or parentheses falls back to
          // ordering by mastro, then code.
          if( string.IsNullOrWhiteSpace( orderby ) || ! Regex.IsMatch( orderby, @"^[\w\.\s,]+$" ) )
          {
            qry = qry + " ORDER BY con_mas, con_codice";
          }
          else
          {
            qry = qry + " ORDER BY " + orderby;
          }

          // Only the data query passes top and skip to QueryAdapt, so the count above covers every
          // matching row.
          cmd.CommandText = DbUtils.QueryAdapt( qry, top, skip );
          // The parameters bound for the count query must be removed, or the two search values
          // would be bound twice.
          cmd.Parameters.Clear();
          if( ! string.IsNullOrWhiteSpace( search ) )
          {
            cmd.Parameters.Add( "clip1", OdbcType.VarChar ).Value = cleanSearch;
            cmd.Parameters.Add( "clip21", OdbcType.VarChar ).Value = cleanSearch;
          }

          OdbcDataReader r = cmd.ExecuteReader();
          while( r.Read() )
          {
            var item = new ContiDb();
            // Without joined, GetJoinExcludeFields is passed so SqlRead leaves those fields out;
            // with joined, null is passed and nothing is excluded.
            DbUtils.SqlRead( ref r, ref item, joined ? null : ContiDb.GetJoinExcludeFields() );

            if( result.Data == null )
            {
              result.Data = new List<ContiDb>();
            }

            result.Data.Add( item );
            result.RecordsTotal++;
          }

          r.Close();
          cn.Close();

          // With inlinecount, the per-row counter is overwritten by the unpaged total so clients
          // can page; otherwise RecordsTotal equals the number of rows returned.
          if( inlinecount )
          {
            result.RecordsTotal = total;
          }

          return result;
        }
      }
      catch( RsaException rex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace() );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( OdbcException oex )
      {
        int cod = 0;
        if( oex.Errors.Count > 0 )
        {
          cod = oex.Errors[0].NativeError;
        }

        RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, cod, oex.Message, oex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( HttpResponseException hex )
      {
        Serilog.Log.Error( "Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n" );
        throw;
      }
      catch( Exception ex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
    }

    /// <summary>
    /// Same listing as Get with joined forced to true; with no verb attribute, Web API maps it to
    /// GET by its name prefix.
    /// </summary>
    [Route( "api/conti/getjoined" )]
    public FacileJson<ContiDb> GetJoinedList( int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false )
    {
      return Get( top, skip, orderby, search, filter, inlinecount, true );
    }

    /// <summary>
    /// With a non-zero id, returns that single row; with id 0, returns every row of mastro mas
    /// whose con_codice is above 0. An empty result becomes a 404 after the try block.
    /// </summary>
    [Route( "api/conti/get/{mas}" )]
    [Route( "api/conti/get/{mas}/{id}" )]
    [Route( "api/conti/get/{mas}/{id}/{joined}" )]
    public FacileJson<ContiDb> Get( int mas, int id = 0, bool joined = false )
    {
      var result = new FacileJson<ContiDb>();
      try
      {
        if( id != 0 )
        {
          ContiDb item = new ContiDb();

          OdbcCommand cmd = null;
          // Search is given a null command and fills item by ref; when it returns false, nothing
          // is added, which leads to the 404 below.
          if( ContiDb.Search( ref cmd, mas, id, ref item, joined ) )
          {
            if( result.Data == null )
            {
              result.Data = new List<ContiDb>();
            }

            result.Data.Add( item );
            result.RecordsTotal++;
          }
        }
        else
        {
          using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString( 0 ) ) )
          {
            cn.Open();
            // The list case always runs the join query; the joined flag only decides whether the
            // joined fields are excluded when each row is read.
            OdbcCommand cmd = new OdbcCommand { Connection = cn, CommandText = DbUtils.QueryAdapt( ContiDb.GetJoinQuery() + " WHERE con_mas = ? AND con_codice > 0" ) };
            cmd.Parameters.Clear();
            cmd.Parameters.Add( "@mas", OdbcType.Int ).Value = mas;

            OdbcDataReader r = cmd.ExecuteReader();
            while( r.Read() )
            {
              ContiDb item = new ContiDb();
              // Each item goes through DbUtils.Initialize before SqlRead copies the current row
              // into it.
              DbUtils.Initialize( ref item );
              DbUtils.SqlRead( ref r, ref item, joined ? null : ContiDb.GetJoinExcludeFields() );

              if( result.Data == null )
              {
                result.Data = new List<ContiDb>();
              }

              result.Data.Add( item );
              result.RecordsTotal++;

            }
            r.Close();
            cn.Close();
          }
        }
      }
      catch( RsaException rex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace() );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( OdbcException oex )
      {
        int cod = 0;
        if( oex.Errors.Count > 0 )
        {
          cod = oex.Errors[0].NativeError;
        }

        RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, cod, oex.Message, oex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( HttpResponseException hex )
      {
        Serilog.Log.Error( "Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n" );
        throw;
      }
      catch( Exception ex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }

      // This check sits outside the try, so the 404 is not logged by the HttpResponseException
      // clause; for a list request the message shows id 0.
      if( result.RecordsTotal == 0 )
      {
        throw CreateHttpResponseException( HttpStatusCode.NotFound, "Record non trovato : " + id );
      }

      return result;
    }

    /// <summary>
    /// Works like Get(mas, id) with joined fixed to true: the single-row Search asks for joined
    /// data, and the list case reads rows without an exclusion list.
    /// </summary>
    [HttpGet]
    [Route( "api/conti/getjoined/{mas}" )]
    [Route( "api/conti/getjoined/{mas}/{id}" )]
    public FacileJson<ContiDb> GetJoined( int mas, int id = 0 )
    {
      var result = new FacileJson<ContiDb>();
      try
      {
        if( id != 0 )
        {
          ContiDb item = new ContiDb();

          OdbcCommand cmd = null;
          if( ContiDb.Search( ref cmd, mas, id, ref item, true ) )
          {
            if( result.Data == null )
            {
              result.Data = new List<ContiDb>();
            }

            result.Data.Add( item );
            result.RecordsTotal++;
          }
        }
        else
        {
          using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString( 0 ) ) )
          {
            cn.Open();
            OdbcCommand cmd = new OdbcCommand { Connection = cn, CommandText = DbUtils.QueryAdapt( ContiDb.GetJoinQuery() + " WHERE con_mas = ? AND con_codice > 0" ) };
            cmd.Parameters.Clear();
            cmd.Parameters.Add( "@mas", OdbcType.Int ).Value = mas;

            OdbcDataReader r = cmd.ExecuteReader();
            while( r.Read() )
            {
              ContiDb item = new ContiDb();
              DbUtils.Initialize( ref item );
              // No exclusion list is passed here, unlike Get, so the joined columns are kept.
              DbUtils.SqlRead( ref r, ref item );

              if( result.Data == null )
              {
                result.Data = new List<ContiDb>();
              }

              result.Data.Add( item );
              result.RecordsTotal++;

            }
            r.Close();
            cn.Close();
          }
        }
      }
      catch( RsaException rex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace() );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( OdbcException oex )
      {
        int cod = 0;
        if( oex.Errors.Count > 0 )
        {
          cod = oex.Errors[0].NativeError;
        }

        RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, cod, oex.Message, oex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( HttpResponseException hex )
      {
        Serilog.Log.Error( "Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n" );
        throw;
      }
      catch( Exception ex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }

      if( result.RecordsTotal == 0 )
      {
        throw CreateHttpResponseException( HttpStatusCode.NotFound, "Record non trovato : " + id );
      }

      return result;
    }

    /// <summary>
    /// Pages through admin.conti for synchronisation. When data is given, it returns only rows with
    /// con_last_update at or after it, ordered by that column; otherwise it returns all rows
    /// ordered by mastro, then code. Unlike the listing endpoints, code-0 rows are not filtered
    /// out.
    /// </summary>
    [HttpGet]
    [Route( "api/conti/getforsync" )]
    [Route( "api/conti/getforsync/{limit}" )]
    [Route( "api/conti/getforsync/{limit}/{offset}" )]
    [Route( "api/conti/getforsync/{limit}/{offset}/{data}" )]
    public FacileJson<ContiDb> GetForSync( int limit = 0, int offset = 0, DateTime? data = null )
    {
      var result = new FacileJson<ContiDb>();

      try
      {
        using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString( 0 ) ) )
        {
          cn.Open();
          OdbcCommand cmd = new OdbcCommand { Connection = cn };
          if( data != null )
          {
            // Because of >=, a caller that passes the newest con_last_update of its previous batch
            // gets the rows carrying that exact timestamp again.
            cmd.CommandText = DbUtils.QueryAdapt( "SELECT * FROM admin.conti WHERE con_last_update >= ? ORDER BY con_last_update", limit, offset );
            cmd.Parameters.Clear();
            cmd.Parameters.Add( "data", OdbcType.DateTime ).Value = data.Value;
          }
          else
          {
            cmd.CommandText = DbUtils.QueryAdapt( "SELECT * FROM admin.conti ORDER BY con_mas, con_codice", limit, offset );
            cmd.Parameters.Clear();
          }

          OdbcDataReader r = cmd.ExecuteReader();
          while( r.Read() )
          {
            var item = new ContiDb();
            // Joined fields are always excluded, because the query reads admin.conti alone.
            DbUtils.SqlRead( ref r, ref item, ContiDb.GetJoinExcludeFields() );

            if( result.Data == null )
            {
              result.Data = new List<ContiDb>();
            }

            result.Data.Add( item );
            result.RecordsTotal++;
          }

          r.Close();
          cn.Close();
        }
      }
      catch( RsaException rex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace() );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( OdbcException oex )
      {
        int cod = 0;
        if( oex.Errors.Count > 0 )
        {
          cod = oex.Errors[0].NativeError;
        }

        RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, cod, oex.Message, oex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( HttpResponseException hex )
      {
        Serilog.Log.Error( "Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n" );
        throw;
      }
      catch( Exception ex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }

      return result;
    }

    /// <summary>
    /// Bulk-inserts rows received from a sync, keeping the con_mas and con_codice each row carries.
    /// It returns one TableSync per input row, with codice and cod_1 set to that key and ex set
    /// when the row's write failed.
    /// </summary>
    [HttpPost]
    [Route( "api/conti/postfromsync" )]
    public FacileJson<TableSync> PostFromSync( [FromBody] FacileJson<ContiDb> value )
    {
      if( value == null )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
      }

      if( value.Data == null )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
      }

      // RecordsTotal must equal the number of rows sent, e.g. 3 rows with RecordsTotal 2 gives
      // 400; these checks run before the try, so they are not logged.
      if( value.Data.Count != value.RecordsTotal )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
      }

      var result = new FacileJson<TableSync>();

      try
      {
        using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString( 0 ) ) )
        {
          cn.Open();
          // One command on one connection is shared by every write in the loop and is passed by
          // ref to SqlWrite.
          OdbcCommand cmd = new OdbcCommand { Connection = cn };

          foreach( var x in value.Data )
          {
            ContiDb item = x;

            var sync = new TableSync
                       {
                         codice = item.con_mas,
                         cod_1 = item.con_codice,
                       };

            // Per-row failures are recorded in sync.ex instead of aborting, so one bad row does
            // not stop the rest; only failures outside this block, such as opening the connection,
            // end the request with a 500.
            try
            {
              object oResult = null;
              DbUtils.SqlWrite( ref cmd, ContiDb.Write, DbMessage.DB_BULK_INS, ref item, ref oResult );
            }
            catch( RsaException rex )
            {
              sync.ex = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace() );
            }
            catch( OdbcException oex )
            {
              int cod = 0;
              if( oex.Errors.Count > 0 )
              {
                cod = oex.Errors[0].NativeError;
              }

              sync.ex = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, cod, oex.Message, oex.StackTrace );
            }
            catch( Exception ex )
            {
              sync.ex = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
            }
            finally
            {
              // finally appends the TableSync whether or not the write succeeded, so result holds
              // one entry per input row, in input order.
              if( result.Data == null )
              {
                result.Data = new List<TableSync>();
              }

              result.Data.Add( sync );
              result.RecordsTotal++;
            }

          }
          cn.Close();
        }
      }
      catch( RsaException rex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace() );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( OdbcException oex )
      {
        int cod = 0;
        if( oex.Errors.Count > 0 )
        {
          cod = oex.Errors[0].NativeError;
        }

        RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, cod, oex.Message, oex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( HttpResponseException hex )
      {
        Serilog.Log.Error( "Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n" );
        throw;
      }
      catch( Exception ex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }

      return result;
    }

    /// <summary>
    /// Inserts new rows, giving each the next con_codice under its con_mas and ignoring any code
    /// sent, then returns each stored row read back with joined data.
    /// </summary>
    public FacileJson<ContiDb> Post( [FromBody] FacileJson<ContiDb> value )
    {
      if( value == null )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
      }

      if( value.Data == null )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
      }

      if( value.Data.Count != value.RecordsTotal )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
      }

      var result = new FacileJson<ContiDb>();

      try
      {
        using( OdbcConnection cn = new OdbcConnection( DbUtils.GetConnectionString( 0 ) ) )
        {
          cn.Open();

          foreach( var x in value.Data )
          {
            object oResult = null;

            ContiDb item = x;

            // A new command is built for each row, so whatever Search left in the previous row's
            // command is not reused.
            OdbcCommand cmd = new OdbcCommand { Connection = cn };
            cmd.CommandText = DbUtils.QueryAdapt( "SELECT COALESCE(MAX(con_codice),0) FROM admin.conti WHERE con_mas = ?" );
            cmd.Parameters.Clear();
            cmd.Parameters.Clear();
            cmd.Parameters.Add( "@mas", OdbcType.Int ).Value = item.con_mas;
            // If mastro 5 holds codes up to 12, the row gets 13; a row later skipped for an empty
            // description inserts nothing, so the next row computes the same code.
            long m = Convert.ToInt64( cmd.ExecuteScalar() );
            item.con_codice = 1 + (int)m;

            // Descriptions are stored trimmed and upper-cased; a null becomes empty and is then
            // rejected like a blank one.
            item.con_desc = ( item.con_desc ?? "" ).ToUpper().Trim();
            if( string.IsNullOrWhiteSpace( item.con_desc ) )
            {
              // Skippo il conto senza descrizione solo se arrivo da una sync (mi segnalava errori in caso di conti chiusi il cui mastro non esisteva più)
              if( value.Data.Count == 1 )
              {
                // A one-row request with an empty description fails with 400, logged by the
                // HttpResponseException clause; in a multi-row request such rows are skipped and
                // are missing from the result.
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );
              }
              else
              {
                continue;
              }
            }

            // This SqlWrite overload receives no command, so the insert does not run on cmd or on
            // cn.
            DbUtils.SqlWrite( ContiDb.Write, DbMessage.DB_INSERT, ref item, ref oResult );

            // The inserted row is read back into item with joined data; if Search finds nothing,
            // the row is left out, so result can be shorter than the input.
            if( ContiDb.Search( ref cmd, item.con_mas, item.con_codice, ref item, true ) )
            {
              if( result.Data == null )
              {
                result.Data = new List<ContiDb>();
              }

              result.Data.Add( item );
              result.RecordsTotal++;
            }

          }
          cn.Close();
        }
      }
      catch( RsaException rex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace() );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( OdbcException oex )
      {
        int cod = 0;
        if( oex.Errors.Count > 0 )
        {
          cod = oex.Errors[0].NativeError;
        }

        RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, cod, oex.Message, oex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( HttpResponseException hex )
      {
        Serilog.Log.Error( "Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n" );
        throw;
      }
      catch( Exception ex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }

      return result;
    }

    /// <summary>
    /// Replaces the row mas/id with the single row in the body and returns it read back with joined
    /// data; the body's key must match the route key.
    /// </summary>
    [Route( "api/conti/put/{mas}/{id}" )]
    public FacileJson<ContiDb> Put( int mas, int id, [FromBody] FacileJson<ContiDb> value )
    {
      if( value == null )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
      }

      if( value.Data == null )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
      }

      if( value.Data.Count != value.RecordsTotal )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
      }

      // Exactly one row is accepted, e.g. 2 rows with RecordsTotal 2 pass the check above but fail
      // here.
      if( value.Data.Count != 1 )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido" );
      }

      var result = new FacileJson<ContiDb>();

      try
      {
        ContiDb item = value.Data[0];
        // PUT .../put/5/13 with a body holding con_mas 5 and con_codice 14 is rejected with 400,
        // so this action cannot change a row's key.
        if( item.con_mas != mas || item.con_codice != id )
        {
          throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati" );
        }

        item.con_desc = ( item.con_desc ?? "" ).ToUpper().Trim();
        if( string.IsNullOrWhiteSpace( item.con_desc ) )
        {
          throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );
        }

        object oResult = null;
        DbUtils.SqlWrite( ContiDb.Write, DbMessage.DB_UPDATE, ref item, ref oResult );

        OdbcCommand cmd = null;
        // The update runs before the existence check, so an unknown key is reported as 404 only by
        // this lookup.
        if( !ContiDb.Search( ref cmd, item.con_mas, item.con_codice, ref item, true ) )
        {
          throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );
        }

        if( result.Data == null )
        {
          result.Data = new List<ContiDb>();
        }

        result.Data.Add( item );
        result.RecordsTotal++;
      }
      catch( RsaException rex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace() );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( OdbcException oex )
      {
        int cod = 0;
        if( oex.Errors.Count > 0 )
        {
          cod = oex.Errors[0].NativeError;
        }

        RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, cod, oex.Message, oex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( HttpResponseException hex )
      {
        Serilog.Log.Error( "Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n" );
        throw;
      }
      catch( Exception ex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }

      return result;
    }

    /// <summary>
    /// Applies a partial change. The stored row is loaded without joined data, and the body's
    /// single entry is mapped onto it with DbUtils.MapField. The merged row is then validated,
    /// written as an update and returned read back with joined data.
    /// </summary>
    [Route( "api/conti/patch/{mas}/{id}" )]
    public FacileJson<ContiDb> Patch( int mas, int id, [FromBody] GenericJson value )
    {
      if( value == null )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value" );
      }

      if( value.Data == null )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value" );
      }

      if( value.Data.Count != value.RecordsTotal )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente" );
      }

      if( value.Data.Count != 1 )
      {
        throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido" );
      }

      var result = new FacileJson<ContiDb>();

      try
      {
        ContiDb item = new ContiDb();

        OdbcCommand cmd = null;
        // Loading first gives a 404 for an unknown key before anything is mapped or written.
        if( !ContiDb.Search( ref cmd, mas, id, ref item, false ) )
        {
          throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );
        }

        DbUtils.MapField( ref item, value.Data[0] );
        // The key is checked on the merged item, so a body that sets con_mas or con_codice to
        // something other than the route key is rejected with 400.
        if( item.con_mas != mas || item.con_codice != id )
        {
          throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati" );
        }

        // This applies to the merged value, so a patch that omits con_desc still normalises and
        // validates the stored description.
        item.con_desc = ( item.con_desc ?? "" ).ToUpper().Trim();
        if( string.IsNullOrWhiteSpace( item.con_desc ) )
        {
          throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Descrizione vuota" );
        }

        object oResult = null;
        DbUtils.SqlWrite( ContiDb.Write, DbMessage.DB_UPDATE, ref item, ref oResult );

        // cmd is reset to null, so the second Search starts from a null command, as the first one
        // did.
        cmd = null;
        if( !ContiDb.Search( ref cmd, item.con_mas, item.con_codice, ref item, true ) )
        {
          throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );
        }

        if( result.Data == null )
        {
          result.Data = new List<ContiDb>();
        }

        result.Data.Add( item );
        result.RecordsTotal++;
      }
      catch( RsaException rex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace() );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( OdbcException oex )
      {
        int cod = 0;
        if( oex.Errors.Count > 0 )
        {
          cod = oex.Errors[0].NativeError;
        }

        RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, cod, oex.Message, oex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( HttpResponseException hex )
      {
        Serilog.Log.Error( "Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n" );
        throw;
      }
      catch( Exception ex )
      {
        RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }

      return result;
    }

    /// <summary>
    /// Deletes row mas/id after confirming it exists; an unknown key gives 404, and Web API answers
    /// a void action that completes with 204.
    /// </summary>
    [Route( "api/conti/delete/{mas}/{id}" )]
    public void Delete( int mas, int id )
    {
      try
      {
        ContiDb item = new ContiDb();

        OdbcCommand cmd = null;
        // The row is loaded first, so the delete write receives the full stored item rather than
        // just its key.
        if( !ContiDb.Search( ref cmd, mas, id, ref item, false ) )
        {
          throw CreateHttpResponseException( HttpStatusCode.NotFound, "Risorsa non trovata" );
        }

        object oResult = null;
        DbUtils.SqlWrite( ContiDb.Write, DbMessage.DB_DELETE, ref item, ref oResult );
      }
      catch( RsaException rex )
      {
        RsaResponse resp;
        // Only an RsaException whose ErrorCode is CancelErr becomes 403 Forbidden; every other
        // RsaException code becomes 500, with the same body shape in both cases.
        if (rex.ErrorCode == RsaException.CancelErr)
        {
          resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace() );
          throw CreateHttpResponseException( HttpStatusCode.Forbidden, resp );
        }
        else
        {
          resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
        }
      }
      catch( OdbcException oex )
      {
        // As in the other actions, the first driver error's native code is reported, or 0 when
        // there is none.
        int cod = 0;
        if( oex.Errors.Count > 0 )
        {
          cod = oex.Errors[0].NativeError;
        }

        RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, cod, oex.Message, oex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
      catch( HttpResponseException hex )
      {
        // The 404 thrown above inside the try lands here, is logged and keeps its NotFound status.
        Serilog.Log.Error( "Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n" );
        throw;
      }
      catch( Exception ex )
      {
        // Any other failure, including one from SqlWrite that is neither an RsaException nor an
        // OdbcException, becomes a generic 500.
        RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace );
        throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp );
      }
    }

  }
}
