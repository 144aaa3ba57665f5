/*
 * Serves HTTP read and write actions over the admin.listini1 table through ODBC, with one action
 * that also writes admin.varlis1. Read actions open their own OdbcConnection and fill a FacileJson
 * envelope row by row, creating its Data list only when the first row arrives and incrementing
 * RecordsTotal for each row added. Write actions first require a non-null Data list whose Count
 * equals RecordsTotal. They then hand each row to DbUtils.SqlWrite with a DbMessage verb, after a
 * lookup through ListiniDb.Search or VarlisDb.Search where needed. Most actions map RsaException,
 * OdbcException and any other exception to HTTP 500 carrying an RsaResponse, and log and rethrow
 * HttpResponseException unchanged.
 */
namespace FacileWebApiService.Controller;

using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

/// <summary>
/// Cross-origin requests are accepted from any origin, with any header and any method, for every
/// action in this controller.
/// </summary>
[EnableCors(origins: "*", headers: "*", methods: "*")]
public class ListiniController : RsaApiController
{
    
    /// <summary>
    /// Returns one page of price rows. When inlinecount is true, a separate COUNT query first gets
    /// the total of matching rows. The main query starts from ListiniDb.GetJoinQuery, gets the same
    /// WHERE clause, then an ORDER BY, and is paged by top and skip. The two percentages are
    /// computed for each row read. When data is given, new_price is filled from admin.varlis1 rows
    /// dated on that day.
    /// </summary>
    [HttpGet]
    public FacileJson<ListiniDb> GetJoined(int top = 0, int skip = 0, string orderby = "", string filter = "", string search = "", bool inlinecount = false, DateTime? data = null)
    {
        // Only exactly 0 is replaced, so a call without top reads at most 2000 rows; any other
        // value, negative ones included, goes to QueryAdapt unchanged.
        if (top == 0) top = 2000; // max 2000 records by default
        
        // Data stays null when no row matches, so clients see a null list with RecordsTotal 0
        // rather than an empty list.
        var result = new FacileJson<ListiniDb>();

        try
        {
            // filter is later pasted verbatim into the WHERE clause of both queries, so it is
            // tested first. A true result throws an RsaException, which the handler below turns
            // into HTTP 500.
            if (filter.SqlDangerCheck())
                throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
            // The using block disposes the connection on every exit path, including the throws
            // inside it, even where no explicit Close runs.
            using (OdbcConnection cn = new(DbUtils.GetConnectionString()))
            {
                cn.Open();

                // The same command object runs the count, the main query and the admin.varlis1
                // lookup in turn, so its CommandText and Parameters are replaced between uses.
                OdbcCommand command = new() { Connection = cn };
                // The timeout is in seconds and applies to all three queries run on this command.
                command.CommandTimeout = 3600;

                string? query;

                // The ?. keeps a null search as null, and the IsNullOrWhiteSpace tests below then
                // treat null and blank the same way, adding no search clause.
                search = search?.ToUpper();

                long inlineCount = 0;
                if (inlinecount)
                {
                    // This is the count query, used only when inlinecount is set. Its WHERE clause
                    // is built exactly like the main query's below, so both count the same rows.
                    // It has no ORDER BY and no paging, so it counts every match and not just one
                    // page.
                    query = @"
						SELECT COUNT(*) 
						FROM admin.listini1
						LEFT JOIN admin.artanag ON lis_art = ana_codice";
                    // WHERE is added only when there is at least one condition. With filter
                    // "lis_codice = 3" and search "AB", the clause becomes " WHERE (lis_codice =
                    // 3) AND (lis_art LIKE … OR ana_desc1 LIKE …)". With only search, the AND is
                    // skipped.
                    if (!string.IsNullOrWhiteSpace(filter) || !string.IsNullOrWhiteSpace(search))
                        query += " WHERE";

                    if (!string.IsNullOrWhiteSpace(filter))
                        query += " (" + filter + ")";

                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        if (!string.IsNullOrWhiteSpace(filter))
                            query += " AND";

                        // The same quoted search value is compared against both the article column
                        // and the joined description column, and either match keeps the row.
                        query += " (lis_art LIKE " + search.SqlQuote(true, true, true) + " OR ana_desc1 LIKE " + search.SqlQuote(true, true, true) + ")";
                    }

                    command.CommandText = DbUtils.QueryAdapt(query);
                    // The scalar is converted to long and held until the end, where it replaces
                    // the per-page row count.
                    inlineCount = Convert.ToInt64(command.ExecuteScalar());
                }

                // The WHERE construction below must stay identical to the count query's above.
                // Otherwise inlineCount and the returned rows would describe different sets.
                query = ListiniDb.GetJoinQuery();
                if (!string.IsNullOrWhiteSpace(filter) || !string.IsNullOrWhiteSpace(search))
                    query += " WHERE";

                if (!string.IsNullOrWhiteSpace(filter))
                    query += " (" + filter + ")";

                if (!string.IsNullOrWhiteSpace(search))
                {
                    if (!string.IsNullOrWhiteSpace(filter))
                        query += " AND";

                    query += " (lis_art LIKE " + search.SqlQuote(true, true, true) + " OR ana_desc1 LIKE " + search.SqlQuote(true, true, true) + ")";
                }

                // An empty orderby gives the fixed order by code then article. Any other text is
                // appended only if IsOrderByList accepts it. If not, the 400 thrown here goes
                // through the HttpResponseException handler, which logs it and rethrows it with
                // its status intact.
                if (string.IsNullOrWhiteSpace(orderby))
                    query += " ORDER BY lis_codice, lis_art";
                else if (orderby.IsOrderByList())
                    query += " ORDER BY " + orderby;
                else
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");

                // Collects each distinct lis_codice among the returned rows. These become the
                // integer IN list of the admin.varlis1 query further down.
                List<int> codlis = new List<int>();

                // QueryAdapt receives top and skip here, so paging is applied by that helper to
                // the finished query text.
                command.CommandText = DbUtils.QueryAdapt(query, top, skip);
                OdbcDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    ListiniDb item = new ListiniDb();
                    // SqlRead fills item from the reader's current row.
                    DbUtils.SqlRead(ref reader, ref item);

                    // calcolo ricarico e margine
                    if (item.lis_netto != 0 && item.ana_ult_pr_acquisto != 0)
                    {
                        // Both values must be non-zero, so neither division can divide by zero.
                        // Otherwise mar and ric keep the values a new ListiniDb starts with.
                        // Example: lis_netto 125 and ana_ult_pr_acquisto 100 give mar = 25 / 125 ×
                        // 100 = 20 and ric = 25 / 100 × 100 = 25.
                        item.mar = ((item.lis_netto - item.ana_ult_pr_acquisto) / item.lis_netto) * 100.0d;
                        item.ric = ((item.lis_netto - item.ana_ult_pr_acquisto) / item.ana_ult_pr_acquisto) * 100.0d;
                    }

                    // A linear scan of the codes seen so far, so codlis stays free of duplicates.
                    // Rows arrive in query order, and the first occurrence of each code fixes its
                    // position.
                    bool found = false;
                    foreach (int cod in codlis)
                    {
                        if (cod != item.lis_codice) continue;

                        found = true;
                        break;
                    }
                    if (!found)
                        codlis.Add(item.lis_codice);

                    if (result.Data == null)
                        result.Data = new List<ListiniDb>();
                    result.Data.Add(item);
                    result.RecordsTotal++;
                }

                // The reader must be closed before the same command can run the admin.varlis1
                // query below.
                reader.Close();

                // The lookup runs only when a date was passed and at least one row was read. Since
                // Data is non-null only after a row was added, neither IN list below can be empty.
                if (data.HasValue)
                {
                    if (result.Data != null)
                    {
                        bool first = true;
                        // The codes are integers written straight into the text, comma-separated;
                        // e.g. codes 1 and 4 give "IN(1,4".
                        query = "SELECT * FROM admin.varlis1 WHERE vli_codice IN(";
                        foreach(int cod in codlis)
                        {
                            if (!first) query += ",";
                            query += cod.ToString();
                            first = false;
                        }
                        query += ") AND vli_art IN(";
                        first = true;
                        foreach(ListiniDb item in result.Data)
                        {
                            if (!first) query += ",";
                            // Each article code is wrapped in single quotes with embedded quotes
                            // doubled, so O'X becomes 'O''X', and a null code becomes ''. Articles
                            // repeated across rows appear in the list once per row.
                            query += "'" + (item.lis_art ?? "").Replace("'", "''") + "'";
                            first = false;
                        }

                        // The date is passed as an ODBC positional parameter. The two IN lists are
                        // independent, so the query can return rows for any code paired with any
                        // listed article, and the loop below matches them exactly.
                        query += ") AND vli_data = ?";
                        command.CommandText = DbUtils.QueryAdapt(query);
                        command.Parameters.Clear();

                        // ODBC binds ? markers by position, so the "@data" name plays no part in
                        // matching. This is the only parameter, which is why Parameters is cleared
                        // just before.
                        command.Parameters.Add("@data", OdbcType.Date).Value = data;

                        reader = command.ExecuteReader();
                        while (reader.Read())
                        {
                            VarlisDb varlis = new VarlisDb();
                            DbUtils.SqlRead(ref reader, ref varlis);

                            // A varlis row is applied only to an item with the same article and
                            // the same code, because the IN query crossed the two lists. Only the
                            // first matching item gets the price, and items without a matching row
                            // keep their default new_price.
                            foreach(ListiniDb item in result.Data)
                            {
                                if (item.lis_art != varlis.vli_art || item.lis_codice != varlis.vli_codice) continue;

                                item.new_price = varlis.vli_netto;
                                break;
                            }
                        }

                        reader.Close();

                        // The explicit Close runs only in this branch; in every other case the
                        // enclosing using disposes the connection.
                        cn.Close();
                    }
                }

                // With inlinecount the page still holds at most top rows, but RecordsTotal now
                // reports every matching row. For example, 5000 matches with top 2000 return 2000
                // rows and RecordsTotal 5000.
                if (inlinecount == true)
                    result.RecordsTotal = inlineCount;
            }
        }
        catch (RsaException ex)
        {
            // The RsaException's error code, message and stack trace are copied into the response
            // body sent with HTTP 500.
            var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (OdbcException ex)
        {
            // The native code of the first ODBC error is reported; an exception with an empty
            // Errors collection reports 0.
            int err = 0;
            if (ex.Errors.Count > 0)
                err = ex.Errors[0].NativeError;

            var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (HttpResponseException ex)
        {
            // An HttpResponseException already carries its own status, such as the 400 for a bad
            // orderby, so it is only logged and rethrown. This handler must come before the
            // general Exception handler, or that handler would turn the error into a 500.
            Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is reported as HTTP 500 with error code 0.
            var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }

        return result;
    }
    
    
    /// <summary>
    /// Returns at most 1000 rows of admin.listini1 without the join, ordered by code and article,
    /// with no filter or paging parameters. Unlike GetJoined and GetForSync, each item goes through
    /// DbUtils.Initialize before SqlRead fills it.
    /// </summary>
    [HttpGet]
    public FacileJson<ListiniDb> Get()
    {
        var result = new FacileJson<ListiniDb>();

        try
        {
            using (OdbcConnection cn = new(DbUtils.GetConnectionString()))
            {
                cn.Open();

                // The 1000 passed to QueryAdapt is the row limit for this query.
                OdbcCommand command = new() { Connection = cn, CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.listini1 ORDER BY lis_codice, lis_art", 1000) };
                OdbcDataReader reader = command.ExecuteReader();
                while(reader.Read()) 
                {
                    ListiniDb item = new ListiniDb();
                    DbUtils.Initialize(ref item);
                    DbUtils.SqlRead(ref reader, ref item);

                    if (result.Data == null)
                        result.Data = new List<ListiniDb>();
                    result.Data.Add(item);
                    result.RecordsTotal++;
                }

                reader.Close();
                // Close is called explicitly, and the using block disposes the connection too.
                cn.Close();
            }
        }
        catch (RsaException ex)
        {
            var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (OdbcException ex)
        {
            int err = 0;
            if (ex.Errors.Count > 0)
                err = ex.Errors[0].NativeError;

            var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (HttpResponseException ex)
        {
            Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            throw;
        }
        catch (Exception ex)
        {
            var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }

        return result;
    }

    /// <summary>
    /// Returns at most 1000 rows belonging to one code, ordered by article within that code. id is
    /// bound as the single ? parameter rather than written into the text, and no matching row gives
    /// a null Data list and RecordsTotal 0.
    /// </summary>
    public FacileJson<ListiniDb> GetListino(int id)
    {
        // The Get function is entirely handled by implicit routing and parameter binding.
        // Web API matches any action with a name that starts with “Get…” to an HTTP GET request.
        // Web API promotes simple parameter types, such as int, bool, double, and so forth, from the URI.
        var result = new FacileJson<ListiniDb>();

        try
        {
            using (OdbcConnection cn = new(DbUtils.GetConnectionString()))
            {
                cn.Open();

                OdbcCommand command = new() { Connection = cn, CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.listini1 WHERE lis_codice = ? ORDER BY lis_codice, lis_art", 1000) };
                // ODBC binds parameters by position, so "codice" is only a label, and this
                // parameter fills the one ? in the query.
                command.Parameters.Add("codice", OdbcType.Int).Value = id;
                OdbcDataReader reader = command.ExecuteReader();
                while(reader.Read()) 
                {
                    ListiniDb item = new ListiniDb();
                    DbUtils.Initialize(ref item);
                    DbUtils.SqlRead(ref reader, ref item);

                    if (result.Data == null)
                        result.Data = new List<ListiniDb>();
                    result.Data.Add(item);
                    result.RecordsTotal++;
                }

                reader.Close();
                cn.Close();
            }
        }
        catch (RsaException ex)
        {
            var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (OdbcException ex)
        {
            int err = 0;
            if (ex.Errors.Count > 0)
                err = ex.Errors[0].NativeError;

            var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (HttpResponseException ex)
        {
            Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            throw;
        }
        catch (Exception ex)
        {
            var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }

        return result;
    }

    /// <summary>
    /// Looks up one row by code and article; the second route allows joined to be set from the URL,
    /// and it is false otherwise. A missing row is not an error: the response comes back with a
    /// null Data list and RecordsTotal 0, rather than a 404.
    /// </summary>
    [HttpGet]
    [Route("api/listini/getlisart/{codlis}/{codart}")]
    [Route("api/listini/getlisart/{codlis}/{codart}/{joined}")]
    public FacileJson<ListiniDb> GetListArt(int codlis, string codart, bool joined = false)
    {
        // This check runs before the try, so the 400 goes straight to the client without passing
        // through the logging handler below.
        if (string.IsNullOrEmpty(codart))
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

        try
        {
            using (OdbcConnection cn = new(DbUtils.GetConnectionString()))
            {
                cn.Open();

                OdbcCommand command = new() { Connection = cn };

                // Cerca il record nel db
                ListiniDb riga = new ListiniDb();

                FacileJson<ListiniDb> result = new FacileJson<ListiniDb>();
                // ListiniDb.Search runs on the open command and fills riga by reference, and its
                // true result decides whether the row is added. joined is forwarded as given,
                // together with a fixed false.
                if (ListiniDb.Search(ref command, codart, codlis, ref riga, joined, false) == true)
                {
                    if (result.Data == null)
                        result.Data = new List<ListiniDb>();
                    result.Data.Add(riga);
                    result.RecordsTotal++;
                }

                // Returning from inside the using block disposes the connection. No return follows
                // the handlers because each of them throws.
                return result;
            }
        }
        catch (RsaException ex)
        {
            var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (OdbcException ex)
        {
            int err = 0;
            if (ex.Errors.Count > 0)
                err = ex.Errors[0].NativeError;

            var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (HttpResponseException ex)
        {
            Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            throw;
        }
        catch (Exception ex)
        {
            var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
    }


    /// <summary>
    /// Feeds a synchronisation client. With a date it returns rows whose lis_last_update is at or
    /// after that moment, oldest change first; without one it returns all rows ordered by code and
    /// article. limit and offset go to QueryAdapt as given, and unlike GetJoined a 0 limit is not
    /// replaced here.
    /// </summary>
    [HttpGet]
    [Route("api/listini/getforsync")]
    [Route("api/listini/getforsync/{limit}")]
    [Route("api/listini/getforsync/{limit}/{offset}")]
    [Route("api/listini/getforsync/{limit}/{offset}/{data}")]
    public FacileJson<ListiniDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
    {
        var result = new FacileJson<ListiniDb>();

        try
        {
            using (OdbcConnection cn = new(DbUtils.GetConnectionString()))
            {
                cn.Open();

                OdbcCommand command = new() { Connection = cn };
                if (data.HasValue)
                {
                    command.CommandText = DbUtils.QueryAdapt(@"
						SELECT * FROM admin.listini1 
						WHERE lis_last_update >= ? 
						ORDER BY lis_last_update
						", limit, offset);
                    command.Parameters.Clear();

                    // The comparison is >= on a DateTime parameter, so rows stamped exactly at the
                    // given moment are returned. A client resending its last seen timestamp
                    // receives those rows again.
                    command.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                }
                else
                {
                    command.CommandText = DbUtils.QueryAdapt(@"
						SELECT * FROM admin.listini1 
						ORDER BY lis_codice, lis_art
						", limit, offset);
                    command.Parameters.Clear();
                }
                OdbcDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    ListiniDb item = new ListiniDb();
                    // Rows are read with the field list from ListiniDb.GetJoinExcludeFields, and
                    // without the Initialize call that Get makes.
                    DbUtils.SqlRead(ref reader, ref item, ListiniDb.GetJoinExcludeFields());

                    if (result.Data == null)
                        result.Data = new List<ListiniDb>();
                    result.Data.Add(item);
                    result.RecordsTotal++;
                }

                reader.Close();
                cn.Close();
            }
        }
        catch (RsaException ex)
        {
            var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (OdbcException ex)
        {
            int err = 0;
            if (ex.Errors.Count > 0)
                err = ex.Errors[0].NativeError;

            var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (HttpResponseException ex)
        {
            Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            throw;
        }
        catch (Exception ex)
        {
            var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }

        return result;
    }


    /// <summary>
    /// Writes every posted row as a DB_BULK_INS on one shared connection and command. Each row gets
    /// its own TableSync entry, in input order, whose ex field holds that row's failure, so one bad
    /// row does not stop the rest. Only failures outside the per-row loop, such as opening the
    /// connection, end the request with HTTP 500.
    /// </summary>
    [HttpPost]
    [Route("api/listini/postfromsync")]
    public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<ListiniDb> value)
    {
        // The "value" parameter is read from the request body.
        if (value == null)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
        // Checked outside the try, so these 400 responses reach the client directly.
        if (value.Data == null)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
        // The declared count must equal the list length, e.g. three rows with RecordsTotal 2 are
        // refused with 400.
        if (value.Data.Count != value.RecordsTotal)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

        var result = new FacileJson<TableSync>();

        try
        {
            using (OdbcConnection cn = new(DbUtils.GetConnectionString()))
            {
                cn.Open();

                OdbcCommand command = new() { Connection = cn };
                foreach (var item in value.Data)
                {
                    ListiniDb record = item;
                    TableSync sync = new TableSync();
                    // The key reported back joins code and article with a dash; code 5 and article
                    // ART01 give "5-ART01".
                    sync.codalpha = $"{record.lis_codice}-{record.lis_art}";

                    try
                    {
                        // data is only passed by reference to SqlWrite, and its value is not read
                        // afterwards.
                        object? data = null;

                        // synchronize the new row
                        DbUtils.SqlWrite(ref command, ListiniDb.Write, DbMessage.DB_BULK_INS, ref record, ref data);
                    }
                    catch (RsaException ex)
                    {
                        sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    }
                    catch (OdbcException ex)
                    {
                        int err = 0;
                        if (ex.Errors.Count > 0)
                            err = ex.Errors[0].NativeError;

                        sync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                    }
                    catch (Exception ex)
                    {
                        sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                    }
                    finally
                    {
                        // Runs whether the write succeeded or was caught, so the result always has
                        // one entry per input row and RecordsTotal equals the input count.
                        if (result.Data == null)
                            result.Data = new List<TableSync>();
                        result.Data.Add(sync);
                        result.RecordsTotal++;
                    }
                }

                // Reached only after every row was attempted, since all per-row exceptions were
                // caught inside the loop.
                cn.Close();
            }
        }
        catch (RsaException ex)
        {
            var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (OdbcException ex)
        {
            int err = 0;
            if (ex.Errors.Count > 0)
                err = ex.Errors[0].NativeError;

            var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (HttpResponseException ex)
        {
            Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            throw;
        }
        catch (Exception ex)
        {
            var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }

        return result;
    }

    /// <summary>
    /// Inserts each posted row with DB_INSERT. A row with a blank article or a zero code makes the
    /// request fail with 400 when it is the only row, and is silently skipped in a longer list.
    /// Only rows handed to SqlWrite appear in the response. For example, three rows with one blank
    /// article give two rows and RecordsTotal 2.
    /// </summary>
    public FacileJson<ListiniDb> Post([FromBody] FacileJson<ListiniDb> value)
    {
        // The "value" parameter is read from the request body.
        if (value == null)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
        if (value.Data == null)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
        if (value.Data.Count != value.RecordsTotal)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

        var result = new FacileJson<ListiniDb>();

        try
        {
            // No connection is opened here; each write goes through the SqlWrite overload that
            // takes no command. An exception stops the loop, after earlier rows have already been
            // written.
            foreach (var item in value.Data)
            {
                object? data = null;

                ListiniDb record = item;
                if (string.IsNullOrWhiteSpace(record.lis_art))
                {
                    // The 400 thrown here goes through the HttpResponseException handler, which
                    // logs it and rethrows it as a 400.
                    if (value.Data.Count == 1)
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice articolo vuoto");
                    else
                        continue;
                }
                if (item.lis_codice == 0)
                {
                    if (value.Data.Count == 1)
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice listino non valido");
                    else
                        continue;
                }

                // record is passed by reference, so the response returns whatever SqlWrite leaves
                // in it.
                DbUtils.SqlWrite(ListiniDb.Write, DbMessage.DB_INSERT, ref record, ref data, true);

                if (result.Data == null)
                    result.Data = new List<ListiniDb>();
                result.Data.Add(record);
                result.RecordsTotal++;
            }
        }
        catch (RsaException ex)
        {
            var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (OdbcException ex)
        {
            int err = 0;
            if (ex.Errors.Count > 0)
                err = ex.Errors[0].NativeError;

            var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (HttpResponseException ex)
        {
            Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            throw;
        }
        catch (Exception ex)
        {
            var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }

        return result;
    }

    // PUT: api/Listini/5
    [HttpPut]
    public FacileJson<ListiniDb> PutVarlis(int id, string id2, DateTime? id3, [FromBody]FacileJson<ListiniDb> value)
    {
        // The "value" parameter is read from the request body.
        if (value == null)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
        if (value.Data == null)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
        if (value.Data.Count != value.RecordsTotal)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
        // Exactly one row is accepted, because the route identifies a single price row and date.
        if (value.Data.Count != 1)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

        var result = new FacileJson<ListiniDb>();

        // Sets or clears the price for one code and article on the date id3 in admin.varlis1. An
        // existing row for that date is deleted when new_price is 0, and updated otherwise. When
        // no row exists, one is inserted only for a non-zero price. After an update or insert the
        // row is read back. The response returns the posted row with new_price set to the stored
        // net price.
        try
        {
            // Update &valorizzazione del nuovo prezzo 
            ListiniDb record = value.Data[0];
            // The route values must match the body: id against lis_codice, id2 against lis_art,
            // and id3 must be present. Any mismatch gives 400 before a connection is opened.
            if (record.lis_codice != id)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice risorsa non corrisponde all'id dei dati");
            if (record.lis_art != id2)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Articolo risorsa non corrisponde all'id dei dati");
            if (!id3.HasValue)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data risorsa non corrisponde all'id dei dati");

            using (OdbcConnection cn = new(DbUtils.GetConnectionString()))
            {
                cn.Open();

                OdbcCommand command = new() { Connection = cn };
                object? data = null;

                // cerca nel varlis se gia' esiste una riga in quella data committiamo in edit, altrimenti inseriamo la nuova riga
                VarlisDb varlis = new VarlisDb();
                // Search looks for an existing row keyed by article, code and date, and fills
                // varlis when it finds one.
                if (VarlisDb.Search(ref command, record.lis_art, record.lis_codice, id3.Value, ref varlis) == true)
                {
                    // Price and net are both set to new_price and all seven discount fields to 0,
                    // so the stored net equals the posted price.
                    varlis.vli_prezzo = record.new_price;
                    varlis.vli_sco1 = 0.0f;
                    varlis.vli_sco2 = 0.0f;
                    varlis.vli_sco3 = 0.0f;
                    varlis.vli_sco4 = 0.0f;
                    varlis.vli_sco5 = 0.0f;
                    varlis.vli_sco6 = 0.0f;
                    varlis.vli_sco7 = 0.0f;
                    varlis.vli_netto = record.new_price;

                    // A zero price removes the dated row instead of storing 0. varlis still holds
                    // netto 0, so the response reports new_price 0.
                    if (record.new_price == 0)
                    {
                        // elimina la riga esistente
                        DbUtils.SqlWrite(VarlisDb.Write, DbMessage.DB_DELETE, ref varlis, ref data);
                    }
                    else
                    {
                        // aggiorna la riga esistente
                        DbUtils.SqlWrite(VarlisDb.Write, DbMessage.DB_UPDATE, ref varlis, ref data);

                        // ricarica per avere l'ultima data di update
                        if (VarlisDb.Search(ref command, varlis.vli_art, varlis.vli_codice, varlis.vli_data, ref varlis) == false)
                            throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }
                }
                else
                {
                    // The new row's key comes from the validated body code, article and the route
                    // date.
                    varlis.vli_codice = record.lis_codice;
                    varlis.vli_art = record.lis_art;
                    varlis.vli_data = id3.Value;
                    varlis.vli_prezzo = record.new_price;
                    varlis.vli_sco1 = 0.0f;
                    varlis.vli_sco2 = 0.0f;
                    varlis.vli_sco3 = 0.0f;
                    varlis.vli_sco4 = 0.0f;
                    varlis.vli_sco5 = 0.0f;
                    varlis.vli_sco6 = 0.0f;
                    varlis.vli_sco7 = 0.0f;
                    varlis.vli_netto = record.new_price;

                    // A zero price with no existing row writes nothing, and the response carries
                    // new_price 0 taken from the unsaved varlis.
                    if (record.new_price != 0)
                    {
                        // inserisce solo una nuova riga se il prezzo e' diverso da zero
                        DbUtils.SqlWrite(VarlisDb.Write, DbMessage.DB_INSERT, ref varlis, ref data);

                        // ricarica per avere l'ultima data di update
                        if (VarlisDb.Search(ref command, varlis.vli_art, varlis.vli_codice, varlis.vli_data, ref varlis) == false)
                            throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }
                }

                // aggiorna i prezzi
                record.new_price = varlis.vli_netto;

                // After a reload, new_price in the response is the net value read back from
                // admin.varlis1.
                if (result.Data == null)
                    result.Data = new List<ListiniDb>();
                result.Data.Add(record);
                result.RecordsTotal++;

                // The explicit Close is reached only on success; otherwise the using block
                // disposes the connection.
                cn.Close();
            }
        }
        catch (RsaException ex)
        {
            var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (OdbcException ex)
        {
            int err = 0;
            if (ex.Errors.Count > 0)
                err = ex.Errors[0].NativeError;

            var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (HttpResponseException ex)
        {
            Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            throw;
        }
        catch (Exception ex)
        {
            var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }

        return result;
    }

    // PUT: api/Listini/codlis/codart
    public FacileJson<ListiniDb> Put(int id, string id2, [FromBody]FacileJson<ListiniDb> value)
    {
        // The "value" parameter is read from the request body.
        if (value == null)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
        if (value.Data == null)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
        if (value.Data.Count != value.RecordsTotal)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
        if (value.Data.Count != 1)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

        var result = new FacileJson<ListiniDb>();

        try
        {
            // The body row must carry the route code and article. It is written as a DB_UPDATE as
            // posted, without first reading the stored row, unlike Patch. Either mismatch gives
            // 400 before any write.
            ListiniDb record = value.Data[0];
            if (record.lis_codice != id)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
            if (record.lis_art != id2)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

            // Update semplice del record
            object? data = null;
            // record goes by reference, and the response returns it as SqlWrite leaves it.
            DbUtils.SqlWrite(ListiniDb.Write, DbMessage.DB_UPDATE, ref record, ref data, true);
        
            if (result.Data == null)
                result.Data = new List<ListiniDb>();
            result.Data.Add(record);
            result.RecordsTotal++;
        }
        catch (RsaException ex)
        {
            var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (OdbcException ex)
        {
            int err = 0;
            if (ex.Errors.Count > 0)
                err = ex.Errors[0].NativeError;

            var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (HttpResponseException ex)
        {
            Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            throw;
        }
        catch (Exception ex)
        {
            var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }

        return result;
    }

    // PATCH: api/Listini/codlis/codart
    public FacileJson<ListiniDb> Patch(int id, string id2, [FromBody] GenericJson value)
    {
        // The "value" parameter is read from the request body.
        if (value == null)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
        if (value.Data == null)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
        if (value.Data.Count != value.RecordsTotal)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
        if (value.Data.Count != 1)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

        var result = new FacileJson<ListiniDb>();

        try
        {
            // Unlike Put, the stored row is read first, and a missing row gives 404. MapField then
            // copies the fields supplied in the generic JSON row onto it. The key checks run after
            // mapping, so a body that changes lis_codice or lis_art is refused with 400 before the
            // update.
            ListiniDb record = new ListiniDb();
            // A null command is passed, so Search is called without an open connection from this
            // method.
            OdbcCommand? command = null;
            if (ListiniDb.Search(ref command, id2, id, ref record) == false)
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

            // aggiorna tutti i campi editabili del json
            DbUtils.MapField(ref record, value.Data[0]);

            if (record.lis_codice != id)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
            if (record.lis_art != id2)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

            // Update del record
            object? data = null;
            DbUtils.SqlWrite(ListiniDb.Write, DbMessage.DB_UPDATE, ref record, ref data, true);
        
            if (result.Data == null)
                result.Data = new List<ListiniDb>();
            result.Data.Add(record);
            result.RecordsTotal++;
        }
        catch (RsaException ex)
        {
            var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (OdbcException ex)
        {
            int err = 0;
            if (ex.Errors.Count > 0)
                err = ex.Errors[0].NativeError;

            var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (HttpResponseException ex)
        {
            Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            throw;
        }
        catch (Exception ex)
        {
            var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }

        return result;
    }

    /// <summary>
    /// Deletes one row by code and article. The row is read first, so a missing one gives 404.
    /// Being void, a successful call returns no body.
    /// </summary>
    public void Delete(int id, string id2)
    {
        // The id parameter is parsed from the URI.
        try
        {
            // Cancellazione del record
            ListiniDb record = new ListiniDb();
            OdbcCommand? command = null;
            if (ListiniDb.Search(ref command, id2, id, ref record) == false)
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
            
			// data is passed only to satisfy the SqlWrite signature and is not read afterwards.
			object? data = null;
            DbUtils.SqlWrite(ListiniDb.Write, DbMessage.DB_DELETE, ref record, ref data);
        }
        catch (RsaException ex)
        {
            // An RsaException carrying CancelErr is reported as 403 Forbidden; any other
            // RsaException becomes 500. The response body is built the same way in both cases.
            if (ex.ErrorCode == RsaException.CancelErr)
            {
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.Forbidden, msg);
            }

            var msg2 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg2);
        }
        catch (OdbcException ex)
        {
            int err = 0;
            if (ex.Errors.Count > 0)
                err = ex.Errors[0].NativeError;

            var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
        catch (HttpResponseException ex)
        {
            Serilog.Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            throw;
        }
        catch (Exception ex)
        {
            var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
        }
    }
}
