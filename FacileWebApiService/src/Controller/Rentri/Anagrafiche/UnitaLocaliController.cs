/*
 * Serves HTTP endpoints over the admin.unita_locali table: it returns a blank template, pages
 * through lists with optional join, search, filter and sort, fetches one record, exports and
 * imports sync batches, and inserts, replaces, patches and deletes UnitaLocaliDb rows. Most
 * actions open their own ODBC connection from DbUtils.GetConnectionString(0). They build SQL that
 * runs through DbUtils.QueryAdapt, read rows with DbUtils.SqlRead, and write through
 * DbUtils.SqlWrite with UnitaLocaliDb.Write and a DbMessage operation. Every action uses the same
 * catch chain, which turns exceptions into 500 responses carrying an RsaResponse, while an
 * HttpResponseException already built inside the try is logged and rethrown as is.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri.Anagrafiche;
using System;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.Rentri.Anagrafiche;

/// <summary>
/// Lets any origin, any header and any method call every action of this controller across origins.
/// </summary>
[EnableCors(origins: "*", headers: "*", methods: "*")]

public class UnitaLocaliController : RsaApiController
{
    /// <summary>
    /// Returns a FacileJson that holds one default-constructed UnitaLocaliDb, so Data has one item
    /// and RecordsTotal is 1. It touches no database.
    /// </summary>
    [HttpGet]
    [Route("api/rentri/anagrafiche/unita-locali/blank")]
    public FacileJson<UnitaLocaliDb> Blank()
    {
        try
        {
            FacileJson<UnitaLocaliDb> value = new();
            UnitaLocaliDb item = new();
            // Data starts null on a new FacileJson, so it is created before the first Add. The
            // same pattern repeats in every action, and it leaves Data null when nothing is added.
            value.Data ??= [];
            value.Data.Add(item);
            value.RecordsTotal++;
            return value;
        }
        catch (RsaException err)
        {
            RsaResponse response = new(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (OdbcException err)
        {
            int sqlerr = 0;
            // Reports the native code of the first ODBC error, or 0 when the exception carries
            // none.
            if (err.Errors.Count > 0) sqlerr = err.Errors[0].NativeError;
            RsaResponse response = new(ExceptionsType.ODBC_EXCEPTION, sqlerr, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (HttpResponseException err)
        {
            // This clause must stay ahead of the generic Exception clause. The
            // HttpResponseExceptions thrown on purpose inside the try, such as the 400 and 404
            // ones, would otherwise be wrapped into a 500 response.
            Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
            throw;
        }
        catch (Exception err)
        {
            // Any other exception becomes a GENERIC_EXCEPTION with error code 0.
            RsaResponse response = new(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
    }

    /// <summary>
    /// This action has no verb attribute, so Web API's name convention for methods starting with
    /// Get binds it to GET. It builds one query and adds an optional count query in front. A row
    /// with an empty rul_num_iscr_sito is never returned, whatever the filter.
    /// </summary>
    [Route("api/rentri/anagrafiche/unita-locali/get")]
    public FacileJson<UnitaLocaliDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
    {
        try
        {
            // The filter is raw SQL that is pasted inside parentheses. It is rejected with an
            // RsaException, and so a 500 response, when SqlDangerCheck returns true.
            if (filter.SqlDangerCheck()) throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
            using OdbcConnection connection = new(DbUtils.GetConnectionString(0));
            FacileJson<UnitaLocaliDb> retValue = new();

            connection.Open();

            OdbcCommand cmd = new()
            {
                Connection = connection
            };

            // The search term is uppercased before quoting and compared against UPPER of both
            // registration columns, so matching ignores case. A blank term adds no condition.
            string s_search = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();

            string query;

            long total_count = 0;

            // With inlinecount set, a separate COUNT runs with the same WHERE as the data query,
            // so the total covers every matching row and not only the requested page.
            if (inlinecount)
            {
                query = "SELECT COUNT(*) FROM admin.unita_locali";
                if (string.IsNullOrWhiteSpace(filter))
                {
                    // The base condition comes first so that a caller filter and the search clause
                    // can always be joined with AND.
                    query += " WHERE rul_num_iscr_sito <> ''";
                }
                else
                {
                    query += $" WHERE rul_num_iscr_sito <> '' AND ({filter})";
                }
                if (!string.IsNullOrWhiteSpace(s_search)) query += $" AND (UPPER(rul_num_iscr_operatore) LIKE {s_search} OR UPPER(rul_num_iscr_sito) LIKE {s_search})";

                cmd.CommandText = DbUtils.QueryAdapt(query);
                // ExecuteScalar's result is converted to long so that counts from any numeric
                // column type fit.
                total_count = Convert.ToInt64(cmd.ExecuteScalar());
            }

            // The WHERE text is appended straight after the join query as well, so that query has
            // to end at a point where a WHERE clause can follow.
            if (joined) query = UnitaLocaliDb.GetJoinQuery();
            else query = "SELECT * FROM admin.unita_locali";
            if (string.IsNullOrWhiteSpace(filter))
            {
                query += " WHERE rul_num_iscr_sito <> ''";
            }
            else
            {
                query += $" WHERE rul_num_iscr_sito <> '' AND ({filter})";
            }
            if (!string.IsNullOrWhiteSpace(s_search)) query += $" AND (UPPER(rul_num_iscr_operatore) LIKE {s_search} OR UPPER(rul_num_iscr_sito) LIKE {s_search})";
            // An empty orderby sorts by rul_num_iscr_sito. A value that matches IsSafeOrderBy is
            // pasted in verbatim, and anything else yields a 400 response, which the
            // HttpResponseException clause logs and rethrows.
            if (string.IsNullOrWhiteSpace(orderby)) query += " ORDER BY rul_num_iscr_sito";
            else if (IsSafeOrderBy(orderby)) query += $" ORDER BY {orderby}";
            else throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");

            // Paging is applied to the data query only; the count query earlier was adapted
            // without top and skip.
            cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);
            OdbcDataReader dataReader = cmd.ExecuteReader();

            while (dataReader.Read())
            {
                UnitaLocaliDb item = new();
                // Without a join, the join exclude list is passed so those fields are skipped
                // while reading the plain SELECT * row. With a join, null is passed and every
                // field is read.
                DbUtils.SqlRead(ref dataReader, ref item, joined?null:UnitaLocaliDb.GetJoinExcludeFields());
                retValue.Data ??= [];
                retValue.Data.Add(item);
                retValue.RecordsTotal++;
            }

            dataReader.Close();
            connection.Close();

            // This overwrites the per-page count with the full count. With 250 matching rows and
            // top=50, Data holds 50 items but RecordsTotal reports 250.
            if (inlinecount) retValue.RecordsTotal = total_count;

            return retValue;
        }
        catch (RsaException err)
        {
            RsaResponse response = new(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (OdbcException err)
        {
            int sqlerr = 0;
            if (err.Errors.Count > 0) sqlerr = err.Errors[0].NativeError;
            RsaResponse response = new(ExceptionsType.ODBC_EXCEPTION, sqlerr, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (HttpResponseException err)
        {
            Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
            throw;
        }
        catch (Exception err)
        {
            RsaResponse response = new(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
    }

    /// <summary>
    /// Same as GetList, but joined defaults to true. A caller can still pass joined=false
    /// explicitly, and then gets the plain list.
    /// </summary>
    [HttpGet]
    [Route("api/rentri/anagrafiche/unita-locali/getjoined")]
    public FacileJson<UnitaLocaliDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = true)
    {
        return GetList(top, skip, orderby, search, filter, inlinecount, joined);
    }

    /// <summary>
    /// Accepts a comma-separated list of identifiers, each optionally followed by ASC or DESC, in
    /// any letter case. An identifier starts with a letter or underscore, then continues with word
    /// characters or dots. "rul_num_iscr_sito desc, t.rul_last_update" matches; "1", "a;b" and "a
    /// -- x" do not.
    /// </summary>
    private static bool IsSafeOrderBy(string orderby)
    {
        return Regex.IsMatch(orderby, @"^\s*[A-Za-z_][\w.]*(\s+(ASC|DESC))?\s*(,\s*[A-Za-z_][\w.]*(\s+(ASC|DESC))?\s*)*$", RegexOptions.IgnoreCase);
    }

    [HttpGet]
    [Route("api/rentri/anagrafiche/unita-locali/get/{codice}")]
    [Route("api/rentri/anagrafiche/unita-locali/get/{codice}/{joined}")]
    public FacileJson<UnitaLocaliDb> Get(string codice, bool joined = false)
    {
        // Looks up one record by code through UnitaLocaliDb.Search with a null command, optionally
        // joined.
        try
        {
            FacileJson<UnitaLocaliDb> retValue = new();
            UnitaLocaliDb item = new();
            OdbcCommand cmd = null;

            // A missing record gives an empty result with RecordsTotal 0, not a 404 response as in
            // Patch and Delete.
            if (UnitaLocaliDb.Search(ref cmd, codice, ref item, joined))
            {
                retValue.Data ??= [];
                retValue.Data.Add(item);
                retValue.RecordsTotal++;
            }

            return retValue;
        }
        catch (RsaException err)
        {
            RsaResponse response = new(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (OdbcException err)
        {
            int sqlerr = 0;
            if (err.Errors.Count > 0) sqlerr = err.Errors[0].NativeError;
            RsaResponse response = new(ExceptionsType.ODBC_EXCEPTION, sqlerr, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (HttpResponseException err)
        {
            Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
            throw;
        }
        catch (Exception err)
        {
            RsaResponse response = new(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
    }

    /// <summary>
    /// Exports rows for synchronisation with limit and offset paging. When a date is given, only
    /// rows with rul_last_update at or after it are returned.
    /// </summary>
    [HttpGet]
    [Route("api/rentri/anagrafiche/unita-locali/getforsync")]
    [Route("api/rentri/anagrafiche/unita-locali/getforsync/{limit}")]
    [Route("api/rentri/anagrafiche/unita-locali/getforsync/{limit}/{offset}")]
    [Route("api/rentri/anagrafiche/unita-locali/getforsync/{limit}/{offset}/{data}")]
    public FacileJson<UnitaLocaliDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
    {
        try
        {
            using OdbcConnection connection = new(DbUtils.GetConnectionString(0));
            FacileJson<UnitaLocaliDb> retValue = new();

            connection.Open();

            OdbcCommand cmd = new()
            {
                Connection = connection
            };

            // With a date, rows come ordered by rul_last_update and the date is bound as an ODBC
            // positional parameter. Without one, all rows come ordered by site code. Neither
            // branch applies the empty-site-code exclusion that GetList uses.
            if (data != null)
            {
                cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.unita_locali WHERE rul_last_update >= ? ORDER BY rul_last_update", limit, offset);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
            }
            else
            {
                cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.unita_locali ORDER BY rul_num_iscr_sito", limit, offset);
                cmd.Parameters.Clear();
            }

            OdbcDataReader dataReader;

            dataReader = cmd.ExecuteReader();

            while (dataReader.Read())
            {
                UnitaLocaliDb item = new();
                // Sync rows are always read without join fields, matching the plain SELECT *
                // query.
                DbUtils.SqlRead(ref dataReader, ref item, UnitaLocaliDb.GetJoinExcludeFields());
                retValue.Data ??= [];
                retValue.Data.Add(item);
                retValue.RecordsTotal++;
            }

            dataReader.Close();

            connection.Close();

            return retValue;
        }
        catch (RsaException err)
        {
            RsaResponse response = new(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (OdbcException err)
        {
            int sqlerr = 0;
            if (err.Errors.Count > 0) sqlerr = err.Errors[0].NativeError;
            RsaResponse response = new(ExceptionsType.ODBC_EXCEPTION, sqlerr, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (HttpResponseException err)
        {
            Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
            throw;
        }
        catch (Exception err)
        {
            RsaResponse response = new(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
    }

    [HttpPost]
    [Route("api/rentri/anagrafiche/unita-locali/postfromsync")]
    public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<UnitaLocaliDb> value)
    {
        // These checks run before the try, so their 400 responses skip the shared catch chain and
        // its logging. The declared RecordsTotal must equal Data.Count, so a body with 3 items and
        // RecordsTotal 2 is refused.
        if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
        if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
        if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

        try
        {
            using OdbcConnection connection = new(DbUtils.GetConnectionString(0));

            connection.Open();

            OdbcCommand cmd = new()
            {
                Connection = connection
            };

            FacileJson<TableSync> retValue = new();
            // Writes each item with DB_BULK_INS on one shared command. It then returns one
            // TableSync per input item, in input order, keyed by the item's site code.
            foreach (UnitaLocaliDb item in value.Data)
            {
                UnitaLocaliDb unst = item;
                TableSync sync = new();
                sync.codalpha = unst.rul_num_iscr_sito;
                // A failure on one item is recorded in that item's sync.ex and does not stop the
                // batch. Only failures outside the loop, such as opening the connection, reach the
                // outer catch.
                try
                {
                    object extra = null;
                    DbUtils.SqlWrite(ref cmd, UnitaLocaliDb.Write, DbMessage.DB_BULK_INS, ref unst, ref extra, false);
                }
                catch (RsaException err)
                {
                    sync.ex = new(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                }
                catch (OdbcException err)
                {
                    int sqlerr = 0;
                    if (err.Errors.Count > 0) sqlerr = err.Errors[0].NativeError;
                    sync.ex = new(ExceptionsType.ODBC_EXCEPTION, sqlerr, err.Message, err.StackTrace);
                }
                catch (Exception err)
                {
                    sync.ex = new(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
                }
                finally
                {
                    // The finally block adds the TableSync whether the write succeeded or failed.
                    // If 3 items are sent and the second hits an ODBC error, the response has 3
                    // entries, and only the second carries ex with the native error code.
                    retValue.Data ??= [];
                    retValue.Data.Add(sync);
                    retValue.RecordsTotal++;
                }
            }

            connection.Close();

            return retValue;
        }
        catch (RsaException err)
        {
            RsaResponse response = new(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (OdbcException err)
        {
            int sqlerr = 0;
            if (err.Errors.Count > 0) sqlerr = err.Errors[0].NativeError;
            RsaResponse response = new(ExceptionsType.ODBC_EXCEPTION, sqlerr, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (HttpResponseException err)
        {
            Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
            throw;
        }
        catch (Exception err)
        {
            RsaResponse response = new(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
    }

    /// <summary>
    /// Inserts each posted record with DB_INSERT on one shared connection. Only the records
    /// actually written are returned, in their state after SqlWrite, which receives them by ref.
    /// </summary>
    [HttpPost]
    [Route("api/rentri/anagrafiche/unita-locali/post")]
    public FacileJson<UnitaLocaliDb> Post([FromBody] FacileJson<UnitaLocaliDb> value)
    {
        if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
        if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
        if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

        try
        {
            using OdbcConnection connection = new(DbUtils.GetConnectionString(0));

            connection.Open();

            OdbcCommand cmd = new()
            {
                Connection = connection
            };

            FacileJson<UnitaLocaliDb> retValue = new();
            foreach (UnitaLocaliDb item in value.Data)
            {
                object extra = null;
                UnitaLocaliDb unst = item;
                // Both codes are turned from null into empty and trimmed before validation, so a
                // code of only spaces counts as empty and stored codes carry no surrounding
                // blanks.
                unst.rul_num_iscr_sito = (unst.rul_num_iscr_sito ?? string.Empty).Trim();
                unst.rul_num_iscr_operatore = (unst.rul_num_iscr_operatore ?? string.Empty).Trim();
                // A blank site code or operator code makes a single-record request fail with 400.
                // In a batch, that record is skipped silently: of 3 items with one blank site
                // code, 2 are inserted and the response has RecordsTotal 2.
                if (string.IsNullOrWhiteSpace(unst.rul_num_iscr_sito))
                {
                    if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                    continue;
                }
                else if (string.IsNullOrWhiteSpace(unst.rul_num_iscr_operatore))
                {
                    if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Num. Iscrizione Operatore vuota");
                    continue;
                }

                DbUtils.SqlWrite(ref cmd, UnitaLocaliDb.Write, DbMessage.DB_INSERT, ref unst, ref extra, true);

                retValue.Data ??= [];
                retValue.Data.Add(unst);
                retValue.RecordsTotal++;
            }

            connection.Close();

            return retValue;
        }
        catch (RsaException err)
        {
            RsaResponse response = new(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (OdbcException err)
        {
            int sqlerr = 0;
            if (err.Errors.Count > 0) sqlerr = err.Errors[0].NativeError;
            RsaResponse response = new(ExceptionsType.ODBC_EXCEPTION, sqlerr, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (HttpResponseException err)
        {
            Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
            throw;
        }
        catch (Exception err)
        {
            RsaResponse response = new(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
    }

    [HttpPut]
    [Route("api/rentri/anagrafiche/unita-locali/put/{id}")]
    public FacileJson<UnitaLocaliDb> Put(string id, [FromBody] FacileJson<UnitaLocaliDb> value)
    {
        if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
        if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
        if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
        // Put replaces exactly one record, so a body with zero or several items is refused even if
        // its count matches.
        if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

        try
        {
            FacileJson<UnitaLocaliDb> retValue = new();
            UnitaLocaliDb unst = value.Data[0];
            // The route id is compared with the untrimmed body code, before trimming, so both must
            // match exactly, surrounding spaces included.
            if (unst.rul_num_iscr_sito != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
            unst.rul_num_iscr_sito = (unst.rul_num_iscr_sito ?? string.Empty).Trim();
            unst.rul_num_iscr_operatore = (unst.rul_num_iscr_operatore ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(unst.rul_num_iscr_sito)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
            if (string.IsNullOrWhiteSpace(unst.rul_num_iscr_operatore)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Iscrizione Operatore vuoto");

            object extra = null;
            // This write uses the SqlWrite overload without a command argument, and the action
            // opens no connection of its own.
            DbUtils.SqlWrite(UnitaLocaliDb.Write, DbMessage.DB_UPDATE, ref unst, ref extra, true);

            retValue.Data ??= [];
            retValue.Data.Add(unst);
            retValue.RecordsTotal++;

            return retValue;
        }
        catch (RsaException err)
        {
            RsaResponse response = new(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (OdbcException err)
        {
            int sqlerr = 0;
            if (err.Errors.Count > 0) sqlerr = err.Errors[0].NativeError;
            RsaResponse response = new(ExceptionsType.ODBC_EXCEPTION, sqlerr, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (HttpResponseException err)
        {
            Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
            throw;
        }
        catch (Exception err)
        {
            RsaResponse response = new(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
    }

    /// <summary>
    /// Patch loads the stored record, overlays the fields present in the generic body item onto it,
    /// then validates and updates it on the same connection.
    /// </summary>
    [HttpPatch]
    [Route("api/rentri/anagrafiche/unita-locali/patch/{id}")]
    public FacileJson<UnitaLocaliDb> Patch(string id, [FromBody]GenericJson value)
    {
        if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
        if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
        if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
        if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

        try
        {
            using OdbcConnection connection = new(DbUtils.GetConnectionString(0));

            connection.Open();

            OdbcCommand cmd = new()
            {
                Connection = connection
            };

            FacileJson<UnitaLocaliDb> retValue = new();

            UnitaLocaliDb unst = new();
            // The record has to exist first; otherwise the response is 404 and nothing is written.
            if (!UnitaLocaliDb.Search(ref cmd, id, ref unst)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

            // Fields sent in the body replace the loaded values. If the patch changes
            // rul_num_iscr_sito, the check that follows rejects it, because the key must still
            // equal the route id.
            DbUtils.MapField(ref unst, value.Data[0]);
            if (unst.rul_num_iscr_sito != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
            unst.rul_num_iscr_sito = (unst.rul_num_iscr_sito ?? string.Empty).Trim();
            unst.rul_num_iscr_operatore = (unst.rul_num_iscr_operatore ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(unst.rul_num_iscr_sito)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
            if (string.IsNullOrWhiteSpace(unst.rul_num_iscr_operatore)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Iscrizione Operatore vuoto");

            object extra = null;
            DbUtils.SqlWrite(ref cmd, UnitaLocaliDb.Write, DbMessage.DB_UPDATE, ref unst, ref extra, true);

            retValue.Data ??= [];
            retValue.Data.Add(unst);
            retValue.RecordsTotal++;

            connection.Close();

            return retValue;
        }
        catch (RsaException err)
        {
            RsaResponse response = new(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (OdbcException err)
        {
            int sqlerr = 0;
            if (err.Errors.Count > 0) sqlerr = err.Errors[0].NativeError;
            RsaResponse response = new(ExceptionsType.ODBC_EXCEPTION, sqlerr, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (HttpResponseException err)
        {
            Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
            throw;
        }
        catch (Exception err)
        {
            RsaResponse response = new(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
    }

    /// <summary>
    /// Deletes by code after confirming the record exists; the action returns no body.
    /// </summary>
    [HttpDelete]
    [Route("api/rentri/anagrafiche/unita-locali/delete/{id}")]
    public void Delete(string id)
    {
        try
        {
            using OdbcConnection connection = new(DbUtils.GetConnectionString(0));

            connection.Open();

            OdbcCommand cmd = new()
            {
                Connection = connection
            };

            UnitaLocaliDb item = new();
            // A missing record gives 404 before any delete is attempted.
            if (!UnitaLocaliDb.Search(ref cmd, id, ref item)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

            object extra = null;
            DbUtils.SqlWrite(ref cmd, UnitaLocaliDb.Write, DbMessage.DB_DELETE, ref item, ref extra, false);
        }
        catch (RsaException err)
        {
            // An RsaException with CancelErr becomes 403 Forbidden with the same RsaResponse
            // details; every other RsaException stays 500.
            if (err.ErrorCode == RsaException.CancelErr)
            {
                RsaResponse forbidden = new(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.Forbidden, forbidden);
            }

            RsaResponse response = new(ExceptionsType.RSA_EXCEPTION, err.GetError(), err.Message, err.GetStackTrace());
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (OdbcException err)
        {
            int sqlerr = 0;
            if (err.Errors.Count > 0) sqlerr = err.Errors[0].NativeError;
            RsaResponse response = new(ExceptionsType.ODBC_EXCEPTION, sqlerr, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
        catch (HttpResponseException err)
        {
            Serilog.Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
            throw;
        }
        catch (Exception err)
        {
            RsaResponse response = new(ExceptionsType.GENERIC_EXCEPTION, 0, err.Message, err.StackTrace);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
        }
    }
}
