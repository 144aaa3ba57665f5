/*
 * Exposes bill-of-materials operations over an ODBC database as Web API endpoints. GetJoinedById
 * loads one master article with its component rows and settles, creating it if needed, the load
 * header number that the client later sends back. GetJoined pages through articles that have at
 * least one component row. Post turns each posted bill into stock movements: it prices the
 * components, writes the load header and a load movement for the product, links or splits the
 * source order row, and writes unload, scrap and second-choice movements. Fabbisogno renders a
 * report to PDF and returns it base64-encoded. Inside their try blocks, all four methods map
 * RsaException, OdbcException and other exceptions to 500 responses carrying an RsaResponse.
 */
#region Using....
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Http;
using System.Net;
using System.Net.Http;
using System.Web.Http.Cors;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using System.IO;
using System.Data;
using FacileWebApiService.Extensions;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
#endregion

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// Allows cross-origin calls from any origin, with any header and any method, to every action
	/// of this controller.
	/// </summary>
	[EnableCors(origins: "*", headers: "*", methods: "*")]
	public class DistinteController : RsaApiController
	{
		#region GET....
		/// <summary>
		/// Returns at most one DistintaCar: the master article, its component rows and a load
		/// header number in num_car. If no article matches id, Data stays null and RecordsTotal
		/// stays 0. anno and nDoc name an order; when either is 0, no existing load is looked up
		/// and a new header is always created.
		/// </summary>
		[HttpGet, Route("api/distinte/getjoinedbyid/{anno}/{nDoc}/{id}")]
		public FacileJson<DistintaCar> GetJoinedById(int anno, int nDoc, string id)
		{
			// This check sits outside the try block, so the BadRequest response is thrown directly
			// instead of being turned into a 500 by the handlers below.
			if(string.IsNullOrWhiteSpace(id))
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}
			FacileJson<DistintaCar> retval = new FacileJson<DistintaCar>();
			try
			{
				// A single command object is reused for every query below, so each step resets
				// CommandText and clears Parameters before it runs.
				using(OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					conn.Open();
					OdbcCommand cmd = new OdbcCommand()
					{
						Connection = conn
					};
					string sql = @"
					SELECT ana_codice, ana_desc1, ana_mis, mis_desc, mis_abbr, img_data, data = Now(), ana_cod_fornitore
					FROM admin.artanag 
					LEFT JOIN admin.misure ON ana_mis = mis_codice
					LEFT JOIN admin.artimag2 ON ana_codice = img_codice AND img_formato = 1
					WHERE ana_codice = " + id.Trim().SqlQuote();
					// Only set once the article row is read; every later step depends on it.
					bool fatto = false;
					DistintaCar head = new DistintaCar();
					cmd.CommandText = DbUtils.QueryAdapt(sql);
					cmd.Parameters.Clear();
					OdbcDataReader reader = cmd.ExecuteReader();
					while(reader.Read())
					{
						fatto = true;
						// The list names DistintaCar members that this SELECT does not return
						// (component rows, quantities and order keys).
						DbUtils.SqlRead(ref reader, ref head,
							new List<string>()
							{
								"rows", "cod_dep", "qta", "dis_qta_prod", "colli", "num_car",
								"rig_anno", "rig_tipo", "rig_n_doc", "rig_d_ins", "rig_t_ins",
								"dis_qta_prodotta", "dis_colli_prodotti"
							});
					}
					reader.Close();
					// Steps in order: find an existing load number for the order, create a header
					// if none fits, then read the component rows.
					if(fatto)
					{
						// Scopriamo se esistono carichi?
						head.num_car = 0;
						if(anno != 0 && nDoc != 0)
						{
							// Takes the highest load number already attached to any row of this
							// order of type TIPO_ORD; COALESCE gives 0 when no row has a load, so
							// num_car stays 0.
							sql = "SELECT COALESCE(MAX(rig_num_car),0) AS num_car FROM admin.fatrow2 WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? AND rig_num_car <> 0";
							cmd.CommandText = DbUtils.QueryAdapt(sql);
							cmd.Parameters.Clear();
							cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
							cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = (short)DocTipo.TIPO_ORD;
							cmd.Parameters.Add("ndoc", OdbcType.Int).Value = nDoc;
							reader = cmd.ExecuteReader();
							while(reader.Read())
							{
								head.num_car = reader.GetInt32(reader.GetOrdinal("num_car"));
							}
							reader.Close();
							// If this article already sits on an order row that has a load,
							// num_car is reset to 0 so a fresh header is created. Example: the
							// order holds load 7 on rows for articles A and B; asking for A
							// returns a new number, asking for C reuses 7.
							if(head.num_car != 0)
							{
								sql = "SELECT COUNT(*) FROM admin.fatrow2 WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? AND rig_num_car <> 0 AND rig_art = " + id.Trim().SqlQuote();
								cmd.CommandText = DbUtils.QueryAdapt(sql);
								cmd.Parameters.Clear();
								cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
								cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = (short)DocTipo.TIPO_ORD;
								cmd.Parameters.Add("ndoc", OdbcType.Int).Value = nDoc;
								if(Convert.ToInt64(cmd.ExecuteScalar()) > 0)
								{
									head.num_car = 0;
								}
							}
						}
						if(head.num_car == 0)
						{
							// Creiamo subito il carico
							CaricoMerciDb tes = new CaricoMerciDb();
							// Blank fills tes with default header values and a proposed number in
							// tes_num, which is the fallback when no lower free number is found.
							CaricoMerciDb.Blank(ref cmd, ref tes, "A", 0);
							head.num_car = tes.tes_num;
							// Verifichiamo se c'è già una Testata con Numero 00000001
							sql = "SELECT MIN(tes_num) AS codice FROM admin.testate1";
							// If the smallest existing header number is above 1, number 1 is free
							// and is taken. An empty table returns NULL, which the IsDBNull check
							// skips.
							cmd.CommandText = DbUtils.QueryAdapt(sql);
							cmd.Parameters.Clear();
							reader = cmd.ExecuteReader();
							while(reader.Read())
							{
								if(!reader.IsDBNull(reader.GetOrdinal("codice")) && reader.GetInt32(reader.GetOrdinal("codice")) > 1)
								{
									head.num_car = 1;
								}
							}
							reader.Close();
							// The gap search runs only when num_car is still 0 here, which means
							// Blank proposed 0 and number 1 was not taken.
							if(head.num_car == 0)
							{
								// Finds numbers right after a gap: for each l whose successor l+1
								// is missing while some higher number exists, start_num is l+1.
								// Example: headers 1,2,3,5,6 give start_num 4. Header 6 has no
								// higher number and is excluded. With no gap, no row comes back.
								sql = @"
								SELECT (l.tes_num + 1) AS start_num, (MIN(fr.tes_num) - 1) AS stop_num
								FROM admin.testate1 AS l
								LEFT OUTER JOIN admin.testate1 AS r ON l.tes_num = (r.tes_num - 1)
								LEFT OUTER JOIN admin.testate1 AS fr ON l.tes_num < fr.tes_num
								WHERE r.tes_num IS NULL AND fr.tes_num IS NOT NULL
								GROUP BY l.tes_num, r.tes_num";
								// The query has no ORDER BY, and the loop keeps the start_num of
								// the last row read, so which gap is picked is left to the
								// database.
								cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
								cmd.Parameters.Clear();
								reader = cmd.ExecuteReader();
								while(reader.Read())
								{
									head.num_car = reader.GetInt32(reader.GetOrdinal("start_num"));
								}
								reader.Close();
								// Falls back to the number Blank proposed when no gap was found.
								if(head.num_car == 0)
								{
									head.num_car = tes.tes_num;
								}
							}
							// Scrivo il record
							object daticlifor = null;
							tes.tes_num = head.num_car;
							// The header is inserted now, so the number is reserved in testate1
							// before the client posts. Post finds it again through num_car and
							// updates it.
							CaricoMerciDb.Write(ref cmd, DbMessage.DB_INSERT, ref tes, ref daticlifor);
						}
						// The zeroed and null columns (second choice, remainder, lot, packages,
						// expiry) give every DistintaRow these members at zero. Post later reads
						// them from the posted rows.
						sql = @"
						SELECT dis_idx, dis_master, dis_slave, dis_qta, dis_sfrido, dis_prezzo, dis_qta_prod, dis_sec_scelta = 0.0, dis_colli_sec_scelta = 0, dis_rimanenza = 0.0, dis_colli_rimanenza = 0, ana_desc1, ana_no_eti_print, ana_mis, mis_desc, mis_abbr, img_data, partita = 0, colli = 0, scadenza = null
						FROM admin.distinta 
						INNER JOIN admin.artanag ON dis_slave = ana_codice
						LEFT JOIN admin.misure ON ana_mis = mis_codice
						LEFT JOIN admin.artimag2 ON dis_slave = img_codice AND img_formato = 1
						WHERE dis_master = " + id.Trim().SqlQuote() + @"
						ORDER BY dis_master, dis_idx";
						cmd.CommandText = DbUtils.QueryAdapt(sql);
						bool first = true;
						reader = cmd.ExecuteReader();
						while(reader.Read())
						{
							DistintaRow row = new DistintaRow();
							DbUtils.SqlRead(ref reader, ref row);
							// Rows come ordered by dis_idx, so the header's produced quantity is
							// taken from the first component row only.
							if(first)
							{
								head.dis_qta_prod = row.dis_qta_prod;
							}
							if(head.rows == null)
							{
								head.rows = new List<DistintaRow>();
							}
							head.rows.Add(row);
							first = false;
						}
						reader.Close();
						// Only runs when the article was found, so the single DistintaCar is added
						// even when it has no component rows (rows stays null).
						if(retval.Data == null)
						{
							retval.Data = new List<DistintaCar>();
						}
						retval.Data.Add(head);
						retval.RecordsTotal++;
					}
					conn.Close();
				}
			}
			catch(RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch(OdbcException ex)
			{
				// Reports the native error code of the first ODBC error, or 0 when the exception
				// carries none.
				int code = 0;
				if(ex.Errors.Count > 0)
				{
					code = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch(HttpResponseException ex)
			{
				// This catch must precede the generic one. HttpResponseExceptions raised inside
				// the try keep their own status: they are logged and rethrown unchanged rather
				// than wrapped as a 500.
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
					+ ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch(Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			return (retval);
		}

		/// <summary>
		/// Lists, with paging, the articles that are the master of at least one bill. RecordsTotal
		/// is the number of rows in this page, unless inlinecount asks for the full count.
		/// </summary>
		[HttpGet, Route("api/distinte/getjoined")]
		public FacileJson<ArtAnagDb> GetJoined(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
		{
			FacileJson<ArtAnagDb> retval = new FacileJson<ArtAnagDb>();
			// search, filter and orderby are checked with SqlDangerCheck before use, and any hit
			// raises the reserved-words RsaException, which becomes a 500. orderby must also match
			// a list of names with optional ASC/DESC, such as "ana_desc1 DESC, ana_codice".
			try
			{
				// Controlliamo la pulizia del search...
				if (search.SqlDangerCheck())
					throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
				// Controlliamo la pulizia del filter...
				if (filter.SqlDangerCheck())
					throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
				// Controlliamo la pulizia dell'orderby...
				if (!string.IsNullOrWhiteSpace(orderby) && (orderby.SqlDangerCheck() || !Regex.IsMatch(orderby, @"^\s*[A-Za-z0-9_.]+(\s+(ASC|DESC))?(\s*,\s*[A-Za-z0-9_.]+(\s+(ASC|DESC))?)*\s*$", RegexOptions.IgnoreCase)))
					throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					conn.Open();
					OdbcCommand cmd = new OdbcCommand()
					{
						Connection = conn
					};
					// Wraps the upper-cased search for LIKE matching. Example: "vite" becomes
					// "%VITE%", bound once for each of the four ? placeholders.
					string clip = "%" + search.ToUpper() + "%";
					// Carichiamo in retval.RecordsTotal il numero di articoli che soddisfano le richieste
					long total = 0;
					// The count uses the same join and WHERE conditions as the page query, but
					// COUNT(DISTINCT ana_codice), because the join yields one row per component.
					if (inlinecount)
					{
						string qinline = @"
						SELECT COUNT(DISTINCT ana_codice) 
						FROM admin.artanag
						INNER JOIN admin.distinta ON ana_codice = dis_master
						";
						if (string.IsNullOrWhiteSpace(filter))
							qinline += " WHERE ana_codice <> '' AND ana_deleted = 0 ";
						else
							qinline += " WHERE ana_codice <> '' AND ana_deleted = 0 AND (" + filter + ")";
						// ODBC parameters are positional, so the four clip parameters must be
						// added in the order of the four placeholders.
						if (!string.IsNullOrWhiteSpace(search))
							qinline += " AND (ana_desc1 LIKE ? OR ana_desc2 LIKE ? OR ana_codice LIKE ? OR ana_cod_fornitore LIKE ?)";
						cmd.CommandText = DbUtils.QueryAdapt(qinline);
						if (!string.IsNullOrWhiteSpace(search))
						{
							cmd.Parameters.Add("clip1", OdbcType.VarChar).Value = clip;
							cmd.Parameters.Add("clip2", OdbcType.VarChar).Value = clip;
							cmd.Parameters.Add("clip3", OdbcType.VarChar).Value = clip;
							cmd.Parameters.Add("clip4", OdbcType.VarChar).Value = clip;
						}
						total = Convert.ToInt64(cmd.ExecuteScalar());
					}
					// Cerchiamo gli articoli secondo quanto richiesto
					string sql = ArtAnagDb.GetJoinQuery();
					// Replace changes every occurrence of the text SELECT in the join query.
					// DISTINCT collapses the one-row-per-component result of the inner join below
					// to one row per article.
					sql = sql.Replace("SELECT", "SELECT DISTINCT");
					// Removes the img_data column from the select list. The block list at the
					// reader below names the same field, since it is no longer in the result.
					sql = sql.Replace(", img_data", "");
					// The joined query is extended with raw text, so each appended clause starts
					// with a newline or a space to stay separate from the previous one.
					sql += "INNER JOIN admin.distinta ON ana_codice = dis_master\n";
					if (string.IsNullOrWhiteSpace(filter))
						sql += "WHERE ana_codice <> '' AND ana_deleted = 0";
					else
						sql += "WHERE ana_codice <> '' AND ana_deleted = 0 AND (" + filter + ")";
					if (!string.IsNullOrWhiteSpace(search))
						sql += " AND (ana_desc1 LIKE ? OR ana_desc2 LIKE ? OR ana_codice LIKE ? OR ana_cod_fornitore LIKE ?)";
					if (string.IsNullOrWhiteSpace(orderby))
						sql += "\nORDER BY ana_codice";
					else
						sql += "\nORDER BY " + orderby;
					// top and skip are passed to QueryAdapt to page the result.
					cmd.CommandText = DbUtils.QueryAdapt(sql, top, skip);
					// Clears the four search parameters that the count query may have left on the
					// shared command before adding them again.
					cmd.Parameters.Clear();
					if (!string.IsNullOrWhiteSpace(search))
					{
						cmd.Parameters.Add("clip1", OdbcType.VarChar).Value = clip;
						cmd.Parameters.Add("clip2", OdbcType.VarChar).Value = clip;
						cmd.Parameters.Add("clip3", OdbcType.VarChar).Value = clip;
						cmd.Parameters.Add("clip4", OdbcType.VarChar).Value = clip;
					}
					List<string> blkList = new List<string>();
					blkList.Add("img_data");

					OdbcDataReader reader = cmd.ExecuteReader();
					while (reader.Read())
					{
						ArtAnagDb head = new ArtAnagDb();
						// Each ArtAnagDb is initialized before reading, so members outside the
						// result set keep their initialized values.
						DbUtils.Initialize(ref head);
						DbUtils.SqlRead(ref reader, ref head, blkList);
						if (retval.Data == null)
							retval.Data = new List<ArtAnagDb>();
						retval.Data.Add(head);
						retval.RecordsTotal++;
					}
					reader.Close();
					conn.Close();
					// Overrides the page row count with the full count only after the page has
					// been read.
					if (inlinecount)
						retval.RecordsTotal = total;
				}
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int code = 0;
				if (ex.Errors.Count > 0)
					code = ex.Errors[0].NativeError;
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
					+ ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			return (retval);
		}
		#endregion

		#region POST....
		/// <summary>
		/// Posts one or more bills being produced and returns order rows that are still open. Each
		/// DistintaCar in Data is processed in turn on one connection. An exception stops the loop,
		/// but writes already done for earlier steps stay in the database.
		/// </summary>
		public FacileJson<FatRowDb> Post([FromBody] FacileJson<DistintaCar> value)
		{
			// Controlliamo input...
			if (value == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}
			if (value.Data == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			}
			// RecordsTotal must equal the number of posted items, as a consistency check on the
			// payload.
			if (value.Data.Count != value.RecordsTotal)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			}
			// The three production causes (load, unload, scrap) must be configured, because the
			// movements below use them as mov_cau.
			if (DbUtils.GetImpoOptions().dit_cau_carpro == 0)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Causale carico da Produzione non impostata");
			}
			if (DbUtils.GetImpoOptions().dit_cau_scapro == 0)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Causale scarico da Produzione non impostata");
			}
			if (DbUtils.GetImpoOptions().dit_cau_sfipro == 0)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Causale sfrido da Produzione non impostata");
			}
			// Tutto ok, prepariamo la risposta
			FacileJson<FatRowDb> retval = new FacileJson<FatRowDb>();
			// Data is created up front, so a successful call with no open rows returns an empty
			// list rather than null.
			if (retval.Data == null)
			{
				retval.Data = new List<FatRowDb>();
			}
			// Ed andiamo al lavoro....
			try
			{
				using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					conn.Open();
					OdbcCommand cmd = new OdbcCommand()
					{
						Connection = conn
					};
					FornitoriDb fornitore = new FornitoriDb();
					// Looks up the record for the same fixed code that is written as tes_cod_for
					// below.
					FornitoriDb.Search(ref cmd, 3842, ref fornitore, false, false);
					// Scorriamo la lista delle distinte..
					foreach (DistintaCar head in value.Data)
					{
						string sql;
						object ret = null; // Union usata per continuità con altre versioni
						DistintaCar item = head;
						// Calcolo dei prezzi per i componenti della distinta
						MovimentiDb tes = new MovimentiDb();
						// First pass over the components: every component must exist and gets a
						// unit price before any movement is written.
						if (item.rows != null)
						{
							foreach (DistintaRow rig in item.rows)
							{
								bool all = false;
								ArtAnagDb art = new ArtAnagDb();
								if (!ArtAnagDb.Search(ref cmd, rig.dis_slave, ref art, false, false))
								{
									throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
								}
								// Articles flagged ana_no_eti_print are priced at their last
								// purchase price and need no lot. All other articles must carry a
								// lot (partita).
								if (art.ana_no_eti_print)
								{
									rig.dis_prezzo = art.ana_ult_pr_acquisto;
								}
								else
								{
									if (rig.partita == 0)
									{
										throw new RsaException(RsaException.PartitaMissedMsg, RsaException.PartitaMissedErr);
									}
									// Reads the load movements (mov_tipo 0) of this component in
									// the current year whose load number equals the lot. The price
									// comes from Recalc on the movement read, and the last row
									// wins when several match.
									cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.movimen2 WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 0 AND mov_codice = " + rig.dis_slave.SqlQuote(), 1);
									cmd.Parameters.Clear();
									cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
									cmd.Parameters.Add("@num", OdbcType.Int).Value = rig.partita;
									OdbcDataReader reader2 = cmd.ExecuteReader();
									while (reader2.Read())
									{
										all = true;
										DbUtils.SqlRead(ref reader2, ref tes, MovimentiDb.GetJoinExcludeFields());
										// tes is used here only as scratch space for reading. It
										// is reset with Initialize before the product movement is
										// built.
										rig.dis_prezzo = MovimentiDb.Recalc(ref tes);
									}
									reader2.Close();
									if (!all)
									{
										throw new RsaException(RsaException.PartitaInvalidMsg + "( " + rig.dis_slave + " )", RsaException.PartitaInvalidErr);
									}
								}
							}
						}
						// Scrittura del carico di magazzino....
						DbMessage mode = DbMessage.DB_INSERT;
						CaricoMerciDb tes1 = new CaricoMerciDb();
						// A non-zero num_car, usually the one returned by GetJoinedById, must name
						// an existing header of the current year, which is then updated instead of
						// inserted.
						if (item.num_car != 0)
						{
							if (!CaricoMerciDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_anno, item.num_car, ref tes1, false, false))
							{
								throw new RsaException(RsaException.CaricoMsg + string.Format("( {0} )", item.num_car), RsaException.CaricoErr);
							}
							tes1.tes_num = item.num_car;
							mode = DbMessage.DB_UPDATE;
						}
						else
						{
							// Same numbering rule as in GetJoinedById: 1 if free, else the number
							// after a gap. Here num_car is reset to 0 first, so the gap search
							// always runs when 1 is taken.
							CaricoMerciDb.Blank(ref cmd, ref tes1, DbUtils.GetImpoOptions().dit_reg_car, 0);
							item.num_car = 0;
							// Verifichiamo se c'è già una Testata con Numero 00000001
							sql = "SELECT MIN(tes_num) AS codice FROM admin.testate1";
							cmd.CommandText = DbUtils.QueryAdapt(sql);
							cmd.Parameters.Clear();
							OdbcDataReader reader1 = cmd.ExecuteReader();
							while (reader1.Read())
							{
								if (!reader1.IsDBNull(reader1.GetOrdinal("codice")) && reader1.GetInt32(reader1.GetOrdinal("codice")) > 1)
								{
									item.num_car = 1;
								}
							}
							reader1.Close();
							if (item.num_car == 0)
							{
								sql = @"
								SELECT (l.tes_num + 1) AS start_num, (MIN(fr.tes_num) - 1) AS stop_num
								FROM admin.testate1 AS l
								LEFT OUTER JOIN admin.testate1 AS r ON l.tes_num = (r.tes_num - 1)
								LEFT OUTER JOIN admin.testate1 AS fr ON l.tes_num < fr.tes_num
								WHERE r.tes_num IS NULL AND fr.tes_num IS NOT NULL
								GROUP BY l.tes_num, r.tes_num";
								cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
								cmd.Parameters.Clear();
								reader1 = cmd.ExecuteReader();
								while (reader1.Read())
								{
									item.num_car = reader1.GetInt32(reader1.GetOrdinal("start_num"));
								}
								reader1.Close();
							}
							// When neither rule finds a number, tes_num keeps the number proposed
							// by Blank.
							if (item.num_car != 0)
							{
								tes1.tes_num = item.num_car;
							}
						}
						tes1.tes_data = item.data;
						// Fixed supplier code for every production load.
						tes1.tes_cod_for = 3842; // Fisso!!!
						// A zero cod_dep falls back to the active warehouse from the company
						// options.
						tes1.tes_coddep= (item.cod_dep != 0) ? item.cod_dep : DbUtils.GetImpoOptions().dit_dep_attivo;
						tes1.tes_cau = DbUtils.GetImpoOptions().dit_cau_carpro;
						tes1.tes_sez = 1; // Così da separare i DAP....
						tes1.tes_anno = DbUtils.GetImpoOptions().dit_anno;
						DbUtils.SqlWrite(CaricoMerciDb.Write, mode, ref tes1, ref ret);
						// Rileggiamo l'intestazione (mi serve il codice ed il tipo come erano stati proposti....)
						if (!CaricoMerciDb.Search(ref cmd, tes1.tes_anno, tes1.tes_num, ref tes1, false, false))
						{
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);							
						}
						// Scrittura del movimento....
						long serial = 1;
						// serial starts one above the highest mov_serial of the year, and row one
						// above the highest mov_row of this load. Example: highest serial 120
						// gives 121; a load with no movements gives row 1.
						long row = 1;
						cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mov_serial),0) FROM admin.movimen2 WHERE mov_anno = ?", 0);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes1.tes_anno;
						serial += Convert.ToInt64(cmd.ExecuteScalar());
						cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mov_row),0) FROM admin.movimen2 WHERE mov_anno = ? ANd mov_num_car = ? AND mov_tipo = 0", 0);
						cmd.Parameters.Clear();
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes1.tes_anno;
						cmd.Parameters.Add("@num", OdbcType.Int).Value = tes1.tes_num;
						row += Convert.ToInt64(cmd.ExecuteScalar());
						DbUtils.Initialize(ref tes);
						// Trim is called before the empty check, so a null ana_codice throws a
						// NullReferenceException, which the generic catch turns into a 500.
						tes.mov_codice = item.ana_codice.Trim();
						ArtAnagDb ana = new ArtAnagDb();
						if (string.IsNullOrWhiteSpace(tes.mov_codice))
						{
							throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);							
						}
						if (!ArtAnagDb.Search(ref cmd, tes.mov_codice, ref ana, false, false))
						{
							throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
						}
						tes.mov_serial = (int)serial;
						tes.mov_anno = tes1.tes_anno;
						tes.mov_row = (int)row;
						tes.mov_data = tes1.tes_data;
						tes.mov_dep = tes1.tes_coddep;
						tes.mov_cau = tes1.tes_cau;
						tes.mov_rel = (short)MovRel.REL_NIE;
						tes.mov_storico = 1;
						tes.mov_cli_for = tes1.tes_cod_for;
						tes.mov_num_car = tes1.tes_num;
						// The product movement uses the load number as its lot. The unload
						// movements below use each component's lot instead.
						tes.mov_partita = tes1.tes_num;
						tes.mov_n_doc = tes1.tes_n_doc;
						tes.mov_n_fat = tes1.tes_n_fat;
						tes.mov_d_doc = tes1.tes_d_doc;
						tes.mov_d_fat = tes1.tes_d_fat;
						tes.mov_coef_mol = 1.0;
						tes.mov_sez = tes1.tes_sez;
						tes.mov_tab_ope = tes1.tes_tab_ope;
						tes.mov_cod_ope = tes1.tes_cod_ope;
						tes.mov_gruppo = tes1.tes_gruppo;
						tes.mov_note = string.Format("RIF. CARICO N. {0}/{1}", DbUtils.GetShowedNumDoc(tes1.tes_num), tes1.tes_registro);
						tes.mov_tipo = (short)MovTipo.CARICO;
						tes.mov_sco = tes1.tes_sco;
						tes.mov_cms = 0;
						tes.mov_cms = tes1.tes_cms;
						tes.mov_cco = tes1.tes_cco;
						tes.mov_mis = ana.ana_mis;
						tes.mov_iva = ana.ana_iva;
						// The product is loaded with the produced quantity and packages sent by
						// the client, not with dis_qta_prod.
						tes.mov_quantita = item.dis_qta_prodotta;
						tes.mov_colli = item.dis_colli_prodotti;
						// Prezzo deve essere ricavato dalla media dei prezzi....
						if (item.rows != null)
						{
							foreach (DistintaRow rig in item.rows)
							{
								// Adds each component's consumed cost onto the value Initialize
								// left in mov_prezzo. Example: (10 - 0 + 1) * 2 = 22 and (5 - 1 +
								// 0) * 3 = 12 give 34.
								tes.mov_prezzo += ((rig.dis_qta - rig.dis_rimanenza + rig.dis_sfrido) * rig.dis_prezzo);
							}
						}
						if (tes.mov_quantita != 0)
						{
							// Turns the total cost into a unit price: 34 over 4 produced gives
							// 8.5, rounded to five decimals with ties away from zero. With zero
							// produced, mov_prezzo stays the total cost.
							tes.mov_prezzo = Math.Round(tes.mov_prezzo / tes.mov_quantita, 5, MidpointRounding.AwayFromZero);
						}
						MovimentiDb.Recalc(ref tes);
						SerialParam daticlifor1 = null;
						MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref tes, ref daticlifor1);
						// Trovo la bolla di origine e correggo i dati.....
						serial = tes.mov_serial + 1;
						// Recomputes the header totals from its movements, then updates the
						// header.
						CaricoMerciDb.GetTotals(ref cmd, ref tes1);
						DbUtils.SqlWrite(CaricoMerciDb.Write, DbMessage.DB_UPDATE, ref tes1, ref ret);
						// Links the order row named by rig_anno, rig_tipo, rig_n_doc, rig_d_ins
						// and rig_t_ins. This happens only when the order is issued or partly
						// fulfilled and the row has no load yet.
						if (item.rig_anno != 0 && item.rig_n_doc != 0)
						{
							FatRowDb rig = new FatRowDb();
							if (FatRowDb.Search(ref cmd, item.rig_anno, item.rig_tipo, item.rig_n_doc, item.rig_d_ins, item.rig_t_ins, ref rig, false, false, false))
							{
								FattureDb tes2 = new FattureDb();
								if (FattureDb.Search(ref cmd, item.rig_anno, item.rig_tipo, item.rig_n_doc, ref tes2, false, false))
								{
									if (tes2.fat_status == (short)DocStatus.EMESSA || tes2.fat_status == (short)DocStatus.EVASO_PAR)
									{
										if (rig.rig_num_car == 0)
										{
											short status = tes2.fat_status;
											// Quantity still open after this production. Example:
											// ordered 100, already fulfilled 20, produced 30 gives
											// rest 50 and a split. Producing 80 gives rest 0 and
											// marks the whole row.
											double rest = rig.rig_qta - rig.rig_qevasa - item.dis_qta_prodotta;
											// Riga parziale o completa...
											SerialParam daticlifor = null;
											if (rest > 0)
											{
												// Parziale - Divido la riga....
												// Documento diventa di tipo modificabile
												short mode1 = (short)DocStatus.SALVATA;
												// mode1 is passed as the extra argument to
												// FattureDb.Write. It first sets the document to
												// SALVATA, then the document is re-read and written
												// again with that value before its rows change.
												DbUtils.SqlWrite(FattureDb.Write, DbMessage.DB_UPDATE, ref tes2, ref mode1);
												// Rileggo il documento per verifica tipo
												if (!FattureDb.Search(ref cmd, item.rig_anno, item.rig_tipo, item.rig_n_doc, ref tes2, false, false))
												{
													throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
												}
												// Scrivo Documento di tipo da generare ordini....
												DbUtils.SqlWrite(FattureDb.Write, DbMessage.DB_UPDATE, ref tes2, ref mode1);
												// The row is written twice: first as the produced
												// part linked to the new load, then as the open
												// remainder with no load and zero packages.
												rig.rig_num_car = tes1.tes_num;
												rig.rig_qta = item.dis_qta_prodotta;
												rig.rig_colli = item.dis_colli_prodotti;
												rig.Recalc(ref cmd);
												DbUtils.SqlWrite(FatRowDb.Write, DbMessage.DB_INSERT, ref rig, ref daticlifor);
												rig.rig_num_car = 0;
												rig.rig_qta = rest;
												rig.rig_colli = 0;
												// One second is added to the insertion time, so the
												// remainder row gets keys that differ from the
												// produced row.
												rig.rig_t_ins = rig.rig_t_ins + new TimeSpan(0, 0, 1);
												rig.Recalc(ref cmd);
												DbUtils.SqlWrite(FatRowDb.Write, DbMessage.DB_INSERT, ref rig, ref daticlifor);
												// Ripristino lo status precedente...
												mode1 = status;
												// The document is re-read after its rows change,
												// then written back with the status saved in status
												// before the split.
												if (!FattureDb.Search(ref cmd, item.rig_anno, item.rig_tipo, item.rig_n_doc, ref tes2, false, false))
												{
													throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
												}
												DbUtils.SqlWrite(FattureDb.Write, DbMessage.DB_UPDATE, ref tes2, ref mode1);
											}
											else
											{
												// Completa!!!
												rig.rig_num_car = tes1.tes_num;
												// The whole row goes to this load. Only rig_num_car
												// changes before the write.
												DbUtils.SqlWrite(FatRowDb.Write, DbMessage.DB_INSERT, ref rig, ref daticlifor);
											}
										}
									}
								}
							}
						}
						// Scarico e sfrido di magazzino per i componenti della distinta
						if (item.rows != null)
						{
							// Set only by second-choice rows; it decides whether the header totals
							// are recomputed again at the end.
							bool all = false;
							foreach (DistintaRow rig in item.rows)
							{
								// Unloads what the product consumed. Example: dis_qta 10, scrap 1,
								// remainder 2 gives an unload of 7 plus a separate scrap movement
								// of 1.
								if (rig.dis_qta - rig.dis_sfrido - rig.dis_rimanenza != 0)
								{
									DbUtils.Initialize(ref tes);
									tes.mov_codice = rig.dis_slave;
									if (string.IsNullOrWhiteSpace(tes.mov_codice))
									{
										throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
									}
									if (!ArtAnagDb.Search(ref cmd, tes.mov_codice, ref ana, false, false))
									{
										throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
									}
									// Each movement takes the current serial, and serial moves to
									// one past it afterwards, so the movements of one bill get
									// consecutive serials.
									tes.mov_serial = (int)serial;
									tes.mov_anno = tes1.tes_anno;
									tes.mov_data = tes1.tes_data;
									tes.mov_dep = tes1.tes_coddep;
									tes.mov_cau = DbUtils.GetImpoOptions().dit_cau_scapro;
									tes.mov_rel = (short)MovRel.REL_NIE;
									tes.mov_storico = 1;
									tes.mov_cli_for = 0;
									tes.mov_num_car = 0;
									tes.mov_partita = rig.partita;
									tes.mov_coef_mol = 1.0;
									tes.mov_sez = tes1.tes_sez;
									tes.mov_tab_ope = tes1.tes_tab_ope;
									tes.mov_cod_ope = tes1.tes_cod_ope;
									tes.mov_gruppo = tes1.tes_gruppo;
									tes.mov_tipo = (short)MovTipo.SCARICO;
									tes.mov_mis = ana.ana_mis;
									tes.mov_iva = ana.ana_iva;
									// Packages unloaded are the component's packages minus the
									// remaining packages.
									tes.mov_colli = (rig.colli - rig.dis_colli_rimanenza);
									tes.mov_quantita = rig.dis_qta - rig.dis_sfrido - rig.dis_rimanenza;
									tes.mov_prezzo = rig.dis_prezzo;
									MovimentiDb.Recalc(ref tes);
									daticlifor1 = null;
									MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref tes, ref daticlifor1);
									serial = tes.mov_serial + 1;
								}
								// Sfrido....
								if (rig.dis_sfrido != 0)
								{
									DbUtils.Initialize(ref tes);
									tes.mov_codice = rig.dis_slave;
									if (string.IsNullOrWhiteSpace(tes.mov_codice))
									{
										throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
									}
									if (!ArtAnagDb.Search(ref cmd, tes.mov_codice, ref ana, false, false))
									{
										throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
									}
									tes.mov_serial = (int)serial;
									tes.mov_anno = tes1.tes_anno;
									tes.mov_data = tes1.tes_data;
									tes.mov_dep = tes1.tes_coddep;
									// Scrap is written as an unload with the scrap cause and the
									// component's lot and price.
									tes.mov_cau = DbUtils.GetImpoOptions().dit_cau_sfipro;
									tes.mov_rel = (short)MovRel.REL_NIE;
									tes.mov_storico = 1;
									tes.mov_cli_for = 0;
									tes.mov_num_car = 0;
									tes.mov_partita = rig.partita;
									tes.mov_coef_mol = 1.0;
									tes.mov_sez = tes1.tes_sez;
									tes.mov_tab_ope = tes1.tes_tab_ope;
									tes.mov_cod_ope = tes1.tes_cod_ope;
									tes.mov_gruppo = tes1.tes_gruppo;
									tes.mov_tipo = (short)MovTipo.SCARICO;
									tes.mov_mis = ana.ana_mis;
									tes.mov_iva = ana.ana_iva;
									tes.mov_quantita = rig.dis_sfrido;
									tes.mov_prezzo = rig.dis_prezzo;
									MovimentiDb.Recalc(ref tes);
									daticlifor1 = null;
									MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref tes, ref daticlifor1);
									serial = tes.mov_serial + 1;
								}
								// Secondo Scelta da salvare in testata del DAP.... come carico...
								if (rig.dis_sec_scelta != 0)
								{
									all = true;
									// row is increased by the current highest mov_row of this load
									// instead of being set to it. Example: row 2 with highest 2
									// gives 4.
									cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mov_row),0) FROM admin.movimen2 WHERE mov_anno = ? ANd mov_num_car = ? AND mov_tipo = 0", 0);
									cmd.Parameters.Clear();
									cmd.Parameters.Add("@anno", OdbcType.Int).Value = tes1.tes_anno;
									cmd.Parameters.Add("@num", OdbcType.Int).Value = tes1.tes_num;
									row += Convert.ToInt64(cmd.ExecuteScalar());
									DbUtils.Initialize(ref tes);
									tes.mov_codice = rig.dis_slave;
									if (string.IsNullOrWhiteSpace(tes.mov_codice))
									{
										throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
									}
									if (!ArtAnagDb.Search(ref cmd, tes.mov_codice, ref ana, false, false))
									{
										throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
									}
									tes.mov_serial = (int)serial;
									tes.mov_anno = tes1.tes_anno;
									// Second-choice quantity is loaded onto the same header as the
									// product, with the load number as its lot and the component's
									// price.
									tes.mov_row = (int)row;
									tes.mov_data = tes1.tes_data;
									tes.mov_dep = tes1.tes_coddep;
									tes.mov_cau = tes1.tes_cau;
									tes.mov_rel = (short)MovRel.REL_NIE;
									tes.mov_storico = 1;
									tes.mov_cli_for = tes1.tes_cod_for;
									tes.mov_num_car = tes1.tes_num;
									tes.mov_partita = tes1.tes_num;
									tes.mov_n_doc = tes1.tes_n_doc;
									tes.mov_n_fat = tes1.tes_n_fat;
									tes.mov_d_doc = tes1.tes_d_doc;
									tes.mov_d_fat = tes1.tes_d_fat;
									tes.mov_coef_mol = 1.0;
									tes.mov_sez = tes1.tes_sez;
									tes.mov_tab_ope = tes1.tes_tab_ope;
									tes.mov_cod_ope = tes1.tes_cod_ope;
									tes.mov_gruppo = tes1.tes_gruppo;
									tes.mov_note = string.Format("RIF. CARICO N. {0}/{1}", DbUtils.GetShowedNumDoc(tes1.tes_num), tes1.tes_registro);
									tes.mov_tipo = (short)MovTipo.CARICO;
									tes.mov_sco = tes1.tes_sco;
									tes.mov_cms = 0;
									tes.mov_cms = tes1.tes_cms;
									tes.mov_cco = tes1.tes_cco;
									tes.mov_mis = ana.ana_mis;
									tes.mov_iva = ana.ana_iva;
									tes.mov_quantita = rig.dis_sec_scelta;
									tes.mov_colli = rig.dis_colli_sec_scelta;
									tes.mov_prezzo = rig.dis_prezzo;
									MovimentiDb.Recalc(ref tes);
									daticlifor1 = null;
									MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref tes, ref daticlifor1);
									serial = tes.mov_serial + 1;
								}
							}
							// Recomputes the header totals again so they include the second-choice
							// loads written after the first update.
							if (all)
							{
								// Scrittura della testata del carico dai movimenti correnti
								CaricoMerciDb.GetTotals(ref cmd, ref tes1);
								DbUtils.SqlWrite(CaricoMerciDb.Write, DbMessage.DB_UPDATE, ref tes1, ref ret);
							}
						}
						// Leggo solo gli ordini senza carico dove tutti gli articoli sono presenti come distinte.....
						sql = @"
						SELECT * 
						FROM admin.fatrow2 AS r";
						// Returns rows of the same order that have no load, are not fully
						// fulfilled and whose article has at least one component. These rows are
						// appended once per posted bill, so bills on the same order add the same
						// rows again.
						cmd.CommandText = DbUtils.QueryAdapt(sql +
						"\nWHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? AND rig_num_car = 0 " +
						" AND rig_qta > rig_qevasa AND (SELECT COUNT(*) FROM admin.distinta WHERE dis_master = r.rig_art) > 0" +
						"\nORDER BY rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins");
						cmd.Parameters.Clear();
						// When the posted bill has no order keys (zeros), these parameters are
						// zero as well.
						cmd.Parameters.Add("anno", OdbcType.Int).Value = item.rig_anno;
						cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = item.rig_tipo;
						cmd.Parameters.Add("numdoc", OdbcType.Int).Value = item.rig_n_doc;
						OdbcDataReader reader = cmd.ExecuteReader();
						while (reader.Read())
						{
							FatRowDb it = new FatRowDb();
							DbUtils.SqlRead(ref reader, ref it, FatRowDb.GetJoinExcludeFields());
							if (retval.Data == null)
							{
								retval.Data = new List<FatRowDb>();
							}
							retval.Data.Add(it);
							retval.RecordsTotal++;
						}
						reader.Close();
					}
					conn.Close();
				}
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int code = 0;
				if (ex.Errors.Count > 0)
				{
					code = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
					+ ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			return (retval);
		}
		#endregion

		#region ROUTE....
		/// <summary>
		/// Produces the production requirements report for one document as a PDF and returns it
		/// base64-encoded in rep_data, with the file name in rep_name.
		/// </summary>
		[HttpGet, Route("api/distinte/fabbisogno/{anno}/{tipo}/{numdoc}")]
		public FacileJson<Reports> Fabbisogno(int anno, short tipo, int numdoc)
		{
			FacileJson<Reports> retval = new FacileJson<Reports>();
			try
			{
				FattureDb head = new FattureDb();
				OdbcCommand cmd = null;
				// Confirms that the document exists before opening the report, and takes its type,
				// number, register and date for the header parameters.
				if (!FattureDb.Search(ref cmd, anno, tipo, numdoc, ref head, false, false))
				{
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
				}
				Crystal crystal = new Crystal();
				crystal.CryOpen("prelievo_produzione.rpt", "Fabbisogno Produzione Ordine");
				// The report connects through its own DSN-less connection, using the startup user
				// and password.
				crystal.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(0, true), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);
				// Doubled braces in string.Format produce literal braces, as the report's field
				// syntax needs. Example: anno 5, tipo 2, numdoc 9 gives {fatrow.rig_anno} = 5 AND
				// {fatrow.rig_tipo} = 2 AND {fatrow.rig_n_doc} =  9.
				crystal.CrySelect(string.Format("{{fatrow.rig_anno}} = {0} AND {{fatrow.rig_tipo}} = {1} AND {{fatrow.rig_n_doc}} =  {2}", anno, tipo, numdoc), "");
				crystal.CryStringParam("Ditta", "", string.Format("Ditta : {0} - {1}", DbUtils.GetImpoOptions().dit_codice, DbUtils.GetImpoOptions().dit_desc));
				crystal.CryStringParam("NumDoc", "", DbUtils.GetDecoratedNumDoc(head.fat_tipo, head.fat_n_doc, head.fat_registro, head.fat_d_doc));
				crystal.CryDateParam("DataDoc", "", head.fat_d_doc);
				crystal.CryEsegui();
				crystal.CryClose();
				Reports output = new Reports();
				output.rep_name = crystal.pdf_file;
				// The PDF is read whole into memory and encoded before the file is deleted. Data
				// holds exactly one Reports item.
				output.rep_data = Convert.ToBase64String(System.IO.File.ReadAllBytes(crystal.pdf_path + "/" + crystal.pdf_file));
				System.IO.File.Delete(crystal.pdf_path + "/" + crystal.pdf_file);
				if (retval.Data == null)
				{
					retval.Data = new List<Reports>();
				}
				retval.Data.Add(output);
				retval.RecordsTotal++;
			}
			catch (RsaException ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (OdbcException ex)
			{
				int code = 0;
				if (ex.Errors.Count > 0)
				{
					code = ex.Errors[0].NativeError;
				}
				RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			catch (HttpResponseException ex)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": "
					+ ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}
			return (retval);
		}
		#endregion
	}
}
