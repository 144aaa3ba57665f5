/*
 * Serves the taxonomy trees stored in admin.taxonomies and admin.taxons over HTTP. Each taxonomy
 * row is shown as a root TaxonsDb whose txn_tax_cod and txn_parent_cod are both 0, and its taxons
 * are nested under it in txn_sons. Reads (Get, the refresh in Post, DeleteTaxons) first collect
 * root or parent nodes and close that reader, then hand each node to the recursive LoadSons on the
 * same OdbcCommand. PutAll walks a submitted tree the other way through WriteSons. The zero/zero
 * test is the shared rule that sends a node to TaxonomiesDb or TaxonsDb in Put and PutAll, and
 * decides whether a child links through txn_tax_cod or txn_parent_cod. Each action turns
 * RsaException, OdbcException and other errors into an RsaResponse inside an
 * HttpResponseException, and logs and rethrows HttpResponseExceptions as they are.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System.Net.Http.Headers;
using static FacileWebApiService.Helpers.DbUtils;
using System.Web.Http.Cors;
using System.Web;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Any origin may call these actions, with any request header and any HTTP method.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class TaxonomiesController : RsaApiController
    {
        /// <summary>
        /// Fills txx.txn_sons with its direct children and then recurses into each one, so a single
        /// call on a root loads its whole subtree depth-first. A node with txn_tax_cod and
        /// txn_parent_cod both 0 is a taxonomy root; its children are the taxons whose txn_tax_cod
        /// equals its code and that have no parent. Any other node's children are the taxons whose
        /// txn_parent_cod equals its code. When disabled is true, disabled rows are included; when
        /// it is false, only rows with txn_disabled false are read.
        /// </summary>
        private void LoadSons(ref OdbcCommand cmd, ref TaxonsDb txx, bool disabled)
        {
            if (txx.txn_tax_cod == 0 && txx.txn_parent_cod == 0)
            {
                // How a top-level taxon is matched depends on the configured database. On
                // PostgreSQL its txn_parent_cod is compared with 0, and elsewhere it is tested
                // with IS NULL, so the query text and the number of bound parameters differ
                // between the branches.
                if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.POSTGRESQL_DB)
                {
                    if (disabled)
                    {
                        // ODBC binds ? placeholders by position, not by name. The parameters must
                        // therefore be added in placeholder order, and the @ names are only
                        // labels.
                        cmd.CommandText = QueryAdapt("SELECT * FROM admin.taxons WHERE txn_tax_cod = ? AND txn_parent_cod = ? ORDER BY txn_position, txn_desc, txn_codice");
                        // Clear is needed because cmd is shared with the caller and with every
                        // recursive call, and it still holds the parameters of the previous query.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = txx.txn_codice;
                        cmd.Parameters.Add("@parent", OdbcType.Int).Value = 0;
                    }
                    else
                    {
                        // Only enabled taxons are read: the third placeholder is bound to false.
                        cmd.CommandText = QueryAdapt("SELECT * FROM admin.taxons WHERE txn_tax_cod = ? AND txn_parent_cod = ? AND txn_disabled = ? ORDER BY txn_position, txn_desc, txn_codice");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = txx.txn_codice;
                        cmd.Parameters.Add("@parent", OdbcType.Int).Value = 0;
                        cmd.Parameters.Add("@disabled", OdbcType.Bit).Value = false;
                    }
                }
                else
                {
                    if (disabled)
                    {
                        // Only one placeholder remains in this query, so a single parameter is
                        // bound.
                        cmd.CommandText = QueryAdapt("SELECT * FROM admin.taxons WHERE txn_tax_cod = ? AND txn_parent_cod IS NULL ORDER BY txn_position, txn_desc, txn_codice");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = txx.txn_codice;
                    }
                    else
                    {
                        cmd.CommandText = QueryAdapt("SELECT * FROM admin.taxons WHERE txn_tax_cod = ? AND txn_parent_cod IS NULL AND txn_disabled = ? ORDER BY txn_position, txn_desc, txn_codice");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = txx.txn_codice;
                        cmd.Parameters.Add("@disabled", OdbcType.Bit).Value = false;
                    }
                }
            }
            else
            {
                if (disabled)
                {
                    // For a non-root node the parent link alone selects the children, whatever
                    // txn_tax_cod they carry.
                    cmd.CommandText = QueryAdapt("SELECT * FROM admin.taxons WHERE txn_parent_cod = ? ORDER BY txn_position, txn_desc, txn_codice");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = txx.txn_codice;
                }
                else
                {
                    cmd.CommandText = QueryAdapt("SELECT * FROM admin.taxons WHERE txn_parent_cod = ? AND txn_disabled = ? ORDER BY txn_position, txn_desc, txn_codice");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = txx.txn_codice;
                    cmd.Parameters.Add("@disabled", OdbcType.Bit).Value = false;
                }
            }
            // Rows come back ordered by position, then description, then code, and that order
            // becomes the order of txn_sons.
            var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var txn = new TaxonsDb();
                SqlRead(ref reader, ref txn, exclude: TaxonsDb.GetJoinExcludeFields());

                // The list is created only when the first row arrives. A leaf therefore keeps
                // txn_sons null, and the recursion below skips it.
                if (txx.txn_sons == null)
                {
                    txx.txn_sons = new List<TaxonsDb>();
                }
                // A child whose txn_moltep_min and txn_moltep_max are both 0 gets txn_moltep_max
                // 9999. For example, min 0 and max 0 becomes min 0 and max 9999, while min 0 and
                // max 3 is left as it is.
                if (txn.txn_moltep_min == 0 && txn.txn_moltep_max == 0)
                {
                    txn.txn_moltep_max = 9999;
                }
                txx.txn_sons.Add(txn);
            }

            // The reader is closed before recursing because each recursive call replaces the text
            // and parameters of this same command and opens its own reader on the same connection.
            reader.Close();
            if (txx.txn_sons != null)
            {
                foreach (var txn in txx.txn_sons)
                {
                    // A foreach iteration variable cannot be passed by ref, so it is copied to a
                    // local first.
                    var loc_txn = txn;
                    LoadSons(ref cmd, ref loc_txn, disabled);
                }
            }
        }

        /// <summary>
        /// Writes every descendant of txn depth-first with DbMessage.DB_INSERT on the shared command.
        /// Each child is written before its own children, and the written object is stored back
        /// into the list so values set during the write are kept in the returned tree.
        /// </summary>
        private void WriteSons(ref OdbcCommand cmd, ref TaxonsDb txn)
        {
            if(txn.txn_sons != null)
            {
                // An index loop is used so the written child can be put back at the same position
                // in the list.
                for (int i = 0; i < txn.txn_sons.Count; i++)
                {
                    object oid = null;
                    var tx = txn.txn_sons[i];
                    // The child takes the stored code of its parent: a taxonomy root is referenced
                    // through txn_tax_cod, any other parent through txn_parent_cod.
                    if (txn.txn_tax_cod == 0 && txn.txn_parent_cod == 0)
                        tx.txn_tax_cod = txn.txn_codice;
                    else
                        tx.txn_parent_cod = txn.txn_codice;
                    // The write goes through the caller's command and connection after the link
                    // code above has been set, so the inserted row already points at its parent.
                    SqlWrite(ref cmd, TaxonsDb.Write, DbMessage.DB_INSERT, ref tx, ref oid);
                    // Recursing after the write lets the grandchildren link to tx.txn_codice as it
                    // stands once tx is stored. Provided the parent's code is not 0, tx now has a
                    // nonzero link, so its children always link through txn_parent_cod. For
                    // example, root 5 gives child A txn_tax_cod 5; if A is stored with code 40,
                    // A's children get txn_parent_cod 40.
                    WriteSons(ref cmd, ref tx);
                    txn.txn_sons[i] = tx;
                }
            }
        }

        // GET: api/taxonomies/get/{disabled}
        [HttpGet]
        [Route("api/taxonomies/get")]
        [Route("api/taxonomies/get/{disabled}")]
        public FacileJson<TaxonsDb> Get(bool disabled = false)
        {
            // Data stays null and RecordsTotal stays 0 when no taxonomy matches.
            FacileJson<TaxonsDb> value = new FacileJson<TaxonsDb>();

            try
            {
                // The using block disposes the connection on the error paths too, not only after
                // the explicit Close below.
                using (OdbcConnection conn = new OdbcConnection(GetConnectionString(0)))
                {
                    conn.Open();
                    // One command is created here and then shared with every LoadSons call below.
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    // With disabled true, disabled taxonomies are returned as well; with false,
                    // only rows with tax_disabled false are kept. Rows with tax_codice 0 or below
                    // are left out in both cases.
                    if (disabled)
                    {
                        cmd.CommandText = QueryAdapt("SELECT * FROM admin.taxonomies WHERE tax_codice > 0 ORDER BY tax_position, tax_desc, tax_codice");
                        cmd.Parameters.Clear();
                    }
                    else
                    {
                        cmd.CommandText = QueryAdapt("SELECT * FROM admin.taxonomies WHERE tax_codice > 0 AND tax_disabled = ? ORDER BY tax_position, tax_desc, tax_codice");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("dis", OdbcType.Bit).Value = false;
                    }
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var tax = new TaxonomiesDb();
                        SqlRead(ref reader, ref tax);
                        // Each taxonomy row becomes a root TaxonsDb. Its txn_tax_cod and
                        // txn_parent_cod are 0, which is what LoadSons tests to find the
                        // taxonomy's top-level taxons, and txn_moltep_max is fixed at 9999.
                        var txn = new TaxonsDb();
                        txn.txn_codice = tax.tax_codice;
                        txn.txn_desc = tax.tax_desc;
                        txn.txn_last_update = tax.tax_last_update;
                        txn.txn_tax_cod = 0;
                        txn.txn_parent_cod = 0;
                        txn.txn_user = tax.tax_user;
                        txn.txn_codice_alt = tax.tax_cod_alt;
                        txn.txn_cod_alt_par = 0;
                        txn.txn_disabled = tax.tax_disabled;
                        txn.txn_web_id = tax.tax_web_id;
                        txn.txn_last_web_update = tax.tax_last_web_update;
                        txn.txn_position = tax.tax_position;
                        txn.txn_moltep_max = 9999;

                        if (value.Data == null)
                        {
                            value.Data = new List<TaxonsDb>();
                        }

                        value.Data.Add(txn);
                        // RecordsTotal counts roots only, not the taxons loaded beneath them.
                        value.RecordsTotal += 1;
                    }
                    // All roots are read before any subtree is loaded, because LoadSons reuses cmd
                    // and needs this reader closed.
                    reader.Close();
                    if (value.Data != null)
                    {
                        foreach (var txn in value.Data)
                        {
                            var loc_txn = txn;
                            // The request's disabled flag is passed down, so subtrees are filtered
                            // the same way as the roots.
                            LoadSons(ref cmd, ref loc_txn, disabled);
                        }
                    }

                    conn.Close();
                }
            }
            catch (RsaException rex)
            {
                // An RsaException keeps its own error code and stack trace in the 500 response.
                var resp =
                    new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                    rex.GetError(),
                                    rex.Message,
                                    rex.GetStackTrace(),
                                    null,
                                    null,
                                    null);
                // An exception thrown from a catch block is not caught by the sibling catch
                // clauses of the same try, so the created HttpResponseException leaves the method.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex2)
            {
                // The native code of the first ODBC error is reported; if there are no error
                // records it stays 0.
                int errorCode = 0;

                if (ex2.Errors.Count > 0)
                {
                    errorCode = ex2.Errors[0].NativeError;
                }

                var resp =
                    new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    errorCode,
                                    ex2.Message,
                                    ex2.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException hex)
            {
                // An HttpResponseException already carries its status and body, so it is logged
                // and rethrown unchanged instead of being turned into a 500 by the general catch
                // below.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a 500 with error code 0.
                var resp =
                    new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                    0,
                                    ex.Message,
                                    ex.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return value;
        }

        // POST: api/taxonomies/post
        public FacileJson<TaxonsDb> Post([FromBody] FacileJson<TaxonsDb> value)
        {
            // These checks run before any database work. RecordsTotal must equal the number of
            // entries sent; for example, Data holding 2 entries with RecordsTotal 3 is refused
            // with 400.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            // newvalue collects the refreshed branches that contain the updated entries, rather
            // than the entries themselves.
            FacileJson<TaxonsDb> newvalue = new FacileJson<TaxonsDb>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    foreach (var loc_value in value.Data)
                    {
                        var val = loc_value;
                        object oid = null;
                        // This overload takes no command, so the update does not use cmd. Every
                        // entry, root or not, is passed to TaxonsDb.Write with DB_UPDATE.
                        SqlWrite(TaxonsDb.Write, DbMessage.DB_UPDATE, ref val, ref oid);

                        // An entry without a parent is returned through its taxonomy. A taxonomy
                        // root (txn_tax_cod 0) brings back every taxonomy with a code above 0. A
                        // top-level taxon brings back only its own taxonomy; for example,
                        // txn_tax_cod 7 reads tax_codice = 7.
                        if (val.txn_parent_cod == 0)
                        {
                            string readSql;
                            if (val.txn_tax_cod == 0)
                            {
                                readSql = "SELECT * FROM admin.taxonomies WHERE tax_codice > 0 ORDER BY tax_position, tax_desc, tax_codice";
                            }
                            else
                            {
                                // The code is formatted into the SQL text instead of being bound,
                                // so no parameter is added after the Clear below.
                                readSql = string.Format("SELECT * FROM admin.taxonomies WHERE tax_codice = {0}", val.txn_tax_cod);
                            }
                            cmd.CommandText = QueryAdapt(readSql);
                            cmd.Parameters.Clear();
                            var rdr = cmd.ExecuteReader();
                            while (rdr.Read())
                            {
                                var tax = new TaxonomiesDb();
                                SqlRead(ref rdr, ref tax);

                                // The root has the same shape as in Get: both link codes are 0 and
                                // txn_moltep_max is 9999.
                                var txn = new TaxonsDb();
                                txn.txn_codice = tax.tax_codice;
                                txn.txn_desc = tax.tax_desc;
                                txn.txn_last_update = tax.tax_last_update;
                                txn.txn_tax_cod = 0;
                                txn.txn_parent_cod = 0;
                                txn.txn_user = tax.tax_user;
                                txn.txn_codice_alt = tax.tax_cod_alt;
                                txn.txn_cod_alt_par = 0;
                                txn.txn_disabled = tax.tax_disabled;
                                txn.txn_web_id = tax.tax_web_id;
                                txn.txn_last_web_update = tax.tax_last_web_update;
                                txn.txn_position = tax.tax_position;
                                txn.txn_moltep_max = 9999;

                                if (newvalue.Data == null)
                                {
                                    newvalue.Data = new List<TaxonsDb>();
                                }

                                newvalue.Data.Add(txn);
                                newvalue.RecordsTotal += 1;
                            }
                            rdr.Close();
                        }
                        else
                        {
                            // For an entry with a parent, the branch returned is that parent, read
                            // where txn_codice equals the entry's txn_parent_cod. For example, an
                            // updated taxon under parent 15 returns taxon 15, whose children are
                            // loaded below.
                            string readSql = "SELECT * FROM admin.taxons WHERE txn_codice = ? ORDER BY txn_position, txn_desc, txn_codice";
                            cmd.CommandText = QueryAdapt(readSql);
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("parent", OdbcType.Int).Value = val.txn_parent_cod;
                            var reader = cmd.ExecuteReader();
                            while (reader.Read())
                            {
                                var txn = new TaxonsDb();
                                // Fields listed by TaxonsDb.GetJoinExcludeFields are excluded, as
                                // in LoadSons.
                                SqlRead(ref reader, ref txn, exclude: TaxonsDb.GetJoinExcludeFields());

                                if (newvalue.Data == null)
                                {
                                    newvalue.Data = new List<TaxonsDb>();
                                }

                                newvalue.Data.Add(txn);
                                newvalue.RecordsTotal += 1;
                            }

                            reader.Close();
                        }

                    }

                    // This runs once after all entries are written, over every branch collected;
                    // RecordsTotal counts every branch added, including repeats.
                    if(newvalue.Data != null)
                    {
                        foreach (var txn in newvalue.Data)
                        {
                            var loc_txn = txn;
                            // disabled: true loads disabled children as well, so each refreshed
                            // branch shows every stored child.
                            LoadSons(ref cmd, ref loc_txn, disabled: true);
                        }
                    }

                    conn.Close();
                }
            }
            catch (RsaException rex)
            {
                var resp =
                    new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                    rex.GetError(),
                                    rex.Message,
                                    rex.GetStackTrace(),
                                    null,
                                    null,
                                    null);
                // As in Get, an RsaException becomes a 500 carrying its own code.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex2)
            {
                int errorCode = 0;

                if (ex2.Errors.Count > 0)
                {
                    errorCode = ex2.Errors[0].NativeError;
                }

                var resp =
                    new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    errorCode,
                                    ex2.Message,
                                    ex2.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException hex)
            {
                // This is logged and rethrown unchanged, as in Get.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var resp =
                    new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                    0,
                                    ex.Message,
                                    ex.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return newvalue;
        }

        // PUT: api/taxonomies/put/5
        public FacileJson<TaxonsDb> Put(int id, [FromBody] FacileJson<TaxonsDb> value)
        {
            // These are the same null and count checks as in Post, plus a single-entry rule below.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            // Exactly one entry is accepted. For example, two entries with RecordsTotal 2 pass the
            // count check above but fail here.
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            FacileJson<TaxonsDb> newvalue = new FacileJson<TaxonsDb>();

            try
            {
                // The checks inside try throw HttpResponseException, which the matching catch logs
                // and rethrows, so they reach the client as 400.
                var val = value.Data[0];

                // The route id must equal the entry's txn_codice before anything is written.
                if (val.txn_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                // Correct description
                val.txn_desc = (val.txn_desc ?? string.Empty).Trim();

                // After trimming, a description that was null, empty or only spaces is refused
                // with 400. A valid one is stored trimmed; for example, "  Red " becomes "Red".
                if (string.IsNullOrWhiteSpace(val.txn_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                object oid = null;

                // Both link codes 0 mark a taxonomy, which is written through TaxonomiesDb.Write
                // instead of being written as a taxon.
                if (val.txn_parent_cod == 0 && val.txn_tax_cod == 0)
                {
                    var tax = new TaxonomiesDb();
                    tax.tax_codice = val.txn_codice;
                    tax.tax_desc = val.txn_desc;
                    tax.tax_last_update = val.txn_last_update;
                    tax.tax_user = val.txn_user;
                    tax.tax_cod_alt = val.txn_codice_alt;
                    tax.tax_disabled = val.txn_disabled;
                    tax.tax_web_id = val.txn_web_id;
                    tax.tax_last_web_update = val.txn_last_web_update;
                    tax.tax_position = val.txn_position;
                    // The write is a DB_INSERT, and no command is passed to it.
                    SqlWrite(TaxonomiesDb.Write, DbMessage.DB_INSERT, ref tax, ref oid);

                    // Fields are copied back from tax so that whatever the write leaves in it,
                    // such as the stored code, is returned. The link codes are reset to 0 so the
                    // reply is still a root.
                    val.txn_codice = tax.tax_codice;
                    val.txn_desc = tax.tax_desc;
                    val.txn_last_update = tax.tax_last_update;
                    val.txn_tax_cod = 0;
                    val.txn_parent_cod = 0;
                    val.txn_user = tax.tax_user;
                    val.txn_codice_alt = tax.tax_cod_alt;
                    val.txn_cod_alt_par = 0;
                    val.txn_disabled = tax.tax_disabled;
                    val.txn_web_id = tax.tax_web_id;
                    val.txn_last_web_update = tax.tax_last_web_update;
                    val.txn_position = tax.tax_position;
                }
                else
                {
                    // Any other entry is inserted as a taxon with its link codes as sent. Its
                    // txn_sons are not written by this action.
                    SqlWrite(TaxonsDb.Write, DbMessage.DB_INSERT, ref val, ref oid);
                }

                if (newvalue.Data == null)
                {
                    newvalue.Data = new List<TaxonsDb>();
                }

                // The reply holds the single written entry with RecordsTotal 1.
                newvalue.Data.Add(val);
                newvalue.RecordsTotal += 1;
            }
            catch (RsaException rex)
            {
                var resp =
                    new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                    rex.GetError(),
                                    rex.Message,
                                    rex.GetStackTrace(),
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex2)
            {
                int errorCode = 0;

                if (ex2.Errors.Count > 0)
                {
                    errorCode = ex2.Errors[0].NativeError;
                }

                var resp =
                    new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    errorCode,
                                    ex2.Message,
                                    ex2.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException hex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var resp =
                    new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                    0,
                                    ex.Message,
                                    ex.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return newvalue;
        }

        // PUT: api/taxonomies/all
        [HttpPut]
        public FacileJson<TaxonsDb> PutAll([FromBody] FacileJson<TaxonsDb> value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            FacileJson<TaxonsDb> newvalue = new FacileJson<TaxonsDb>();
            try
            {
                // One connection and one command serve every top-level entry and every descendant
                // that WriteSons writes.
                using (OdbcConnection conn = new OdbcConnection(GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    // Entries are written in list order. A blank description on a later entry
                    // raises 400 after the earlier entries have already been passed to SqlWrite.
                    foreach (var loc_val in value.Data)
                    {
                        var val = loc_val;

                        // Correct description
                        val.txn_desc = (val.txn_desc ?? string.Empty).Trim();

                        // Only top-level entries are trimmed and checked; descendants reach
                        // WriteSons exactly as sent.
                        if (string.IsNullOrWhiteSpace(val.txn_desc))
                        {
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                        }

                        object oid = null;
                        // Root entries are inserted as taxonomies and the others as taxons. In
                        // both cases WriteSons then inserts the whole txn_sons tree under the
                        // stored code.
                        if (val.txn_parent_cod == 0 && val.txn_tax_cod == 0)
                        {
                            var tax = new TaxonomiesDb();
                            tax.tax_codice = val.txn_codice;
                            tax.tax_desc = val.txn_desc;
                            tax.tax_last_update = val.txn_last_update;
                            tax.tax_user = val.txn_user;
                            tax.tax_cod_alt = val.txn_codice_alt;
                            tax.tax_disabled = val.txn_disabled;
                            tax.tax_web_id = val.txn_web_id;
                            tax.tax_last_web_update = val.txn_last_web_update;
                            tax.tax_position = val.txn_position;
                            SqlWrite(ref cmd, TaxonomiesDb.Write, DbMessage.DB_INSERT, ref tax, ref oid);

                            // The stored code must be copied into val before WriteSons, which uses
                            // val.txn_codice as the txn_tax_cod of each direct child. The link
                            // codes stay 0 so WriteSons still treats val as a root.
                            val.txn_codice = tax.tax_codice;
                            val.txn_desc = tax.tax_desc;
                            val.txn_last_update = tax.tax_last_update;
                            val.txn_tax_cod = 0;
                            val.txn_parent_cod = 0;
                            val.txn_user = tax.tax_user;
                            val.txn_codice_alt = tax.tax_cod_alt;
                            val.txn_cod_alt_par = 0;
                            val.txn_disabled = tax.tax_disabled;
                            val.txn_web_id = tax.tax_web_id;
                            val.txn_last_web_update = tax.tax_last_web_update;
                            val.txn_position = tax.tax_position;

                            WriteSons(ref cmd, ref val);
                        }
                        else
                        {
                            // For a taxon, its direct children then get txn_parent_cod set to
                            // val.txn_codice after this insert.
                            SqlWrite(ref cmd, TaxonsDb.Write, DbMessage.DB_INSERT, ref val, ref oid);
                            WriteSons(ref cmd, ref val);
                        }

                        if (newvalue.Data == null)
                        {
                            newvalue.Data = new List<TaxonsDb>();
                        }

                        // The reply lists each top-level entry with its written tree. RecordsTotal
                        // counts top-level entries, not descendants.
                        newvalue.Data.Add(val);
                        newvalue.RecordsTotal += 1;
                    }
                    conn.Close();
                }
            }
            catch (RsaException rex)
            {
                var resp =
                    new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                    rex.GetError(),
                                    rex.Message,
                                    rex.GetStackTrace(),
                                    null,
                                    null,
                                    null);
                // As in the other actions, an RsaException here becomes a 500 carrying its own
                // code.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex2)
            {
                int errorCode = 0;

                if (ex2.Errors.Count > 0)
                {
                    errorCode = ex2.Errors[0].NativeError;
                }

                var resp =
                    new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    errorCode,
                                    ex2.Message,
                                    ex2.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException hex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var resp =
                    new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                    0,
                                    ex.Message,
                                    ex.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return newvalue;
        }

        // DELETE: api/taxonomies/delete/5
        public void Delete(int id)
        {
            try
            {
                // Only a taxonomy is looked up and deleted here; DeleteTaxons handles a single
                // taxon.
                var val = new TaxonomiesDb();
                OdbcCommand cmd = null;
                // Search receives a null command by ref. A missing id ends with 404, which passes
                // through the HttpResponseException catch unchanged.
                if (TaxonomiesDb.Search(ref cmd, id, ref val) == false)
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                object oid = null;
                // DB_DELETE goes through the overload without a command. Because the action
                // returns void, Web API answers 204 when nothing is thrown.
                SqlWrite(TaxonomiesDb.Write, DbMessage.DB_DELETE, ref val, ref oid);
            }
            catch (RsaException rex)
            {
                // A CancelErr from the lookup or the write is answered with 403 instead of 500;
                // both answers carry the same RsaResponse body.
                if (rex.ErrorCode == RsaException.CancelErr)
                {
                    var resp =
                        new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                        rex.GetError(),
                                        rex.Message,
                                        rex.GetStackTrace(),
                                        null,
                                        null,
                                        null);
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, resp);
                }
                else
                {
                    var resp =
                        new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                        rex.GetError(),
                                        rex.Message,
                                        rex.GetStackTrace(),
                                        null,
                                        null,
                                        null);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }
            catch (OdbcException ex2)
            {
                // The first native ODBC error code is used, or 0 when there is none.
                int errorCode = 0;

                if (ex2.Errors.Count > 0)
                {
                    errorCode = ex2.Errors[0].NativeError;
                }

                var resp =
                    new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    errorCode,
                                    ex2.Message,
                                    ex2.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException hex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var resp =
                    new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                    0,
                                    ex.Message,
                                    ex.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }

        // DELETE: api/taxonomies/deltaxons/5
        [HttpDelete]
        public FacileJson<TaxonsDb> DeleteTaxons(int id)
        {
            // Data stays null when the deleted taxon had neither a parent nor a taxonomy code.
            FacileJson<TaxonsDb> value = new FacileJson<TaxonsDb>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn
                    };

                    TaxonsDb txn = new TaxonsDb();
                    // The taxon is read first so its link codes are still known after it has been
                    // deleted.
                    if (TaxonsDb.Search(ref cmd, id, ref txn) == false)
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }
                    object oid = null;
                    // The delete runs on the shared command; txn keeps the fields read above, and
                    // these choose the branch to return.
                    SqlWrite(ref cmd, TaxonsDb.Write, DbMessage.DB_DELETE, ref txn, ref oid);

                    // A taxon with a parent returns that parent. For example, deleting taxon 22
                    // under 15 returns taxon 15 with its remaining children.
                    if(txn.txn_parent_cod != 0)
                    {
                        // Search overwrites txn, so from here on txn holds the parent rather than
                        // the deleted taxon.
                        if (TaxonsDb.Search(ref cmd, txn.txn_parent_cod, ref txn) == false)
                        {
                            throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                        }
                        if (value.Data == null)
                        {
                            value.Data = new List<TaxonsDb>();
                        }
                        value.Data.Add(txn);
                    }
                    else if (txn.txn_tax_cod != 0)
                    {
                        // A top-level taxon returns its taxonomy, rebuilt in txn as a root with
                        // both link codes 0, so that LoadSons loads the taxonomy's remaining
                        // top-level taxons.
                        TaxonomiesDb tax = new TaxonomiesDb();
                        if (TaxonomiesDb.Search(ref cmd, txn.txn_tax_cod, ref tax) == false)
                        {
                            throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                        }

                        if (value.Data == null)
                        {
                            value.Data = new List<TaxonsDb>();
                        }
                        txn.txn_codice = tax.tax_codice;
                        txn.txn_desc = tax.tax_desc;
                        txn.txn_last_update = tax.tax_last_update;
                        txn.txn_tax_cod = 0;
                        txn.txn_parent_cod = 0;
                        txn.txn_user = tax.tax_user;
                        txn.txn_codice_alt = tax.tax_cod_alt;
                        txn.txn_cod_alt_par = 0;
                        txn.txn_disabled = tax.tax_disabled;
                        txn.txn_web_id = tax.tax_web_id;
                        txn.txn_last_web_update = tax.tax_last_web_update;
                        txn.txn_position = tax.tax_position;
                        value.Data.Add(txn);
                    }

                    if (value.Data != null)
                    {
                        foreach (var txn2 in value.Data)
                        {
                            var txn3 = txn2;
                            // disabled: true means the refreshed branch includes disabled children
                            // too.
                            LoadSons(ref cmd, ref txn3, disabled: true);
                        }
                    }

                    conn.Close();
                }
            }
            catch (RsaException rex)
            {
                // As in Delete, CancelErr maps to 403 and any other RsaException maps to 500.
                if (rex.ErrorCode == RsaException.CancelErr)
                {
                    var respCanc =
                        new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                        rex.GetError(),
                                        rex.Message,
                                        rex.GetStackTrace(),
                                        null,
                                        null,
                                        null);
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, respCanc);
                }
                else
                {
                    var resp =
                        new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                        rex.GetError(),
                                        rex.Message,
                                        rex.GetStackTrace(),
                                        null,
                                        null,
                                        null);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }
            catch (OdbcException ex2)
            {
                int errorCode = 0;

                if (ex2.Errors.Count > 0)
                {
                    errorCode = ex2.Errors[0].NativeError;
                }

                var resp =
                    new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                    errorCode,
                                    ex2.Message,
                                    ex2.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException hex)
            {
                // The 404 responses from the three lookups above pass through here unchanged.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var resp =
                    new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                    0,
                                    ex.Message,
                                    ex.StackTrace,
                                    null,
                                    null,
                                    null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            // Data holds at most one branch: the deleted taxon's parent or its taxonomy.
            return value;
        }
    }
}
