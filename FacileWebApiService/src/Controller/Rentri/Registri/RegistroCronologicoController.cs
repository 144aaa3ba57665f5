/*
 * Serves HTTP endpoints for the admin.regcronologico table and the export workflow built on it.
 * Plain list, detail, insert, update, partial update and delete run through ODBC, DbUtils and
 * RegistroCronologicoDb, while the Xml action fetches the vidimation and the movements from the
 * RENTRI service with JWT-signed requests, writes a signed register XML and inserts a row holding
 * its digest. The valida-xml and esito actions submit that XML and record the outcome, moving the
 * row's rcr_stato along. Ricevuta, Download and Conservazione read the files back from disk. Every
 * file-based action rebuilds the same Rentri/RegistriCronologiciXml/<registro> folder and the same
 * registro_<registro>_<start>_<stop>.xml name, so these conventions must stay identical across
 * them.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Hosting;
using System.Xml;
using Chilkat;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri.Registri;
using FacileWebApiService.ViewModel;
using FacileWebApiService.ViewModel.Rentri;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Serilog;

namespace FacileWebApiService.Controller.Rentri.Registri
{

    /// <summary>
    /// CORS allows any origin, header and method on every action. The controller declares no
    /// fields, so each request opens its own ODBC connection or relies on the static helpers of
    /// DbUtils and RegistroCronologicoDb.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]

    public class RegistroCronologicoController : RsaApiController
    {
    
// Otteine il progressivo per creare un nuovo record
[HttpGet]
[Route("api/rentri/registro-cronologico/blank/{registro}")]
public FacileJson<RegistroCronologicoDb> Blank(string registro)
{
// Returns one unsaved template record. Its code is the current maximum plus one, it is dated now,
// and its registro is the trimmed argument, or empty when the argument is null. The code is not
// reserved: Post computes its own code again when the record is saved.
try
{
 using (var connection = new OdbcConnection(DbUtils.GetConnectionString()))
 {
  connection.Open();
  var cmd = new OdbcCommand {Connection = connection};
  var rspost = new FacileJson<RegistroCronologicoDb>();
  cmd.CommandText =
   DbUtils.QueryAdapt("SELECT COALESCE(MAX(rcr_codice),0) AS codice FROM admin.regcronologico");
  // MAX without GROUP BY always yields exactly one row, and COALESCE turns an empty table into 0.
  // The loop therefore runs once and Data holds a single item whose code is 1 on an empty table.
  var reader = cmd.ExecuteReader();
  while (reader.Read())
  {
   // Example: with codes up to 41 stored, MAX is 41 and the template gets rcr_codice 42.
   var item = new RegistroCronologicoDb
   {
    rcr_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice")),
    rcr_data = DateTime.Now,
    rcr_registro=registro?.Trim() ?? "",
   };
   if (rspost.Data == null)
    rspost.Data = new List<RegistroCronologicoDb>();
   rspost.Data.Add(item);
   rspost.RecordsTotal++;
  }
  reader.Close();
  connection.Close();
  return rspost;
 }
}
catch (RsaException e)
{
 // Every action maps errors the same way. RsaException and OdbcException become a 500 carrying an
 // RsaResponse with the error code. An HttpResponseException thrown on purpose is logged and
 // rethrown with its own status. Any other exception becomes a generic 500.
 var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (OdbcException e)
{
 // The native driver code of the first ODBC error is reported, or 0 when the error collection is
 // empty.
 var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
 var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (HttpResponseException e)
{
 // Rethrowing keeps the status chosen inside the try, such as 400 or 404, instead of turning it
 // into a 500. The error log line is still written for every such response, including intended
 // ones.
 Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
 throw;
}
catch (Exception e)
{
 var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
}

// Lista
[HttpGet]
[Route("api/rentri/registro-cronologico/get")]
public FacileJson<RegistroCronologicoDb> GetList(int top = 0, int skip = 0, string orderby = "",
 string search = "", string filter = "", bool inlinecount = false, bool joined = false)
{
// filter is appended to the WHERE clause as a raw SQL fragment, so SqlDangerCheck runs first. A
// flagged filter raises an RsaException, which reaches the client as a 500 rather than a 400.
try
{
 if (filter.SqlDangerCheck())
  throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
 using (var connection = new OdbcConnection(DbUtils.GetConnectionString()))
 {
  var lstrspost = new FacileJson<RegistroCronologicoDb>();
  connection.Open();
  var cmd = new OdbcCommand {Connection = connection};
  // The search term is upper-cased and passed through SqlQuote with its flags as they stand. A
  // blank search leaves ssearch empty, and the LIKE clauses below are then skipped.
  var ssearch = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);
  string query;
  long total = 0;
  // With inlinecount, a separate COUNT(*) runs with the same filter and search but without
  // ordering or paging. RecordsTotal can then report the full number of matches rather than the
  // size of the page.
  if (inlinecount)
  {
  query = "SELECT COUNT(*) FROM admin.regcronologico";
  if (string.IsNullOrWhiteSpace(filter))
  {
   // rcr_codice > 0 is always present, so a filter or a search can be appended with AND. Rows with
   // a code of 0 or less are never counted or listed.
   query += " WHERE rcr_codice > 0";
  }
  else
  {
   query = query + " WHERE rcr_codice > 0 AND (" + filter + ")";
  }
  // The same quoted term is tested against rcr_registro and against rcr_codice cast to trimmed
  // text. A numeric search can therefore match codes as well as registro values.
  if (!string.IsNullOrWhiteSpace(search))
   query = query + " AND (rcr_registro LIKE "+ssearch+" OR TRIM(CAST(rcr_codice AS VARCHAR(15))) LIKE "+ssearch+")";
  cmd.CommandText = DbUtils.QueryAdapt(query);
  total = Convert.ToInt64(cmd.ExecuteScalar());
  }
  // joined switches the base query to RegistroCronologicoDb.GetJoinQuery. The WHERE, search and
  // ORDER BY parts are appended the same way in both cases, so the join query must accept a
  // trailing WHERE clause.
  query = joined ? RegistroCronologicoDb.GetJoinQuery() : "SELECT * FROM admin.regcronologico";
  if (string.IsNullOrWhiteSpace(filter))
  {
   query += " WHERE rcr_codice > 0";
  }
  else
  {
   query = query + " WHERE rcr_codice > 0 AND (" + filter + ")";
  }
  if (!string.IsNullOrWhiteSpace(search))
   query = query + " AND (rcr_registro LIKE "+ssearch+" OR TRIM(CAST(rcr_codice AS VARCHAR(15))) LIKE "+ssearch+")";
  if (string.IsNullOrWhiteSpace(orderby))
  {
   // Without an explicit orderby, rows come in code order, which gives paging with top and skip a
   // stable sequence.
   query += " ORDER BY rcr_codice";
  }
  else
  {
   // orderby is accepted only if it contains letters, digits, underscore, dot, comma and
   // whitespace. For example, "rcr_data DESC, rcr_codice" passes, while anything with quotes,
   // parentheses or semicolons gets a 400.
   if (!System.Text.RegularExpressions.Regex.IsMatch(orderby, @"^[A-Za-z0-9_.,\s]+$"))
    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
   query = query + " ORDER BY " + orderby;
  }
  // top and skip go to QueryAdapt together with the finished query. Both default to 0 when the
  // client omits them.
  cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);
  var reader = cmd.ExecuteReader();
  while (reader.Read())
  {
   var item = new RegistroCronologicoDb();
   // Without the join, SqlRead receives GetJoinExcludeFields as the fields to skip. With the join
   // it receives null and maps every field it finds.
   DbUtils.SqlRead(ref reader, ref item, joined ? null : RegistroCronologicoDb.GetJoinExcludeFields());
   if (lstrspost.Data == null) lstrspost.Data = new List<RegistroCronologicoDb>();
   lstrspost.Data.Add(item);
   lstrspost.RecordsTotal++;
  }
  reader.Close();
  connection.Close();
  // Without inlinecount, RecordsTotal is only the number of rows in this page. With it, the
  // earlier COUNT result replaces that value.
  if(inlinecount)
   lstrspost.RecordsTotal = total;
  return lstrspost;
 }
}
catch (RsaException e)
{
 var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (OdbcException e)
{
 var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
 var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (HttpResponseException e)
{
 Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
 throw;
}
catch (Exception e)
{
 var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
}

// Lista con i dati correlati
[HttpGet]
[Route("api/rentri/registro-cronologico/getjoined")]
public FacileJson<RegistroCronologicoDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "",
 string search = "", string filter = "", bool inlinecount = false, bool joined = true)
{
// Same as GetList except that joined defaults to true. A caller can still send joined=false in the
// query string.
return GetList(top, skip, orderby, search, filter, inlinecount, joined);
}

// Dettaglio
[HttpGet]
[Route("api/rentri/registro-cronologico/get/{codice}")]
[Route("api/rentri/registro-cronologico/get/{codice}/{joined}")]
public FacileJson<RegistroCronologicoDb> Get(int codice, bool joined = false)
{
try
{
 var rspost = new FacileJson<RegistroCronologicoDb>();
 var item = new RegistroCronologicoDb();
 OdbcCommand cmd = null;
 // Search fills item and reports whether the code exists. A missing code is not an error here: the
 // response is returned without any record added.
 if (RegistroCronologicoDb.Search(ref cmd, codice, ref item,  joined))
 {
  if (rspost.Data == null) rspost.Data = new List<RegistroCronologicoDb>();
  rspost.Data.Add(item);
  rspost.RecordsTotal++;
 }
 return rspost;
}
catch (RsaException e)
{
 var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (OdbcException e)
{
 var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
 var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (HttpResponseException e)
{
 Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
 throw;
}
catch (Exception e)
{
 var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
}

// Dettaglio con i dati correlati
[HttpGet]
[Route("api/rentri/registro-cronologico/getjoined/{codice}")]
public FacileJson<RegistroCronologicoDb> GetJoined(int codice)
{
// Detail including related data, through Get with joined set to true.
return Get(codice, true);
}

// Inserisce
[HttpPost]
[Route("api/rentri/registro-cronologico/post")]
public FacileJson<RegistroCronologicoDb> Post([FromBody] FacileJson<RegistroCronologicoDb> value)
{
// These input checks sit before the try, so their 400 responses skip the logging done by the
// HttpResponseException handler.
if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
// RecordsTotal in the body must equal the number of items sent. For example, three items with
// RecordsTotal 2 get a 400.
if (value.Data.Count != value.RecordsTotal)
 throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
try
{
 using (var connection = new OdbcConnection(DbUtils.GetConnectionString()))
 {
  connection.Open();
  {
   var cmd = new OdbcCommand {Connection = connection};
   var lstrspost = new FacileJson<RegistroCronologicoDb>();
   // New codes are always derived from the stored maximum. Any rcr_codice sent by the client is
   // overwritten.
   cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(rcr_codice),0) FROM admin.regcronologico");
   var rcr_codice = Convert.ToInt64(cmd.ExecuteScalar());
   foreach (var item in value.Data)
   {
    object result = null;
    var rcr = item;
    // Each stored item takes the previous code plus one. The counter advances only after an
    // insert, so skipped items consume no code. Example: with MAX 10 and items A, B (without
    // registro) and C, A gets 11, B is skipped and C gets 12.
    rcr.rcr_codice = 1 + (int)rcr_codice;
    // Only registro tolerates null here. filename, digest and transaction id are trimmed directly,
    // so the body is expected to carry them as non-null strings.
    rcr.rcr_registro = (rcr.rcr_registro ?? "").Trim();
    rcr.rcr_filename = rcr.rcr_filename.Trim();
    rcr.rcr_digest = rcr.rcr_digest.Trim();
    rcr.rcr_transaction_id = rcr.rcr_transaction_id.Trim();
    // An item without registro aborts the call with 400 when it is the only item. In a batch it is
    // skipped and left out of the response.
    if (string.IsNullOrWhiteSpace(rcr.rcr_registro))
    {
     if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Registro non indicato");
     continue;
    }
    // The ref overload writes through the command bound to the connection opened in this method.
    DbUtils.SqlWrite(ref cmd, RegistroCronologicoDb.Write, DbMessage.DB_INSERT, ref rcr, ref result, true);
    // Numbering continues from the code just written, so the next item in the batch gets the
    // following value.
    rcr_codice = rcr.rcr_codice;
    if (lstrspost.Data == null)
     lstrspost.Data = new List<RegistroCronologicoDb>();
    lstrspost.Data.Add(rcr);
    lstrspost.RecordsTotal++;
   }
   connection.Close();
   return lstrspost;
  }
 }
}
catch (RsaException e)
{
 var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (OdbcException e)
{
 var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
 var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (HttpResponseException e)
{
 Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
 throw;
}
catch (Exception e)
{
 var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
}

// Modifica
[HttpPut]
[Route("api/rentri/registro-cronologico/put/{codice}")]
public FacileJson<RegistroCronologicoDb> Put(int codice, [FromBody] FacileJson<RegistroCronologicoDb> value)
{
// Put replaces one whole record and applies the same count checks as Post, plus a requirement of
// exactly one item.
if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
if (value.Data.Count != value.RecordsTotal)
 throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
if (value.Data.Count != 1)
 throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
try
{
 var rspost = new FacileJson<RegistroCronologicoDb>();
 var rcr = value.Data[0];
 // The code in the route and the code in the body must match. Otherwise the call is rejected with
 // 400 before anything is written.
 if (rcr.rcr_codice != codice)
  throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
 // The trimming and the registro requirement match Post. filename, digest and transaction id are
 // again expected to be non-null.
 rcr.rcr_registro = (rcr.rcr_registro ?? "").Trim();
 rcr.rcr_filename = rcr.rcr_filename.Trim();
 rcr.rcr_digest = rcr.rcr_digest.Trim();
 rcr.rcr_transaction_id = rcr.rcr_transaction_id.Trim();
 if (string.IsNullOrWhiteSpace(rcr.rcr_registro))
  throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Registro non indicato");
 object result = null;
 // This SqlWrite overload takes no command, so the update is not done on a connection opened by
 // this method.
 DbUtils.SqlWrite(RegistroCronologicoDb.Write, DbMessage.DB_UPDATE, ref rcr, ref result, true);
 if (rspost.Data == null) rspost.Data = new List<RegistroCronologicoDb>();
 rspost.Data.Add(rcr);
 rspost.RecordsTotal++;
 return rspost;
}
catch (RsaException e)
{
 var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (OdbcException e)
{
 var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
 var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (HttpResponseException e)
{
 Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
 throw;
}
catch (Exception e)
{
 var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
}

// Modifica parziale
[HttpPatch]
[Route("api/rentri/registro-cronologico/patch/{codice}")]
public FacileJson<RegistroCronologicoDb> Patch(int codice,
 [FromBody] GenericJson value)
{
// A partial update takes a GenericJson body but applies the same count checks as Put: exactly one
// item, and RecordsTotal must match.
if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
if (value.Data.Count != value.RecordsTotal)
 throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
if (value.Data.Count != 1)
 throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
try
{
 var rspost = new FacileJson<RegistroCronologicoDb>();
 var rcr = new RegistroCronologicoDb();
 OdbcCommand cmd = null;
 // The stored record is loaded first, so the body only has to carry the fields that change. An
 // unknown code gives 404.
 if (!RegistroCronologicoDb.Search(ref cmd, codice, ref rcr, false))
  throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
 // MapField applies the first body item onto the loaded record. If that item changes rcr_codice,
 // the check below rejects the call. Example: route 5 with a body carrying rcr_codice 6 gives 400.
 DbUtils.MapField(ref rcr, value.Data[0]);
 if (rcr.rcr_codice != codice)
  throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
 // After merging, the trimming and the registro rule match Put. A stored null filename, digest or
 // transaction id would reach Trim unchanged.
 rcr.rcr_registro = (rcr.rcr_registro ?? "").Trim();
 rcr.rcr_filename = rcr.rcr_filename.Trim();
 rcr.rcr_digest = rcr.rcr_digest.Trim();
 rcr.rcr_transaction_id = rcr.rcr_transaction_id.Trim();
 if (string.IsNullOrWhiteSpace(rcr.rcr_registro))
  throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Registro non indicato");
 object result = null;
 // The merged record is written back as a full update through the same SqlWrite overload as Put.
 DbUtils.SqlWrite(RegistroCronologicoDb.Write, DbMessage.DB_UPDATE, ref rcr, ref result, true);
 if (rspost.Data == null) rspost.Data = new List<RegistroCronologicoDb>();
 rspost.Data.Add(rcr);
 rspost.RecordsTotal++;
 return rspost;
}
catch (RsaException e)
{
 var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (OdbcException e)
{
 var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
 var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (HttpResponseException e)
{
 Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
 throw;
}
catch (Exception e)
{
 var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
}

// Cancella
[HttpDelete]
[Route("api/rentri/registro-cronologico/delete/{codice}")]
public void Delete(int codice)
{
// Delete returns no body. It checks that the record exists, giving 404 if not, and then calls
// SqlWrite with DB_DELETE and the last flag false.
try
{
 var rcr = new RegistroCronologicoDb();
 OdbcCommand cmd = null;
 if (!RegistroCronologicoDb.Search(ref cmd, codice, ref rcr, false))
  throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
 object result = null;
 DbUtils.SqlWrite(RegistroCronologicoDb.Write, DbMessage.DB_DELETE, ref rcr, ref result, false);
}
catch (RsaException e)
{
 RsaResponse json;
 // An RsaException carrying CancelErr is answered with 403 instead of 500, so the client can tell
 // it apart from other errors.
 if (e.ErrorCode == RsaException.CancelErr)
 {
  json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
  throw CreateHttpResponseException(HttpStatusCode.Forbidden, json);
 }
 json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (OdbcException e)
{
 var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
 var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
catch (HttpResponseException e)
{
 Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
 throw;
}
catch (Exception e)
{
 var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
 throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
}
}

        /// <summary>
        /// Builds, signs and records a register XML for one registro and one period, in three
        /// stages: remote reads, XML generation with signature, and a database insert.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/registro-cronologico/xml/{registro}/{start}/{stop}")]
        public async Task<FacileJson<RegistroCronologicoDb>> Xml(string registro, DateTime start, DateTime stop)
        {
         // RentriSetupCheck runs outside the try, so whatever it throws escapes the exception
         // mapping used by the rest of the method.
         DbUtils.RentriSetupCheck(Request);
         if (string.IsNullOrWhiteSpace(registro))
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
         // Start and stop must fall in the same year, because the Registrazioni element below
         // carries a single Anno taken from start.
         if (start.Year != stop.Year)
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Anno di inizio e fine devono essere uguali");
         
         try
         {
          // 1. Estrae i dati dal db, controlla il collegamento e calcola le date
          using (var connection = new OdbcConnection(DbUtils.GetConnectionString()))
          {
           connection.Open();
           var cmd = new OdbcCommand {Connection = connection};
           
           // Estrae i registri cronologici per sapere l'ultimo digest se disponibile
           var rcr_list=new List<RegistroCronologicoDb>();
           // Loads every earlier export for this registro in code order. The list serves both the
           // continuity check and the chain of previous references written into the new XML.
           cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.regcronologico WHERE rcr_registro = "+registro.Trim().SqlQuote(false, false, true)+" ORDER BY rcr_codice");
           var reader = cmd.ExecuteReader();
           while (reader.Read())
           {
            var item = new RegistroCronologicoDb();
            DbUtils.SqlRead(ref reader, ref item, RegistroCronologicoDb.GetJoinExcludeFields());
            rcr_list.Add(item);
           }
           reader.Close();
           
           // Verifica se la data inizio è consecutiva con l'ultimo registro presente
           var nextdate = true;
           // The new period must begin the day after the last stored stop date. For example, a
           // last stop of 31 March requires a start of 1 April. With no earlier row, or a last row
           // without a stop date, any start is accepted. A gap raises an RsaException, which
           // becomes a 500.
           if(rcr_list.Count>0 && rcr_list[rcr_list.Count-1].rcr_d_stop!=null) 
            nextdate = start.Date==((DateTime)rcr_list[rcr_list.Count-1].rcr_d_stop).Date.AddDays(1);
           if (!nextdate)
            throw new RsaException(RsaException.DateStartMsg, RsaException.DateStartErr);
           
           // Recupera il file di certificazione
           var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
           // The key type of the certificate decides the JWT algorithm: RSA keys use RS256, EC
           // keys use ES256, and any other key throws InvalidOperationException, reported as a
           // generic 500. The same choice later decides the XML signature method. The certificate
           // is loaded with EphemeralKeySet, so its private key is not persisted by the platform.
           string algo;
           switch (cert.PublicKey.Oid.FriendlyName)
           {
            case "RSA":
             algo = "RS256";
             break;
            case "ECC":
             algo = "ES256";
             break;
            default:
             throw new InvalidOperationException("Unsupported key algorithm");
           }
           
           // Crea la richiesta di lettura vidimazione
           var api = DbUtils.GetStartupOptions().RentriUrl+"/anagrafiche/v1.0/operatore/registri/"+registro.Trim()+"/xml";
           // Each request gets a fresh GUID as its jti claim.
           var jti = Guid.NewGuid().ToString();
           // The GET sends no body. This empty UTF-8 JSON content exists only to produce the
           // digest and the content-type that go into the signed headers.
           var content = new StringContent("",Encoding.UTF8,"application/json");
           var token_handler = new JsonWebTokenHandler();
           // The descriptor embeds the DER certificate as an x5c header, takes audience and issuer
           // from the startup options, and signs with the certificate's private key.
           var token_descriptor = new SecurityTokenDescriptor
           {
            AdditionalHeaderClaims = new Dictionary<string, object>
            {
            {"x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) }}
            },
            Audience=DbUtils.GetStartupOptions().RentriAud,
            Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
            Claims = new Dictionary<string, object> {{"jti", jti}},
            SigningCredentials = algo=="RS256" ? 
             new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo) : 
             new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo) 
           };
           // The first token, created before signed_headers is added, is the one sent as the
           // Bearer authorization.
           var id_auth = token_handler.CreateToken(token_descriptor);
           
           var signature = SHA256.Create();
           // The Digest value is "SHA-256=" followed by the Base64 SHA-256 of the body bytes. For
           // this empty body it is the hash of zero bytes.
           var digest = "SHA-256=" + Convert.ToBase64String(signature.ComputeHash(await content.ReadAsByteArrayAsync()));
           var signed_headers = new Dictionary<string, string>
           {
            {"digest",digest},{"content-type",content.Headers.ContentType?.ToString()}
           };
           ((IDictionary<string, object>)token_descriptor.Claims).Add("signed_headers",signed_headers);
           // The same descriptor is signed again after the signed_headers claim with digest and
           // content-type is added, giving the Agid-JWT-Signature value. Adding the claim before
           // the first CreateToken would put it into the Bearer token as well.
           var sing_head = token_handler.CreateToken(token_descriptor);
           // The headers are set on a new HttpClient. The content object is never attached to the
           // GET; it served only for hashing.
           var client = new HttpClient {
            DefaultRequestHeaders = {
             {"Authorization", "Bearer "+id_auth},
             {"Digest", digest},
             {"Agid-JWT-Signature", sing_head},
             {"Accept","application/json, application/problem+json"}
            }
           };
           var response = await client.GetAsync(api);
           // A non-success status is passed on with the remote status code and reason phrase. It
           // then passes through the HttpResponseException handler, which logs it.
           if (!response.IsSuccessStatusCode)
            throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
           var responseretval = await response.Content.ReadAsStringAsync();
           var rspobj = new JsonObject();
           // The reply is parsed with the Chilkat JsonObject. Only content is checked, and a blank
           // value raises an RsaException.
           if (!rspobj.Load(responseretval))
            throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
           var nome_file = rspobj.StringOf("nome_file").Trim();
           var mime = rspobj.StringOf("mime").Trim();
           var contenuto = rspobj.StringOf("content").Trim();
           if (string.IsNullOrWhiteSpace(contenuto))
            throw new RsaException(RsaException.ContenutoMsg, RsaException.ContenutoErr);
           
           // Salva i file decodificati in base64 in locale per eventuale invio in conservazione
           var upload_path = System.Reflection.Assembly.GetExecutingAssembly().Location;
           // The storage root is the folder of the executing assembly plus /Rentri, or the web
           // root when GetDirectoryName returns null. Each level is created if missing, ending in
           // Rentri/RegistriCronologiciXml/<registro>. Every file-based action repeats this
           // recipe.
           upload_path = Path.GetDirectoryName(upload_path);
           if (upload_path != null)
            upload_path = upload_path + "/Rentri";
           else
            upload_path = HostingEnvironment.MapPath("/") + "/Rentri";
           Directory.CreateDirectory(upload_path);
           upload_path += "/RegistriCronologiciXml";
           Directory.CreateDirectory(upload_path);
           upload_path = upload_path+"/"+registro.Trim();
           Directory.CreateDirectory(upload_path);
           var path_vidimazione = upload_path+"/vidimazione.xml";
           // The decoded vidimation is saved as vidimazione.xml and overwritten on each run for
           // the same registro. It is read back later and embedded in the signed register.
           File.WriteAllText(path_vidimazione, contenuto.FromBase64());
           
           // Crea la richiesta di esportazione registro
           jti = Guid.NewGuid().ToString();
           // The second request repeats the token and digest procedure with a new jti and a fresh
           // descriptor, since the earlier descriptor already carries signed_headers.
           content = new StringContent("",Encoding.UTF8,"application/json");
           token_handler = new JsonWebTokenHandler();
           token_descriptor = new SecurityTokenDescriptor
           {
            AdditionalHeaderClaims = new Dictionary<string, object>
            {
            {"x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) }}
            },
            Audience=DbUtils.GetStartupOptions().RentriAud,
            Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
            Claims = new Dictionary<string, object> {{"jti", jti}},
            SigningCredentials = algo=="RS256" ? 
             new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo) : 
             new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo) 
           };
           id_auth = token_handler.CreateToken(token_descriptor);
           
           signature = SHA256.Create();
           digest = "SHA-256=" + Convert.ToBase64String(signature.ComputeHash(await content.ReadAsByteArrayAsync()));
           signed_headers = new Dictionary<string, string>
           {
            {"digest",digest},{"content-type",content.Headers.ContentType?.ToString()}
           };
           ((IDictionary<string, object>)token_descriptor.Claims).Add("signed_headers",signed_headers);
           sing_head = token_handler.CreateToken(token_descriptor);
           // Movements are requested for the registration window from start to stop, given as
           // round-trip ISO 8601 strings escaped for the query string.
           api = $"{DbUtils.GetStartupOptions().RentriUrl}/dati-registri/v1.0/operatore/{registro.Trim()}/movimenti?data_registrazione_da={Uri.EscapeDataString(start.ToString("O"))}&data_registrazione_a={Uri.EscapeDataString(stop.ToString("O"))}";
           
           client = new HttpClient {
            DefaultRequestHeaders = {
             {"Authorization", "Bearer "+id_auth},
             {"Digest", digest},
             {"Agid-JWT-Signature", sing_head.ToString()},
             {"Accept","application/json, application/problem+json"}
            }
           };
           response = await client.GetAsync(api);
           if (!response.IsSuccessStatusCode)
            throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
           responseretval = await response.Content.ReadAsStringAsync();
           // The service replies with a bare JSON array. Wrapping it as {"data": ...} lets Chilkat
           // load it as an object and lets MovimentiResponse deserialize it through its data
           // property.
           responseretval = "{\"data\": " + responseretval + "}";
           var jsonObject = new JsonObject();
           if(!jsonObject.Load(responseretval))
            throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
           // The saved JSON is pretty-printed with CRLF line ends.
           jsonObject.EmitCompact = false;
           jsonObject.EmitCrLf = true;
           var path_json = upload_path+$"/{registro.Trim()}_{start:yyyyMMdd}_{stop:yyyyMMdd}.json";
           var movimenti = JsonSerializer.Deserialize<MovimentiResponse>(responseretval).data;
           // The movements are serialized again from MovimentiResponse and reloaded, so the saved
           // file holds the shape of that model rather than the raw reply.
           if (!jsonObject.Load(JsonSerializer.Serialize(new MovimentiResponse { data = movimenti })))
            throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
           // The JSON file is written before the empty check below. A period without movements
           // therefore still leaves its JSON file on disk.
           File.WriteAllText(path_json,jsonObject.Emit());
           
           // No movements gives 404. No XML is written and no row is inserted.
           if(movimenti.Count==0)
            throw CreateHttpResponseException(HttpStatusCode.NotFound, "Nessun Movimento nel periodo selezionato");
           
           // 2. Genera il file XML
           
           // Caricamento parametri / vidimazione
           var data_creazione = DateTime.Now;
           // The count and the range are computed separately. For example, progressivi 17, 18 and
           // 20 give NumeroRegistrazioni 3, ProgressivoDa 17 and ProgressivoA 20.
           var num_ele = movimenti.Count;
           var rif_reg_da = movimenti.Min(mov => mov.riferimenti.numero_registrazione.progressivo);
           var rif_reg_a = movimenti.Max(mov => mov.riferimenti.numero_registrazione.progressivo);
        
           var doc = new Xml();
           // The vidimation content is decoded again and parsed with Chilkat Xml. A parse failure
           // raises an RsaException.
           if (!doc.LoadXml(contenuto.FromBase64()))
            throw new RsaException(RsaException.XmlInvalidMsg, RsaException.XmlInvalidErr);
           // The request identifier becomes the Autore of every movement. The request date and the
           // DigestValue of the vidimation signature form the first previous reference. data_req
           // is a string, so the O format applied to it later copies the text unchanged.
           var aut_val = doc.GetChildContent("reg:IdentificativoRichiesta");
           var data_req = doc.GetChildContent("reg:DataRichiesta");
           var dig_val = doc.FindChild("ds:Signature|ds:SignedInfo|ds:Reference|ds:DigestValue").Content;
           
           // Creo il registro XML
           var newreg = new Xml();
           // The root declares the mov, ds, reg and xsi prefixes used by every element added
           // below.
           newreg.Tag = "reg:Registro";
           newreg.AddAttribute("xmlns:mov", "urn:it:rentri:movimenti:1.0");
           newreg.AddAttribute("xmlns:ds", "http://www.w3.org/2000/09/xmldsig#");
           newreg.AddAttribute("xmlns:reg", "urn:it:rentri:registri:1.0");
           newreg.AddAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
           // RiferimentiPrecedenti lists the vidimation first, then each earlier export in code
           // order with its stored digest and date. Every register therefore points back at all
           // registers produced before it.
           var refpre = newreg.NewChild("reg:RiferimentiPrecedenti", "");
           var ref1 = refpre.NewChild("reg:Ref", "");
           ref1.AddAttribute("DigestValue", dig_val);
           ref1.AddAttribute("DataCreazione", $"{data_req:O}");
           foreach (var rf in rcr_list)
           {
            var ref2 = refpre.NewChild("reg:Ref", "");
            ref2.AddAttribute("DigestValue", rf.rcr_digest);
            ref2.AddAttribute("DataCreazione", $"{rf.rcr_data:O}");
           }
           var regs = newreg.NewChild("reg:Registrazioni", "");
           // Anno is the start year padded to four digits. DataCreazione uses seven fractional
           // digits and no offset, unlike the O format used for the other dates.
           regs.AddAttribute("Anno", $"{start.Year:0000}");
           regs.AddAttribute("ProgressivoDa", $"{rif_reg_da}");
           regs.AddAttribute("ProgressivoA",$"{rif_reg_a}");
           regs.AddAttribute("NumeroRegistrazioni", $"{num_ele}"); // num_ele
           regs.AddAttribute("DataCreazione", $"{data_creazione:yyyy-MM-ddTHH:mm:ss.fffffff}"); // data_creazione
           for (var mov_idx = 0; mov_idx < movimenti.Count; mov_idx++)
           {
            Xml node;
            Xml rif;
            Xml ele;
            // A movement is written as AnnullamentoMovimento when it has no causale, has a
            // correction reference with non-zero anno and progressivo, and has annotations. That
            // element carries only author, timestamps, numbers and the correction reference. Every
            // other movement is written in full as Movimento.
            if(movimenti[mov_idx].riferimenti.causale_operazione==null && 
               movimenti[mov_idx].riferimenti.numero_registrazione_rettifica!=null &&
               movimenti[mov_idx].riferimenti.numero_registrazione_rettifica.anno!=0 &&
               movimenti[mov_idx].riferimenti.numero_registrazione_rettifica.progressivo!=0 &&
               !string.IsNullOrWhiteSpace(movimenti[mov_idx].annotazioni))
            {
             node = regs.NewChild("reg:AnnullamentoMovimento", "");
             node.NewChild2("mov:Autore", aut_val);
             node.NewChild2("mov:IdentificativoTemporale", $"{movimenti[mov_idx].riferimenti.data_creazione:O}");
             rif = node.NewChild("mov:Riferimenti", "");
             ele = rif.NewChild("mov:NumeroRegistrazione", "");
             ele.NewChild2("mov:Anno", $"{movimenti[mov_idx].riferimenti.numero_registrazione.anno}");
             ele.NewChild2("mov:Progressivo", $"{movimenti[mov_idx].riferimenti.numero_registrazione.progressivo}");
             rif.NewChild2("mov:DataOraRegistrazione", $"{movimenti[mov_idx].riferimenti.data_ora_registrazione:O}");
             // Inside this branch the condition already holds, so NumeroRegistrazioneRettifica is
             // always emitted here.
             if (movimenti[mov_idx].riferimenti.numero_registrazione_rettifica!=null && 
                 movimenti[mov_idx].riferimenti.numero_registrazione_rettifica.anno!=0 &&
                 movimenti[mov_idx].riferimenti.numero_registrazione_rettifica.progressivo!=0)
             {
              ele = rif.NewChild("mov:NumeroRegistrazioneRettifica", "");
              ele.NewChild2("mov:Anno", $"{movimenti[mov_idx].riferimenti.numero_registrazione_rettifica.anno}");
              ele.NewChild2("mov:Progressivo", $"{movimenti[mov_idx].riferimenti.numero_registrazione_rettifica.progressivo}");
             }
            }
            else
            {
             // Children are appended in a fixed order: Riferimenti, Rifiuto, Materiali,
             // IntegrazioneFir, Esito, Produttore, Trasportatore, Destinatario, Intermediario and
             // Annotazioni. Optional parts are skipped when null or blank, and reordering these
             // blocks changes the document produced.
             node = regs.NewChild("reg:Movimento", "");
             node.NewChild2("mov:Autore", aut_val);
             node.NewChild2("mov:IdentificativoTemporale", $"{movimenti[mov_idx].riferimenti.data_creazione:O}");
             rif = node.NewChild("mov:Riferimenti", "");
             ele = rif.NewChild("mov:NumeroRegistrazione", "");
             ele.NewChild2("mov:Anno", $"{movimenti[mov_idx].riferimenti.numero_registrazione.anno}");
             ele.NewChild2("mov:Progressivo", $"{movimenti[mov_idx].riferimenti.numero_registrazione.progressivo}");
             rif.NewChild2("mov:DataOraRegistrazione", $"{movimenti[mov_idx].riferimenti.data_ora_registrazione:O}");
             if (movimenti[mov_idx].riferimenti.numero_registrazione_rettifica!=null &&
                 movimenti[mov_idx].riferimenti.numero_registrazione_rettifica.anno!=0 &&
                 movimenti[mov_idx].riferimenti.numero_registrazione_rettifica.progressivo!=0)
             {
              ele = rif.NewChild("mov:NumeroRegistrazioneRettifica", "");
              ele.NewChild2("mov:Anno", $"{movimenti[mov_idx].riferimenti.numero_registrazione_rettifica.anno}");
              ele.NewChild2("mov:Progressivo", $"{movimenti[mov_idx].riferimenti.numero_registrazione_rettifica.progressivo}");
             }
             // CausaleOperazione, StoccaggioIstantaneo and RiferimentoOperazione are optional.
             // Each referenced movement adds one IdentificativoMovimento with its anno and
             // progressivo.
             if (!string.IsNullOrWhiteSpace(movimenti[mov_idx].riferimenti.causale_operazione))
              rif.NewChild2("mov:CausaleOperazione", movimenti[mov_idx].riferimenti.causale_operazione);
             if (movimenti[mov_idx].riferimenti.stoccaggio_istantaneo!=null)
              rif.NewChild2("mov:StoccaggioIstantaneo", $"{movimenti[mov_idx].riferimenti.stoccaggio_istantaneo:O}");
             if (movimenti[mov_idx].riferimenti.riferimento_operazione!=null && 
                 movimenti[mov_idx].riferimenti.riferimento_operazione.Count>0)
             {
              ele = rif.NewChild("mov:RiferimentoOperazione", "");
              foreach (var op in movimenti[mov_idx].riferimenti.riferimento_operazione)
              {
               var id = ele.NewChild("mov:IdentificativoMovimento", "");
               id.NewChild("mov:Anno", $"{op.anno}");
               id.NewChild("mov:Progressivo", $"{op.progressivo}");
              }
             }
             // The waste block is written only when the waste object and its EER code are both
             // present.
             if (movimenti[mov_idx].rifiuto!=null && movimenti[mov_idx].rifiuto.codice_eer!=null)
             {
              rif = node.NewChild("mov:Rifiuto", "");
              rif.NewChild2("mov:CodiceEer", movimenti[mov_idx].rifiuto.codice_eer);
              // DescrizioneEer is added only for EER codes ending in "99" that also have a
              // non-blank description.
              if (movimenti[mov_idx].rifiuto.codice_eer.EndsWith("99") && 
                 !string.IsNullOrWhiteSpace(movimenti[mov_idx].rifiuto.descrizione_eer))
               rif.NewChild2("mov:DescrizioneEer", movimenti[mov_idx].rifiuto.descrizione_eer);
              if (!string.IsNullOrWhiteSpace(movimenti[mov_idx].rifiuto.provenienza))
               rif.NewChild2("mov:Provenienza", movimenti[mov_idx].rifiuto.provenienza);
              if (movimenti[mov_idx].rifiuto.caratteristiche_pericolo!=null && 
                 movimenti[mov_idx].rifiuto.caratteristiche_pericolo.Count>0)
              {
               ele = rif.NewChild("mov:CaratteristichePericolo", "");
               foreach (var car in movimenti[mov_idx].rifiuto.caratteristiche_pericolo)
               {
                ele.NewChild2("mov:CaratteristicaPericolo", car);
               }
              }
              // StatoFisico and Quantita are always written inside Rifiuto. Quantities print with
              // up to four decimals and no trailing zeros, so 12.50 gives 12.5, and the decimal
              // separator follows the current culture.
              rif.NewChild2("mov:StatoFisico", movimenti[mov_idx].rifiuto.stato_fisico);
              ele = rif.NewChild("mov:Quantita", "");
              ele.NewChild2("mov:Valore", $"{movimenti[mov_idx].rifiuto.quantita.valore:0.####}");
              ele.NewChild2("mov:UnitaMisura", movimenti[mov_idx].rifiuto.quantita.unita_misura);
              if (!string.IsNullOrWhiteSpace(movimenti[mov_idx].rifiuto.destinato_attivita))
               rif.NewChild2("mov:DestinatoAttivita", movimenti[mov_idx].rifiuto.destinato_attivita);
              if (movimenti[mov_idx].rifiuto.categorie_aee != null && movimenti[mov_idx].rifiuto.categorie_aee.Count>0)
              {
               ele = rif.NewChild("mov:CategorieAee", "");
               foreach (var cat in movimenti[mov_idx].rifiuto.categorie_aee)
               {
                ele.NewChild2("mov:CategoriaAee", cat);
               }
              }
              // VeicoloFuoriUso appears only when the flag is true. It is never written as false.
              if (movimenti[mov_idx].rifiuto.veicolo_fuori_uso)
               rif.NewChild2("mov:VeicoloFuoriUso", "true");
              if (movimenti[mov_idx].rifiuto.veicolo_fuori_uso_reg_pubblica_sicurezza != null)
              {
               ele = rif.NewChild("mov:VeicoloFuoriUsoRegPubblicaSicurezza", "");
               ele.NewChild2("mov:Numero", movimenti[mov_idx].rifiuto.veicolo_fuori_uso_reg_pubblica_sicurezza.numero);
               if (movimenti[mov_idx].rifiuto.veicolo_fuori_uso_reg_pubblica_sicurezza.data!=null)
                ele.NewChild2("mov:Data", $"{movimenti[mov_idx].rifiuto.veicolo_fuori_uso_reg_pubblica_sicurezza.data:O}");
              }
             }
             // The materials block mirrors the waste quantity formatting. Its description is
             // optional.
             if (movimenti[mov_idx].materiali != null)
             {
              rif = node.NewChild("mov:Materiali", "");
              rif.NewChild2("mov:Materiale", movimenti[mov_idx].materiali.materiale);
              if (!string.IsNullOrWhiteSpace(movimenti[mov_idx].materiali.descrizione_materiale))
               rif.NewChild2("mov:DescrizioneMateriale", movimenti[mov_idx].materiali.descrizione_materiale);
              ele = rif.NewChild("mov:Quantita", "");
              ele.NewChild2("mov:Valore", $"{movimenti[mov_idx].materiali.quantita.valore:0.####}");
              ele.NewChild2("mov:UnitaMisura", movimenti[mov_idx].materiali.quantita.unita_misura);
             }
             // TipoTrasportoTransfrontaliero can only appear together with
             // TrasportoTransfrontaliero set to true.
             if (movimenti[mov_idx].integrazione_fir!=null)
             {
              rif = node.NewChild("mov:IntegrazioneFir", "");
              rif.NewChild2("mov:NumeroFir", movimenti[mov_idx].integrazione_fir.numero_fir);
              if (movimenti[mov_idx].integrazione_fir.trasporto_transfrontaliero) {
               rif.NewChild2("mov:TrasportoTransfrontaliero", "true");
               if (!string.IsNullOrWhiteSpace(movimenti[mov_idx].integrazione_fir.tipo_trasporto_transfrontaliero))
                rif.NewChild2("mov:TipoTrasportoTransfrontaliero", movimenti[mov_idx].integrazione_fir.tipo_trasporto_transfrontaliero);
              }
              if (movimenti[mov_idx].integrazione_fir.data_inizio_trasporto!=null)
               rif.NewChild2("mov:DataInizioTrasporto", $"{movimenti[mov_idx].integrazione_fir.data_inizio_trasporto:O}");
             }
             if (movimenti[mov_idx].esito!=null)
             {
              var esi = node.NewChild("mov:Esito", "");
              if (movimenti[mov_idx].esito.data_fine_trasporto!=null)
               esi.NewChild2("mov:DataFineTrasporto", $"{movimenti[mov_idx].esito.data_fine_trasporto:O}");
              // When an Esito exists, PesoVerificatoDestino is always written, with the same
              // four-decimal format.
              esi.NewChild("mov:PesoVerificatoDestino", $"{movimenti[mov_idx].esito.peso_verificato_destino:0.####}");
              if (movimenti[mov_idx].esito.respingimento!=null)
              {
               ele = esi.NewChild("mov:Respingimento", "");
               ele.NewChild2("mov:Tipo", movimenti[mov_idx].esito.respingimento.tipo);
               // A rejected quantity of 0 is left out of Respingimento.
               if (movimenti[mov_idx].esito.respingimento.quantita.valore!=0)
                ele.NewChild2("mov:Quantita", $"{movimenti[mov_idx].esito.respingimento.quantita.valore:0.####}");
               if (!string.IsNullOrWhiteSpace(movimenti[mov_idx].esito.respingimento.causale))
                ele.NewChild2("mov:Causale", movimenti[mov_idx].esito.respingimento.causale);
               if (!string.IsNullOrWhiteSpace(movimenti[mov_idx].esito.respingimento.causale_altro))
                ele.NewChild2("mov:CausaleAltro", movimenti[mov_idx].esito.respingimento.causale_altro);
              }
             }
             if (movimenti[mov_idx].produttore!=null)
             {
              var prod = node.NewChild("mov:Produttore", "");
              prod.NewChild2("mov:Denominazione", movimenti[mov_idx].produttore.denominazione);
              prod.NewChild2("mov:CodiceFiscale", movimenti[mov_idx].produttore.codice_fiscale);
              var ind = prod.NewChild("mov:Indirizzo", "");
              // The address type follows the city's nazione_id. A blank or missing value gives
              // IndirizzoItaliano with ComuneId; otherwise IndirizzoEstero with NazioneId and
              // NomeCitta is used. The xsi:type attribute is set even when indirizzo itself is
              // null.
              var ind_type = string.IsNullOrWhiteSpace(movimenti[mov_idx].produttore.indirizzo?.citta?.nazione_id) ? "IndirizzoItaliano" : "IndirizzoEstero";
              ind.AddAttribute("xsi:type", $"mov:{ind_type}");
              if (movimenti[mov_idx].produttore.indirizzo!=null)
              {
               ind.NewChild2("mov:Indirizzo", movimenti[mov_idx].produttore.indirizzo.indirizzo);
               ind.NewChild2("mov:Cap", movimenti[mov_idx].produttore.indirizzo.cap);
               var citta = ind.NewChild("mov:Citta", ""); 
               if (!string.IsNullOrWhiteSpace(movimenti[mov_idx].produttore.indirizzo.citta.nazione_id))
               {
                citta.AddAttribute("NazioneId", movimenti[mov_idx].produttore.indirizzo.citta.nazione_id);
                citta.AddAttribute("NomeCitta", movimenti[mov_idx].produttore.indirizzo.citta.nome_citta);
               }
               else
               {
                citta.AddAttribute("ComuneId", movimenti[mov_idx].produttore.indirizzo.citta.comune_id);
               }
              }
             }
             // Carrier and recipient write their optional registration or authorisation number
             // only when it is non-blank.
             if (movimenti[mov_idx].trasportatore!=null)
             {
              var tras = node.NewChild("mov:Trasportatore", "");
              tras.NewChild2("mov:Denominazione", movimenti[mov_idx].trasportatore.denominazione);
              tras.NewChild2("mov:CodiceFiscale", movimenti[mov_idx].trasportatore.codice_fiscale);
              if(!string.IsNullOrWhiteSpace(movimenti[mov_idx].trasportatore.num_iscrizione_albo))
               tras.NewChild2("mov:NumIscrizioneAlbo", movimenti[mov_idx].trasportatore.num_iscrizione_albo);
             }
             if (movimenti[mov_idx].destinatario!=null)
             {
              var dest = node.NewChild("mov:Destinatario", "");
              dest.NewChild2("mov:Denominazione", movimenti[mov_idx].destinatario.denominazione);
              dest.NewChild2("mov:CodiceFiscale", movimenti[mov_idx].destinatario.codice_fiscale);
              if(!string.IsNullOrWhiteSpace(movimenti[mov_idx].destinatario.num_autorizzazione))
               dest.NewChild2("mov:NumAutorizzazione", movimenti[mov_idx].destinatario.num_autorizzazione);
             }

             // Each intermediary becomes its own Intermediario element directly under the
             // movement.
             if (movimenti[mov_idx].intermediari != null && movimenti[mov_idx].intermediari.Count>0)
             {
              foreach (var it in movimenti[mov_idx].intermediari)
              {
               var intr = node.NewChild("mov:Intermediario", "");
               intr.NewChild2("mov:Denominazione", it.denominazione);
               intr.NewChild2("mov:CodiceFiscale", it.codice_fiscale);
               if (!string.IsNullOrWhiteSpace(it.num_iscrizione_albo))
                intr.NewChild2("mov:NumIscrizioneAlbo", it.num_iscrizione_albo);
              }
             }
             if (!string.IsNullOrWhiteSpace(movimenti[mov_idx].annotazioni))
              node.NewChild2("mov:Annotazioni", movimenti[mov_idx].annotazioni);
            }
           }
           // The file name encodes registro and period. valida-xml, Download and Conservazione
           // rebuild it from dates, so the yyyyMMdd pattern must stay in step across them.
           var filename = $"registro_{registro.Trim()}_{start:yyyyMMdd}_{stop:yyyyMMdd}.xml";
           var file_path = upload_path+"/"+filename;
           // The unsigned XML is saved first and then reloaded with System.Xml for signing.
           newreg.SaveXml(file_path);
           
           // Ridefinisco l'algoritmo di firma per usare sha256
           CryptoConfig.AddAlgorithm(
            typeof(EcDsa256SignatureDescription),
            "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256"
           );
           // Aggiunta certificato xml vidimazione
           var file_vidimazione = new XmlDocument{PreserveWhitespace = true};
           // Registering the ecdsa-sha256 URI with CryptoConfig lets SignedXml resolve
           // EcDsa256SignatureDescription for EC keys. The registration is process-wide and is
           // repeated on every call. Whitespace is preserved on load so that the embedded
           // vidimation keeps its exact text.
           file_vidimazione.LoadXml(File.ReadAllText(path_vidimazione));
           var xml_reg = new XmlDocument{PreserveWhitespace = true};
           xml_reg.Load(file_path);
           // The vidimation root is imported and prepended as the first child of reg:Registro. It
           // then sits before RiferimentiPrecedenti and is covered by the signature computed next.
           xml_reg.DocumentElement?.PrependChild(xml_reg.ImportNode(file_vidimazione.DocumentElement, true));
           // Firma le parti
           var signed_xml = new SignedXml(xml_reg);
           // Key and SignatureMethod follow the algorithm chosen from the certificate: RSA-SHA256,
           // or the ECDSA-SHA256 URI registered above.
           signed_xml.SigningKey = algo=="RS256" ? (AsymmetricAlgorithm)cert.GetRSAPrivateKey() : cert.GetECDsaPrivateKey();
           signed_xml.SignedInfo.SignatureMethod = algo=="RS256" ? SignedXml.XmlDsigRSASHA256Url : "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
           // A Reference with an empty Uri and the enveloped transform signs the whole document
           // except the Signature element, which is appended afterwards.
           var reference = new Reference();
           reference.Uri = "";
           reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
           signed_xml.AddReference(reference);
           signed_xml.ComputeSignature();
           // KeyInfo is added after ComputeSignature and is not referenced from SignedInfo. It
           // still appears in GetXml's output, but it is not covered by the signature.
           signed_xml.KeyInfo.AddClause(new KeyInfoX509Data(cert.RawData));
           var signature_xml = signed_xml.GetXml();
           // The Base64 digest of the document reference is stored as rcr_digest. The next export
           // of this registro lists it in RiferimentiPrecedenti.
           digest = Convert.ToBase64String(((Reference)signed_xml.SignedInfo.References[0]).DigestValue);
           xml_reg.DocumentElement?.AppendChild(xml_reg.ImportNode(signature_xml, true));
           // The signed XML replaces the unsigned file at the same path.
           File.WriteAllText(file_path,xml_reg.OuterXml);

           // Salvo i dati nella tabella regcronologici
           var rcr = new RegistroCronologicoDb();
           rcr.rcr_data = data_creazione;
           rcr.rcr_registro = registro.Trim();
           // The command is reused, so its parameters are cleared. The new code is the maximum
           // plus one, read just before the insert.
           cmd.Parameters.Clear();
           cmd.CommandText=DbUtils.QueryAdapt("SELECT COALESCE(MAX(rcr_codice),0) AS codice FROM admin.regcronologico");
           reader = cmd.ExecuteReader();
           while (reader.Read())
            rcr.rcr_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"));
           reader.Close();
           rcr.rcr_d_start = start;
           rcr.rcr_d_stop = stop;
           rcr.rcr_n_start = rif_reg_da;
           rcr.rcr_n_stop = rif_reg_a;
           rcr.rcr_n_totali = num_ele;
           rcr.rcr_filename = filename;
           rcr.rcr_stato = 0; // SALVATO
           rcr.rcr_digest = digest;
           object result = null;
           // The row stores period, number range, count, file name, digest and state 0. Its
           // rcr_d_stop is what the next call's continuity check compares against.
           DbUtils.SqlWrite(ref cmd, RegistroCronologicoDb.Write, DbMessage.DB_INSERT, ref rcr, ref result, false);
           
           // Chiude la connessione e restituisce il risultato
           connection.Close();
           var json = new FacileJson<RegistroCronologicoDb>();
           if (json.Data == null) json.Data = new List<RegistroCronologicoDb>();
           json.Data.Add(rcr);
           json.RecordsTotal = 1;
           return json;
          }
         }
         catch (RsaException e)
         {
          var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (OdbcException e)
         {
          var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
          var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (CryptographicException)
         {
          throw;
         }
         catch (System.Web.HttpException )
         {
          throw;
         }
         catch (HttpResponseException e)
         {
          Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
          throw;
         }
         catch (Exception e)
         {
          var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
        }

        [HttpPost]
        [Route("api/rentri/registro-cronologico/valida-xml/{registro}/{codice}")]
        public async Task<FacileJson<RegistroCronologicoDb>> Post(string registro, int codice)
        {
         // Submits a stored register XML for validation and records the transaction id returned by
         // the service.
         if (string.IsNullOrWhiteSpace(registro))
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Registro non valido");
         if (codice<=0)
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice non valido");
         try
         {
          // 1. Estrae i dati dal db
          var rcr = new RegistroCronologicoDb();
          OdbcCommand cmd = null;
          // The result of Search is not checked here; the existence check on the XML file is what
          // stops the call. The folder uses registro from the route, so it must match the record's
          // registro.
          RegistroCronologicoDb.Search(ref cmd, codice, ref rcr, true);

          // Recupera il percorso dove sono salvati i dati
          var upload_path = System.Reflection.Assembly.GetExecutingAssembly().Location;
          upload_path = Path.GetDirectoryName(upload_path);
          if (upload_path != null)
           upload_path = upload_path + "/Rentri";
          else
           upload_path = HostingEnvironment.MapPath("/") + "/Rentri";
          Directory.CreateDirectory(upload_path);
          upload_path += "/RegistriCronologiciXml";
          Directory.CreateDirectory(upload_path);
          upload_path = upload_path+"/"+registro.Trim();
          Directory.CreateDirectory(upload_path);

          // Controlla se il file esiste
          var filename = $"registro_{registro.Trim()}_{rcr.rcr_d_start:yyyyMMdd}_{rcr.rcr_d_stop:yyyyMMdd}.xml";
          var file_path = upload_path+"/"+filename;
          if (!File.Exists(file_path))
           throw CreateHttpResponseException(HttpStatusCode.BadRequest, "File del registro non trovato!");
          // The whole signed XML is read as text and Base64-encoded into the request body.
          var file_content = File.ReadAllText(file_path).ToBase64();
          
          // Crea la richiesta REST
          var body = JsonSerializer.Serialize(new Dictionary<string, object>
          {
           {"nome_file", "test.xml"},
           {"file_content",file_content},
           {"mime","text/xml"}
          });
          // The body is JSON with the fixed name test.xml, the Base64 file and the mime text/xml.
          // Unlike the GET requests, the digest below covers this real body, and the same content
          // object is then posted.
          var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
          string algo;
          switch (cert.PublicKey.Oid.FriendlyName)
          {
           case "RSA":
            algo = "RS256";
            break;
           case "ECC":
            algo = "ES256";
            break;
           default:
            throw new InvalidOperationException("Unsupported key algorithm");
          }
          // registro is placed in the URL untrimmed, while the folder path above uses the trimmed
          // value.
          var api = DbUtils.GetStartupOptions().RentriUrl+"/dati-registri/v1.0/operatore/"+registro+"/valida";
          var jti = Guid.NewGuid().ToString();
          var content = new StringContent(body,Encoding.UTF8,"application/json");
          var token_handler = new JsonWebTokenHandler();
          var token_descriptor = new SecurityTokenDescriptor
          {
           AdditionalHeaderClaims = new Dictionary<string, object>
           {
            {"x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) }}
           },
           Audience=DbUtils.GetStartupOptions().RentriAud,
           Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
           Claims = new Dictionary<string, object> {{"jti", jti}},
           SigningCredentials = algo=="RS256" ? 
            new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo) : 
            new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo) 
          };
          var id_auth = token_handler.CreateToken(token_descriptor);
          var signature = SHA256.Create();
          var digest = "SHA-256=" + Convert.ToBase64String(signature.ComputeHash(await content.ReadAsByteArrayAsync()));
          var signed_headers = new Dictionary<string, string>
          {
           {"digest",digest},{"content-type",content.Headers.ContentType?.ToString()}
          };
          ((IDictionary<string, object>)token_descriptor.Claims).Add("signed_headers",signed_headers);
          var sing_head = token_handler.CreateToken(token_descriptor);
          // Headers are added one at a time. Content-Type travels on the content itself and
          // matches the value placed in signed_headers.
          var client = new HttpClient();
          client.DefaultRequestHeaders.Add("Authorization", "Bearer "+id_auth);
          client.DefaultRequestHeaders.Add("Digest", digest);
          client.DefaultRequestHeaders.Add("Agid-JWT-Signature", sing_head.ToString());
          client.DefaultRequestHeaders.Add("Accept","application/json, application/problem+json");
          var response = await client.PostAsync(api, content);
          if (!response.IsSuccessStatusCode)
           throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
          var responseretval = await response.Content.ReadAsStringAsync();
          var obj = new JsonObject();
          if(!obj.Load(responseretval))
           throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
          
          // Aggiorna lo stato nel db
          var json = new FacileJson<RegistroCronologicoDb>();
          // After a successful submission the state becomes 1 and the transazione_id from the
          // reply is kept. The esito action needs that id to fetch the outcome.
          rcr.rcr_stato = 1;
          rcr.rcr_transaction_id = obj.StringOf("transazione_id");
          object result = null;
          DbUtils.SqlWrite(RegistroCronologicoDb.Write, DbMessage.DB_UPDATE, ref rcr, ref result, true);
          if (json.Data == null) json.Data = new List<RegistroCronologicoDb>();
          json.Data.Add(rcr);
          json.RecordsTotal = 1;
          return json;
         }
         catch (RsaException e)
         {
          var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (OdbcException e)
         {
          var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
          var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (HttpResponseException e)
         {
          Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
          throw;
         }
         catch (Exception e)
         {
          var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
        }

        [HttpGet]
        [Route("api/rentri/registro-cronologico/esito/{codice}/{transactionid}")]
        public async Task<FacileJson<RegistroCronologicoDb>> Get(int codice, string transactionid)
        {
         try
         {
          // Unlike valida-xml, these input checks run inside the try, so their 400 responses also
          // pass through the logging handler.
          if (string.IsNullOrWhiteSpace(transactionid))
           throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
          if (codice<=0)
           throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice non valido");
          var rcr = new RegistroCronologicoDb();
          OdbcCommand cmd = null;
          // The result of Search is not checked. The record supplies the registro and the dates
          // used for the receipt path below.
          RegistroCronologicoDb.Search(ref cmd, codice, ref rcr, true);

          
          var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
          string algo;
          switch (cert.PublicKey.Oid.FriendlyName)
          {
           case "RSA":
            algo = "RS256";
            break;
           case "ECC":
            algo = "ES256";
            break;
           default:
            throw new InvalidOperationException("Unsupported key algorithm");
          }
          // The result URL uses the transaction id from the route, not the one stored on the
          // record.
          var api = DbUtils.GetStartupOptions().RentriUrl+"/dati-registri/v1.0/"+transactionid+"/result";
          var jti = Guid.NewGuid().ToString();
          var content = new StringContent("",Encoding.UTF8,"application/json");
          var token_handler = new JsonWebTokenHandler();
          var token_descriptor = new SecurityTokenDescriptor
          {
           AdditionalHeaderClaims = new Dictionary<string, object>
           {
            {"x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) }}
           },
           Audience=DbUtils.GetStartupOptions().RentriAud,
           Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
           Claims = new Dictionary<string, object> {{"jti", jti}},
           SigningCredentials = algo=="RS256" ? 
            new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), algo) : 
            new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), algo) 
          };
          var id_auth = token_handler.CreateToken(token_descriptor);
          
          var signature = SHA256.Create();
          var digest = "SHA-256=" + Convert.ToBase64String(signature.ComputeHash(await content.ReadAsByteArrayAsync()));
          var signed_headers = new Dictionary<string, string>
          {
           {"digest",digest},{"content-type",content.Headers.ContentType?.ToString()}
          };
          ((IDictionary<string, object>)token_descriptor.Claims).Add("signed_headers",signed_headers);
          var sing_head = token_handler.CreateToken(token_descriptor);
          var client = new HttpClient {
           DefaultRequestHeaders = {
            {"Authorization", "Bearer "+id_auth},
            {"Digest", digest},
            {"Agid-JWT-Signature", sing_head.ToString()},
            {"Accept","application/json, application/problem+json"}
           }
          };
          var response = await client.GetAsync(api);
          if (!response.IsSuccessStatusCode)
           throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
          var responseretval = await response.Content.ReadAsStringAsync();
          var jsonObject = new JsonObject();
          if(!jsonObject.Load(responseretval))
           throw new RsaException(RsaException.ConversioneJsonMsg, RsaException.ConversioneJsonErr);
          jsonObject.EmitCompact = false;
          jsonObject.EmitCrLf = true;
          
          // Recupero il path
          var upload_path = System.Reflection.Assembly.GetExecutingAssembly().Location;
          upload_path = Path.GetDirectoryName(upload_path);
          if (upload_path != null)
           upload_path = upload_path + "/Rentri";
          else
           upload_path = HostingEnvironment.MapPath("/") + "/Rentri";
          Directory.CreateDirectory(upload_path);
          upload_path += "/RegistriCronologiciXml";
          Directory.CreateDirectory(upload_path);
          upload_path = upload_path+"/"+rcr.rcr_registro.Trim();
          // The receipt name uses rcr_registro untrimmed, while the folder uses the trimmed value.
          // Ricevuta rebuilds the same name to read the receipt back.
          Directory.CreateDirectory(upload_path);
          
          // Scrive la ricevuta di avvenuta validazione
          File.WriteAllText($"{upload_path}/ricevuta_esito_{rcr.rcr_registro}_{rcr.rcr_d_start:yyyyMMdd}_{rcr.rcr_d_stop:yyyyMMdd}.json",jsonObject.Emit());
          
          // Aggiorna il db
          var validazioni = JsonSerializer.Deserialize<XmlCheckResult>(jsonObject.Emit()).Validazione;
          // The pretty-printed reply is deserialized into XmlCheckResult. Any entry of type
          // "Avvertimento" sets state 3; otherwise the state is 2. For example, one Avvertimento
          // among three entries gives 3.
          if (validazioni.Any(val=>val.Tipo=="Avvertimento"))
           rcr.rcr_stato = 3; // VALIDATO CON ERRORI
          else
           rcr.rcr_stato = 2; // VALIDATO
          object result = null;
          // The new state is written through the overload that takes no command, since this method
          // opens no connection.
          DbUtils.SqlWrite(RegistroCronologicoDb.Write, DbMessage.DB_UPDATE, ref rcr, ref result, true);
          
          // Restituisce il risultato
          var json = new FacileJson<RegistroCronologicoDb>();
          if (json.Data == null) json.Data = new List<RegistroCronologicoDb>();
          json.Data.Add(rcr);
          json.RecordsTotal = 1;
          return json;
         }
         catch (RsaException e)
         {
          var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (OdbcException e)
         {
          var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
          var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (HttpResponseException e)
         {
          Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
          throw;
         }
         catch (Exception e)
         {
          var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
        }
        
        [HttpGet]
        [Route("api/rentri/registro-cronologico/ricevuta/{codice}")]
        public FacileJson<string> Ricevuta(int codice)
        {
         try
         {
          // Returns the validation receipt saved by the esito action without calling any remote
          // service.
          if (codice<=0)
           throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice non valido");
          
          // Estrae le info del registro dalla tabella
          var rcr = new RegistroCronologicoDb();
          OdbcCommand cmd = null;
          RegistroCronologicoDb.Search(ref cmd, codice, ref rcr, true);
          // A code of 0 or less after Search is treated as not found and gives 400.
          if(rcr.rcr_codice<=0)
           throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Registro Cronologico non presente negli archivi");
          
          // Recupero il path
          var upload_path = System.Reflection.Assembly.GetExecutingAssembly().Location;
          upload_path = Path.GetDirectoryName(upload_path);
          if (upload_path != null)
           upload_path = upload_path + "/Rentri";
          else
           upload_path = HostingEnvironment.MapPath("/") + "/Rentri";
          Directory.CreateDirectory(upload_path);
          upload_path += "/RegistriCronologiciXml";
          Directory.CreateDirectory(upload_path);
          upload_path = upload_path+"/"+rcr.rcr_registro.Trim();
          Directory.CreateDirectory(upload_path);
          
          // Recupero la risposta del validatore se presente
          var path_ricevuta = $"{upload_path}/ricevuta_esito_{rcr.rcr_registro}_{rcr.rcr_d_start:yyyyMMdd}_{rcr.rcr_d_stop:yyyyMMdd}.json";
          // A missing receipt gives 400. Otherwise the raw JSON text is returned as the only
          // string in Data.
          if (!File.Exists(path_ricevuta))
           throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ricevuta non presente!");
          var risposta_validatore = File.ReadAllText(path_ricevuta);
          
          // Restituisce il risultato
          var json = new FacileJson<string>();
          if (json.Data == null) json.Data = new List<string>();
          json.Data.Add(risposta_validatore);
          json.RecordsTotal = 1;
          return json;
         }
         catch (RsaException e)
         {
          var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (OdbcException e)
         {
          var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
          var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (HttpResponseException e)
         {
          Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
          throw;
         }
         catch (Exception e)
         {
          var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
        }
        
        [HttpGet]
        [Route("api/rentri/registro-cronologico/download/{registro}/{start}/{stop}")]
        public FacileJson<Reports> Download(string registro, DateTime start, DateTime stop)
        {
         try
         {
          // Works from disk only. The file name is rebuilt from the route values, so start and
          // stop must be the same days used when the register was generated.
          if (string.IsNullOrWhiteSpace(registro))
           throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
          if (start.Year != stop.Year)
           throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Anno di inizio e fine devono essere uguali"); 
          var upload_path = System.Reflection.Assembly.GetExecutingAssembly().Location;
          upload_path = Path.GetDirectoryName(upload_path);
          if (upload_path != null)
           upload_path = upload_path + "/Rentri";
          else
           upload_path = HostingEnvironment.MapPath("/") + "/Rentri";
          Directory.CreateDirectory(upload_path);
          upload_path += "/RegistriCronologiciXml";
          Directory.CreateDirectory(upload_path);
          upload_path = upload_path+"/"+registro.Trim();
          Directory.CreateDirectory(upload_path);
          
          var filename = $"registro_{registro.Trim()}_{start:yyyyMMdd}_{stop:yyyyMMdd}.xml";
          var file_path = upload_path+"/"+filename;
          if (!File.Exists(file_path))
           throw CreateHttpResponseException(HttpStatusCode.BadRequest, "File del registro non trovato!");
          // The file text is Base64-encoded and returned as a Reports item together with its file
          // name.
          var file_content = File.ReadAllText(file_path).ToBase64();
          var rep = new Reports {
           rep_name = filename,
           rep_data = file_content
          };
         
          var json = new FacileJson<Reports>();
          if (json.Data == null) json.Data = new List<Reports>();
          json.Data.Add(rep);
          json.RecordsTotal = 1;
          return json;
         }
         catch (RsaException e)
         {
          var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (OdbcException e)
         {
          var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
          var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (HttpResponseException e)
         {
          Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
          throw;
         }
         catch (Exception e)
         {
          var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
        }
        
        [HttpPost]
        [Route("api/rentri/registro-cronologico/conservazione-xml/{registro}/{codice}")]
        [Route("api/rentri/registro-cronologico/conservazione-xml/{registro}/{codice}/{force}")]
        public FacileJson<RegistroCronologicoDb> Conservazione(string registro, int codice, bool force=false)
        {
         // Packs the index CSV and the signed XML into a zip, uploads it by FTP and marks the
         // record IN_CONSERVAZIONE.
         if (string.IsNullOrWhiteSpace(registro))
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Registro non valido");
         if (codice<=0)
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice non valido");
         try
         {
          using (var connection = new OdbcConnection(DbUtils.GetConnectionString()))
          {
           connection.Open();
           var cmd = new OdbcCommand {Connection = connection};
           
           // 1. Estrae il registro
           var rcr = new RegistroCronologicoDb();
           // Search reuses the command of this connection, and its result is not checked. The
           // stored dates build the XML name.
           RegistroCronologicoDb.Search(ref cmd, codice, ref rcr, true);
           var upload_path = System.Reflection.Assembly.GetExecutingAssembly().Location;
           upload_path = Path.GetDirectoryName(upload_path);
           if (upload_path != null)
            upload_path = upload_path + "/Rentri";
           else
            upload_path = HostingEnvironment.MapPath("/") + "/Rentri";
           Directory.CreateDirectory(upload_path);
           upload_path += "/RegistriCronologiciXml";
           Directory.CreateDirectory(upload_path);
           upload_path = upload_path+"/"+registro.Trim();
           Directory.CreateDirectory(upload_path);
           var filename = $"registro_{registro.Trim()}_{rcr.rcr_d_start:yyyyMMdd}_{rcr.rcr_d_stop:yyyyMMdd}.xml";
           var file_path = upload_path+"/"+filename;
           
           // 2. Crea i file utili per l'invio per la conservazione
           if (rcr.rcr_data==null)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Data generazione file assente!");
           // Permetto l'invio multiplo in modo da seguire il processo di caricamento pratica
           // Nella pagina gestione mostro un errore se il file è già presente
           if(!force && rcr.rcr_stato==(int)StatoRegistroCronologico.IN_CONSERVAZIONE)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il file è già stato inviato in conservazione!");
           // Controlla se il file reg_xml esiste
           if (!File.Exists(file_path))
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "File del registro non trovato!");
           // The local zip path and the remote name share one pattern: nation code and VAT number
           // from GetImpoOptions, the year, and the creation time to the minute. zip_name is the
           // full local path; zssw_name is the bare name used on the server.
           var zip_name = $"{upload_path}/OT_{FacileWebApiService.Helpers.DbUtils.GetImpoOptions().dit_naz}{FacileWebApiService.Helpers.DbUtils.GetImpoOptions().dit_piva}_RENTRIREG_{rcr.rcr_data.Value.Year}_{rcr.rcr_data.Value:yyyyMMddHHmm}.zip";
           var zssw_name = $"OT_{FacileWebApiService.Helpers.DbUtils.GetImpoOptions().dit_naz}{FacileWebApiService.Helpers.DbUtils.GetImpoOptions().dit_piva}_RENTRIREG_{rcr.rcr_data.Value.Year}_{rcr.rcr_data.Value:yyyyMMddHHmm}.zip";
           var zssw_idx_name = $"OT_{FacileWebApiService.Helpers.DbUtils.GetImpoOptions().dit_naz}{FacileWebApiService.Helpers.DbUtils.GetImpoOptions().dit_piva}_RENTRIREG_{rcr.rcr_data.Value.Year}_{rcr.rcr_data.Value:yyyyMMddHHmm}";
           // The index is a two-row CSV: a header row and one data row for this register. The site
           // address and the notes are left empty, and ANNO comes from rcr_data.
           var idx = new Csv();
           idx.SetCell(0,0,"DATADOC");
           idx.SetCell(0,1,"IDDOC");
           idx.SetCell(0,2,"RAGSOC");
           idx.SetCell(0,3,"PARTITAIVA");
           idx.SetCell(0,4,"CODICEFISCALE");
           idx.SetCell(0,5,"ANNO");
           idx.SetCell(0,6,"NumIscrSito");
           idx.SetCell(0,7,"IndirizzoSito");
           idx.SetCell(0,8,"ProgressivoDa");
           idx.SetCell(0,9,"ProgressivoA");
           idx.SetCell(0,10,"NumeroRegistrazioni");
           idx.SetCell(0,11,"Note");
           idx.SetCell(0,12,"FILE");
           idx.SetCell(1,0,$"{rcr.rcr_data:yyyyMMdd}");
           idx.SetCell(1,1, $"{rcr.rcr_codice}");
           idx.SetCell(1,2,FacileWebApiService.Helpers.DbUtils.GetImpoOptions().dit_desc);
           idx.SetCell(1,3,FacileWebApiService.Helpers.DbUtils.GetImpoOptions().dit_piva);
           idx.SetCell(1,4,FacileWebApiService.Helpers.DbUtils.GetImpoOptions().dit_codfis);
           idx.SetCell(1,5,$"{(rcr.rcr_data?? DateTime.Now).Year}");
           idx.SetCell(1,6,FacileWebApiService.Helpers.DbUtils.GetStartupOptions().RentriNumIscizione);
           idx.SetCell(1,7,"");
           idx.SetCell(1,8,$"{rcr.rcr_n_start}");
           idx.SetCell(1,9,$"{rcr.rcr_n_stop}");
           idx.SetCell(1,10,$"{rcr.rcr_n_totali}");
           idx.SetCell(1,11,"");
           idx.SetCell(1,12,filename);
           // RENTRIREG.csv has a fixed name in the registro folder, so each send writes it again.
           if(!idx.SaveFile($"{upload_path}/RENTRIREG.csv"))
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Errore durante il salvataggio del csv");
           
           // The zip holds only the CSV and the signed XML, each added with false as the second
           // argument of AppendOneFileOrDir.
           var zss = new Zip();
           zss.NewZip(zip_name);
           if(!zss.AppendOneFileOrDir($"{upload_path}/RENTRIREG.csv",false))
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Errore durante la creazione dello zip");
           if(!zss.AppendOneFileOrDir(file_path,false))
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Errore durante la creazione dello zip");
           if(!zss.WriteZipAndClose())
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Errore durante il salvataggio dello zip");
           
           // 3. Invio del file tramite FTP
           var dit = new XmlDatiTras();
           // The FTP password comes from FattureDb.GestCreditoFattureElettroniche, awaited
           // synchronously through Result. The dit object it fills decides through its test flag
           // which user name is used.
           var (result, _, _, _, _) = FattureDb.GestCreditoFattureElettroniche(cmd, dit,0).Result;
           var ftp2 = new Ftp2();
           // TLS and passive mode come from the options, and the port is overridden only when
           // non-zero. Timeouts are 60 seconds for the connection and 180 for reads.
           ftp2.AuthTls = DbUtils.GetImpoOptions().dit_digithub_tls;
           if (DbUtils.GetImpoOptions().dit_digithub_port != 0)
            ftp2.Port = DbUtils.GetImpoOptions().dit_digithub_port;
           ftp2.Ssl = false;
           ftp2.ConnectTimeout = 60;
           ftp2.ReadTimeout = 180;
           ftp2.Hostname = DbUtils.GetImpoOptions().dit_digithub_server;
           // In test mode the user name is the VAT number with a fixed suffix; otherwise it is the
           // VAT number alone.
           ftp2.Username = dit.test ? DbUtils.GetImpoOptions().dit_piva+"@conservazione-test.example" : DbUtils.GetImpoOptions().dit_piva;
           ftp2.Password = result.password;
           ftp2.Passive = DbUtils.GetImpoOptions().dit_digithub_passive;
           ftp2.HeartbeatMs = 0;
           ftp2.KeepSessionLog = true;
           ftp2.VerboseLogging = false;
           
           // Every failure from here on deletes the local zip. Once connected, the session is also
           // closed before the 500 is thrown.
           if (!ftp2.Connect())
           {
            File.Delete(zip_name);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Impossibile connettersi al server di conservazione");
           }

           // INPUT and SENDER must already exist on the server. The last folder is created first
           // and a failed create is ignored; only the following ChangeRemoteDir decides.
           if (!ftp2.ChangeRemoteDir("INPUT"))
           {
            ftp2.Disconnect();
            File.Delete(zip_name);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Impossibile accedere alla cartella conservazione RENTRI");
           }
           if (!ftp2.ChangeRemoteDir("SENDER"))
           {
            ftp2.Disconnect();
            File.Delete(zip_name);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Impossibile accedere alla cartella conservazione RENTRI");
           }
           
           // Cerca la cartella Input Conservazione RENTRI
           ftp2.CreateRemoteDir("Input Conservazione RENTRI");
           if (!ftp2.ChangeRemoteDir("Input Conservazione RENTRI"))
           {
            ftp2.Disconnect();
            File.Delete(zip_name);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Impossibile accedere alla cartella conservazione RENTRI");
           }
           // Binary mode keeps the zip bytes unchanged during the transfer.
           if (!ftp2.SetTypeBinary())
           {
            ftp2.Disconnect();
            File.Delete(zip_name);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Errore durante la trasmissione");
           }
           // On a failed upload, the remote file name is deleted before disconnecting.
           if (!ftp2.PutFile(zip_name,zssw_name))
           {
            ftp2.DeleteRemoteFile(zssw_name);
            ftp2.Disconnect();
            File.Delete(zip_name);
            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Impossibile caricare il file sul server di conservazione");
           }
           
           // On success the local zip and CSV stay on disk.
           ftp2.Disconnect();
           
           // 4. Aggiorna lo stato del registro
           rcr.rcr_stato = (short)StatoRegistroCronologico.IN_CONSERVAZIONE;
           object result2 = null;
           // The state changes to IN_CONSERVAZIONE only after the upload succeeds. That state is
           // what the force check reads on a later call.
           DbUtils.SqlWrite(ref cmd,RegistroCronologicoDb.Write, DbMessage.DB_UPDATE, ref rcr, ref result2, true);
           var json = new FacileJson<RegistroCronologicoDb>();
           if (json.Data == null) json.Data = new List<RegistroCronologicoDb>();
           json.Data.Add(rcr);
           json.RecordsTotal = 1;
           connection.Close();
           return json;
          }
         }
         catch (RsaException e)
         {
          var json = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (OdbcException e)
         {
          var i = 0; if (e.Errors.Count > 0) i = e.Errors[0].NativeError;
          var json = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, i, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
         catch (HttpResponseException e)
         {
          Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
          throw;
         }
         catch (Exception e)
         {
          var json = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, json);
         }
        }
      }
}
