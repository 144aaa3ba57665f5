/*
 * Serves read-only invoice data over ODBC, opening one connection per call. Open production-order
 * lines are read into typed row objects. The credit status comes from the invoice data layer. The
 * general document list is built as SQL text: an optional count query comes first, then the main
 * query with paging, and each row is returned as a dynamic object keyed by column name. Every
 * endpoint maps RsaException, OdbcException and other exceptions to a 500 carrying an RsaResponse,
 * and an HttpResponseException is logged and rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Dynamic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using Serilog;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;

namespace FacileWebApiService.Controller {
	public partial class DocumentiController : RsaApiController {
		
		/// <summary>
		/// Estrae le righe di un documento (solo se sono merci e servizi ancora da evadere).
		/// GET api/documenti/ordini_produzione_rows/{num}
		/// Body: \
		/// </summary>
		[HttpGet, Route("api/documenti/ordini_produzione_rows/{num}")]
		public FacileJson<FatRowDb> OrdiniProduzioneRows(int num) {
			// Data stays null until the first accepted row, so an empty result has Data null and
			// RecordsTotal 0.
			FacileJson<FatRowDb> json = new FacileJson<FatRowDb>();
			try {
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString())) {
					// The year comes from the configuration, not from the request, so only lines
					// of the configured year are returned.
					var anno = DbUtils.GetImpoOptions().dit_anno;
					// The subquery's r refers to the "AS r" alias in the FROM below, so the two
					// must change together. A line qualifies only if its article appears as
					// dis_master at least once in distinta.
					var where = string.Format("\nWHERE rig_anno = {0} AND rig_tipo = 7 AND rig_n_doc = ? AND rig_num_car = 0 " + 
						" AND rig_qta > rig_qevasa AND (SELECT COUNT(*) FROM admin.distinta WHERE dis_master = r.rig_art) > 0", anno);
					conn.Open();
					var cmd = new OdbcCommand {
						Connection = conn,
						CommandText = DbUtils.QueryAdapt(@"
					SELECT * 
					FROM admin.fatrow2 AS r" + where + @"
ORDER BY rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins")
					};
					cmd.Parameters.Clear();
					// The single "?" in the WHERE is bound by position to the document number.
					cmd.Parameters.Add("numdoc", OdbcType.Int).Value = num;
					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read()) {
						FatRowDb c = new FatRowDb();
						DbUtils.SqlRead<FatRowDb>(ref reader, ref c, FatRowDb.GetJoinExcludeFields());
						// This repeats on the values as read the quantity condition that the SQL
						// already applies.
						if (c.rig_qta > c.rig_qevasa) {
							if (json.Data == null) {
								json.Data = new List<FatRowDb>();
							}
							json.Data.Add(c);
							json.RecordsTotal++;
						}
					}
					reader.Close();
					conn.Close();
				}
			}
			catch (RsaException rex) {
				RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
			}
			catch (OdbcException oex) {
				// An OdbcException can carry no driver errors, and the native code is then
				// reported as 0.
				int nativeerr = 0;
				if (oex.Errors.Count > 0) {
					nativeerr = oex.Errors[0].NativeError;
				}
				RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeerr, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
			}
			catch (HttpResponseException hrex) {
				// The exception is rethrown as it is, so the status and body it already carries
				// reach the client unchanged.
				Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex) {
				RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
			}
			// When no lines qualify, the response has Data null rather than an empty list.
			return json;
		}
		
		/// <summary>
		/// Recupera lo stato del plafond credito disponibile per le fatture elettroniche
		/// GET api/documenti/credito/
		/// Body:/
		/// </summary>
		[HttpGet, Route("api/documenti/credito")]
		public FacileJson<CreditoFattureElettroniche> Credito() {
			FacileJson<CreditoFattureElettroniche> json = new FacileJson<CreditoFattureElettroniche>();
			try {
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString())) {
					conn.Open();
					OdbcCommand cmd = new OdbcCommand();
					cmd.Connection = conn;
					XmlDatiTras xdt = new XmlDatiTras();
					var t = FattureDb.GestCreditoFattureElettroniche(cmd, xdt, 0);	// creo oggetto credito
					// Result blocks until the task finishes. A fault inside it arrives as an
					// AggregateException, which falls to the generic catch and becomes a 500.
					CreditoFattureElettroniche cfe = t.Result.Item1;
					xdt = t.Result.Item2;
					conn.Close();
					// Exactly one credit object is returned, so RecordsTotal is 1 on success.
					if (json.Data == null) {
						json.Data = new List<CreditoFattureElettroniche>();
					}
					json.Data.Add(cfe);
					json.RecordsTotal++;
				}
			}
			catch (RsaException rex) {
				RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
			}
			catch (OdbcException oex) {
				int nativeerr = 0;
				if (oex.Errors.Count > 0) {
					nativeerr = oex.Errors[0].NativeError;
				}
				RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeerr, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
			}
			catch (HttpResponseException hrex) {
				Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex) {
				RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
			}
			return json;
		}
		
		/// <summary>
		/// Estrae i documenti di tipo fattura(0)/nota di credito(4/15).
		/// GET api/documenti/get
		/// Body: \
		/// Output: \
		/// </summary>
		[HttpGet, Route("api/documenti/get")]
		public GenericJson Get(short tipo = 0, int rel = 0, int top = 0, int skip = 0,
			string orderby = "", string search = "", string filter = "", string content = "", bool inlinecount = false, bool joined = false) {
			// controlli di sicurezza: non ci devono essere parole chiave SQL in search, filter, orderby
			if (search.SqlDangerCheck()) {
				// These throws sit before the try, so the catch blocks below don't turn them into
				// an RsaResponse.
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}
			if (filter.SqlDangerCheck()) {
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}
			if (orderby.SqlDangerCheck()) {
				throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
			}
			// Controlli di correttezza dei parametri
			GenericJson json = new GenericJson();
			// Only -1, 0 and 1 are accepted. In the SQL built below, 0 joins customers, 1 joins
			// suppliers, and -1 drops the fat_rel condition and joins both.
			if (rel != 0 && rel != 1 && rel != -1) {
				throw new RsaException(RsaException.RelazMsg, RsaException.RelazErr);
			}
			try {
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString())) {
					conn.Open();
					OdbcCommand cmd = new OdbcCommand { Connection = conn };
					// Search langauge-invariant and case-insentitive: all uppers
					search = search.ToUpper();
					var query = "";
					// ----Ricavo il numero totale dei records (se serve) ignorando skip e top, ma includendo il filtro
					long rawTotalRecords = 0;
					// The count repeats the main query's FROM and WHERE but leaves out ORDER BY,
					// top and skip, so it counts every matching document. For any rel other than
					// 0, including -1, the count joins fornito1 and searches for_desc.
					if (inlinecount == true) {	// Serve sempre il conteggio, anche nella join
						if (rel == 0) {
							query = @"
							SELECT COUNT(*) 
							FROM admin.fatture2
							LEFT JOIN admin.clienti1 ON fat_inte = cli_codice
							LEFT JOIN admin.pagament ON fat_pag = pag_codice
							LEFT JOIN admin.agenti1 ON fat_age = age_codice";
						}
						else {
							query = @"
							SELECT COUNT(*) 
							FROM admin.fatture2
							LEFT JOIN admin.fornito1 ON fat_inte = for_codice
							LEFT JOIN admin.pagament ON fat_pag = pag_codice
							LEFT JOIN admin.agenti1 ON fat_age = age_codice";
						}
						// With rel -1 the WHERE tests only fat_tipo, so invoices of either
						// relation are counted.
						if (rel != -1) {
							if (string.IsNullOrWhiteSpace(filter)) {
								query += string.Format(" WHERE fat_tipo =  {0} AND fat_rel = {1}", tipo, rel);
							}
							else {
								query += string.Format(" WHERE fat_tipo = {0} AND fat_rel = {1} AND ({2})", tipo, rel, filter);
							}
						}
						else {
							if (string.IsNullOrWhiteSpace(filter)) {
								query += string.Format(" WHERE fat_tipo =  {0}", tipo);
							}
							else {
								query += string.Format(" WHERE fat_tipo = {0} AND ({1})", tipo, filter);
							}
						}
						if (string.IsNullOrWhiteSpace(search) == false) {
							// The database type picks the SQL dialect. FairCom uses CONVERT, + and
							// CHAR, and the other branch uses CAST, || and CHR to build the same
							// text.
							if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB) {
								// The document number is matched as text in the form
								// number/letters. For example, 1234 gives MOD 1234 and the suffix
								// CHAR(65+0), so the text is "1234/A". 75000015 gives 5000015
								// after the first MOD and 15 after the second, and since 5000015 >
								// 2500000 the suffix is CHAR(66)+CHAR(64+2), so the text is
								// "15/BB".
								query += @" AND (" + (rel == 0 ? "cli_desc" : "for_desc") + " LIKE " + search.SqlQuote(true, true, true) + 
									" OR age_desc LIKE " + search.SqlQuote(true, true, true) + 
									" OR pag_desc LIKE " + search.SqlQuote(true, true, true) + @"
								OR TRIM(CONVERT(VARCHAR(20), MOD(MOD(fat_n_doc, 70000000), 2500000))) + '/' + CASE
								WHEN MOD(fat_n_doc, 70000000) > 2500000 THEN CHAR(65+ CAST(fat_n_doc/70000000 AS int)) + CHAR(64 + CAST(MOD(fat_n_doc, 70000000)/2500000 AS int))
								ELSE CHAR(65+ CAST(fat_n_doc/70000000 AS int))
								END LIKE " + search.SqlQuote(true, true, true) + ")";
							}
							else {
								query += @" AND (" + (rel == 0 ? "cli_desc" : "for_desc") + " LIKE " + search.SqlQuote(true, true, true) + 
									" OR age_desc LIKE " + search.SqlQuote(true, true, true) + 
									" OR pag_desc LIKE " + search.SqlQuote(true, true, true) + @"
								OR TRIM(CAST(MOD(MOD(fat_n_doc, 70000000), 2500000) AS VARCHAR(20)) || '/' || 
								CASE
									WHEN MOD(fat_n_doc, 70000000) > 2500000 THEN CHR(65 + CAST(fat_n_doc / 70000000 AS INT)) || CHR(64 + CAST(MOD(fat_n_doc, 70000000) / 2500000 AS INT))
									ELSE CHR(65 + CAST(fat_n_doc / 70000000 AS INT))
								END) LIKE " + search.SqlQuote(true, true, true) + ")";
							}
						}
						// Ricerca sul contenuto delle righe (solo admin)
						if (string.IsNullOrWhiteSpace(content) == false) {
							// The content text is uppercased and trimmed, and its quotes are
							// doubled, then it is matched anywhere in rig_newdes. The subquery
							// filters rows by tipo but not by year, so a matching row of any year
							// with the same number selects the document.
							query += string.Format(" AND fat_n_doc IN (SELECT rig_n_doc FROM admin.fatrow2 WHERE rig_tipo = {0} AND UPPER(rig_newdes) LIKE '%{1}%')",
								tipo, content.ToUpper().Trim().Replace("'", "''"));
						}

						// eseguo conteggio
						cmd.CommandText = DbUtils.QueryAdapt(query);
						// COUNT(*) may come back as different numeric types depending on the
						// driver, so Convert.ToInt64 normalizes it.
						rawTotalRecords = Convert.ToInt64(cmd.ExecuteScalar());
					}
					// ----Eseguo la query principale ---
					if (rel == 0) {
						// Customer columns are aliased to the inte_* names so that all three
						// branches expose the same keys to the client.
						query = @"
							SELECT fatture2.*, cli_desc, cli_email, cli_cod_ipa AS inte_cod_ipa, cli_cod_destinatario AS inte_cod_fae, cli_pec AS inte_pec, age_desc, pag_desc
							FROM admin.fatture2
							LEFT JOIN admin.clienti1 ON fat_inte = cli_codice
							LEFT JOIN admin.pagament ON fat_pag = pag_codice
							LEFT JOIN admin.agenti1 ON fat_age = age_codice";
					}
					else if (rel == 1) {
						// Supplier columns are renamed to the cli_* names, and the two code fields
						// are returned blank.
						query = @"
							SELECT fatture2.*, for_desc AS cli_desc, for_email AS cli_email, inte_cod_ipa = '', inte_cod_fae = '', for_pec AS inte_pec, age_desc, pag_desc
							FROM admin.fatture2
							LEFT JOIN admin.fornito1 ON fat_inte = for_codice
							LEFT JOIN admin.pagament ON fat_pag = pag_codice
							LEFT JOIN admin.agenti1 ON fat_age = age_codice";
					}
					else {
						// Extended RelazMsg (Join)
						query = @"
							SELECT fatture2.*,
							CASE fat_rel
							    WHEN 0 then cli_desc
							    WHEN 1 then for_desc
							END AS cli_desc,
							CASE fat_rel
							    WHEN 0 then cli_email
							    WHEN 1 then for_email
							END AS cli_email,
							CASE fat_rel
							    WHEN 0 then cli_cod_ipa
							    WHEN 1 then ''
							END AS inte_cod_ipa,
							CASE fat_rel
							    WHEN 0 then cli_cod_destinatario
							    WHEN 1 then ''
							END AS inte_cod_fae,
							CASE fat_rel
							    WHEN 0 then cli_pec
							    WHEN 1 then for_pec
							END AS inte_pec,
							age_desc, pag_desc
							FROM admin.fatture2
							LEFT JOIN admin.fornito1 ON (fat_inte = for_codice AND fat_rel = 1)
							LEFT JOIN admin.clienti1 ON (fat_inte = cli_codice AND fat_rel = 0)
							LEFT JOIN admin.pagament ON fat_pag = pag_codice
							LEFT JOIN admin.agenti1 ON fat_age = age_codice";
					}
					// This WHERE must match the one the count used, otherwise RecordsTotal and the
					// rows would describe different sets.
					if (rel != -1) {
						if (string.IsNullOrWhiteSpace(filter)) {
							query += string.Format(@"
WHERE fat_tipo =  {0} AND fat_rel = {1}", tipo, rel);
						}
						else {
							query += string.Format(@"
WHERE fat_tipo = {0} AND fat_rel = {1} AND ({2})", tipo, rel, filter);
						}
					}
					else {
						if (string.IsNullOrWhiteSpace(filter)) {
							query += string.Format(@"
WHERE fat_tipo =  {0}", tipo);
						}
						else {
							query += string.Format(@"
WHERE fat_tipo = {0} AND ({1})", tipo, filter);
						}
					}
					// The parenthesis opened here is closed at the end of the document-number
					// clause below, which keeps all OR terms grouped under a single AND.
					if (string.IsNullOrWhiteSpace(search) == false) {
						if (rel == 0) {
							query += @" AND (cli_desc LIKE " + search.SqlQuote(true, true, true);
						}
						else if (rel == 1) {
							query += @" AND (for_desc LIKE " + search.SqlQuote(true, true, true);
						}
						else {
							// With rel -1, each name test is tied to its fat_rel, so a supplier
							// name matches only supplier documents and a customer name only
							// customer documents.
							query += @" AND (((for_desc LIKE " + search.SqlQuote(true, true, true) + @" AND fat_rel = 1) OR (cli_desc LIKE " + search.SqlQuote(true, true, true) + @" AND fat_rel = 0))";
						}
						query += @" OR age_desc LIKE " + search.SqlQuote(true, true, true) + @" OR pag_desc LIKE " + search.SqlQuote(true, true, true);
						if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB) {
							query += @"
							OR TRIM(CONVERT(VARCHAR(20), MOD(MOD(fat_n_doc, 70000000), 2500000))) + '/' + CASE
							WHEN MOD(fat_n_doc, 70000000) > 2500000 THEN CHAR(65+ CAST(fat_n_doc/70000000 AS int)) + CHAR(64 + CAST(MOD(fat_n_doc, 70000000)/2500000 AS int))
							ELSE CHAR(65+ CAST(fat_n_doc/70000000 AS int))
							END LIKE " + search.SqlQuote(true, true, true) + ")";
						}
						else {
							query += @"
							OR TRIM(CAST(MOD(MOD(fat_n_doc, 70000000), 2500000) AS VARCHAR(20)) || '/' || 
							CASE
								WHEN MOD(fat_n_doc, 70000000) > 2500000 THEN CHR(65 + CAST(fat_n_doc / 70000000 AS INT)) || CHR(64 + CAST(MOD(fat_n_doc, 70000000) / 2500000 AS INT))
								ELSE CHR(65 + CAST(fat_n_doc / 70000000 AS INT))
							END) LIKE " + search.SqlQuote(true, true, true) + ")";
						}
					}
					// Ricerca sul contenuto delle righe (solo admin)
					if (string.IsNullOrWhiteSpace(content) == false) {
						query += string.Format(" AND fat_n_doc IN (SELECT rig_n_doc FROM admin.fatrow2 WHERE rig_tipo = {0} AND UPPER(rig_newdes) LIKE '%{1}%')",
							tipo, content.ToUpper().Trim().Replace("'", "''"));
					}
					// Without an orderby, the newest documents come first: by year, then type,
					// then number, all descending.
					if (string.IsNullOrWhiteSpace(orderby)) {
						query += @"
ORDER BY fat_anno DESC, fat_tipo DESC, fat_n_doc DESC";
					}
					else {
						query += @"
ORDER BY " + orderby;
					}
					// Only the main query gets top and skip, so paging applies to the rows
					// returned and not to the count.
					cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);
					OdbcDataReader reader = cmd.ExecuteReader();
					// Read the database and store them in the json object
					while (reader.Read()) {
						// Each column becomes a property named after it. Strings are trimmed, and
						// other values, DBNull included, are stored as read.
						IDictionary<String, Object> currRow = new ExpandoObject();
						for (int i = 0; i < reader.FieldCount; i++) {
							Object val = reader.GetValue(i);
							string str = val as string;
							if (str != null) {
								currRow.Add(reader.GetName(i), str.Trim());
							}
							else {
								currRow.Add(reader.GetName(i), val);
							}
						}
						if (json.Data == null) {
							json.Data = new List<ExpandoObject>();
						}
						json.Data.Add((ExpandoObject)currRow);
						json.RecordsTotal++;
					}
					reader.Close();
					conn.Close();
					// With inlinecount, RecordsTotal is replaced by the full count. For example,
					// with top 20, skip 40 and 95 matches, Data holds 20 rows and RecordsTotal is
					// 95. Without inlinecount it stays 20.
					if (inlinecount == true) {
						json.RecordsTotal = rawTotalRecords;
					}
				}
			}
			catch (RsaException rex) {
				RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
			}
			catch (OdbcException oex) {
				int nativeerr = 0;
				if (oex.Errors.Count > 0) {
					nativeerr = oex.Errors[0].NativeError;
				}
				RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeerr, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
			}
			catch (HttpResponseException hrex) {
				Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex) {
				RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
			}
			return json;
		}
		
		/// <summary>
		/// Estrae i documenti di tipo fattura(0)/nota di credito(4/15) con anagrafica precaricata (solo join).
		/// GET api/documenti/getjoined
		/// Body: \
		/// Output: \
		/// </summary>
		[HttpGet, Route("api/documenti/getjoined")]
		public GenericJson GetJoined(short tipo = 0, int rel = 0, int top = 0, int skip = 0, string orderby = "", 
			string search = "", string filter = "",	string content = "", bool inlinecount = false) {
			// Every argument is forwarded unchanged, with joined set to true.
			return Get(tipo, rel, top, skip, orderby, search, filter, content, inlinecount, true);
		}
	}
}
