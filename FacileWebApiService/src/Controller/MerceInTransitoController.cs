/*
 * Serves HTTP endpoints that read documents and their rows from an ODBC database and write
 * document headers and stock movements back. The three GET methods share one pattern: fill in any
 * missing dates, open a connection, run a positional-parameter query through DbUtils.QueryAdapt,
 * and turn each result row into an ExpandoObject with trimmed strings, counting rows in
 * RecordsTotal. Post groups incoming documents by the year of their first row and writes them
 * through one connection per year. AddMovToCar turns movements into rows attached to an existing
 * receipt, numbering them and deriving net prices and costs. Every method maps failures to the
 * same RsaResponse error bodies.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Dynamic;
using FacileWebApiService.Helpers;
using FacileWebApiService.ViewModel;
using FacileWebApiService.Models;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Controller
{
	/// <summary>
	/// Lets browsers call these endpoints from any origin, with any header and any HTTP method.
	/// </summary>
	[System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*")]
	public class MerceInTransitoController : RsaApiController
	{

		/// <summary>
		/// Returns headers of type 9 sent from depot coddep, with status 1, or status 4 with
		/// fat_rag = 1, dated between start and stop and belonging to the configured year. The
		/// start and stop segments of the route are optional.
		/// </summary>
		[HttpGet]
		[Route("api/merceintransito/getorders/{coddep}")]
		[Route("api/merceintransito/getorders/{coddep}/{start}")]
		[Route("api/merceintransito/getorders/{coddep}/{start}/{stop}")]

		public GenericJson GetOrders(int coddep, DateTime? start = null, DateTime? stop=null)
		{
			try
			{
				// Missing bounds cover the whole configured year. For example, with dit_anno 2023
				// and no dates given, the range is 1 Jan 2023 to 31 Dec 2023. The query also
				// requires fat_anno = dit_anno, so a range set wholly in another year returns no
				// rows.
				if (start == null)
					start = new DateTime(DbUtils.GetImpoOptions().dit_anno, 1, 1);
				if (stop == null)
					stop = new DateTime(DbUtils.GetImpoOptions().dit_anno, 12, 31);
				// GetConnectionString is called with 0 here, while Post passes a real year. The
				// using block closes the connection even if the query throws.
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
				{
					connection.Open();
					OdbcCommand command = new OdbcCommand
					{
						Connection = connection
					};
					var gj = new GenericJson();
					command.CommandText = DbUtils.QueryAdapt(@"
						SELECT fat_anno, fat_n_doc, fat_registro, fat_d_doc, fat_inte, TRIM(for_desc) AS for_desc, fat_dest, fat_status, fat_tot_qta, fat_d_consegna, fat_destinazione, fat_sez, fat_rag, fat_tipo 
						FROM admin.fatture2 
						LEFT JOIN admin.fornito1 ON for_codice = fat_inte 
						WHERE fat_tipo = 9 AND (fat_status = 1 OR (fat_status = 4 AND fat_rag = 1)) AND fat_d_doc BETWEEN ? AND ? AND fat_dep_origine = ? AND fat_anno = ?
						ORDER BY fat_d_doc");
					// ODBC binds '?' markers by position, not by name, so these Add calls must
					// stay in the same order as the markers: start, stop, depot, year.
					command.Parameters.Clear();
					command.Parameters.Add("@start", OdbcType.DateTime).Value = start;
					command.Parameters.Add("@stop", OdbcType.DateTime).Value = stop;
					command.Parameters.Add("@dep", OdbcType.Int).Value = coddep;
					command.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
					var reader = command.ExecuteReader();
					while (reader.Read())
					{
						// Each row becomes a dynamic object keyed by column name. String values
						// are trimmed because fixed-width columns come back padded, and non-string
						// values, including DBNull, are passed through unchanged.
						IDictionary<string, object> d = new ExpandoObject();
						for (int i = 0; i < reader.FieldCount; i++)
						{
							object value = reader.GetValue(i);
							if (value is string s)
								d.Add(reader.GetName(i), s.Trim());
							else
								d.Add(reader.GetName(i), value);
						}
						// Data is created only when the first row arrives, so an empty result
						// returns Data as null with RecordsTotal 0.
						if (gj.Data == null)
							gj.Data = new List<ExpandoObject>();
						gj.Data.Add((ExpandoObject)d);
						gj.RecordsTotal++;
					}
					reader.Close();
					connection.Close();
					return gj;

				}
			}
			catch (RsaException e)
			{
				// Application errors become a 500 response that carries the exception's own error
				// code and stack trace.
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.RSA_EXCEPTION,
					e.GetError(),
					e.Message,
					e.GetStackTrace()
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException dbEx)
			{
				// The first driver error supplies the native code. If the error list is empty, the
				// code is 0.
				int err = 0;
				if(dbEx.Errors.Count > 0)
					err = dbEx.Errors[0].NativeError;
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.ODBC_EXCEPTION,
					err,
					dbEx.Message,
					dbEx.StackTrace
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException rspEx)
			{
				// HttpResponseExceptions already hold their intended status, so they are logged
				// and rethrown unchanged. This catch must stay ahead of the Exception catch, or
				// those responses would be rewrapped as 500.
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + rspEx.GetType().FullName + ": " + rspEx.Message + "\n" + rspEx.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				// Any other failure becomes a 500 response with error code 0.
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.GENERIC_EXCEPTION,
					0,
					ex.Message,
					ex.StackTrace
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
		}

		/// <summary>
		/// Returns headers of type 1 or 2 whose movement reason belongs to depot coddep, with
		/// status 1 or 3 and fat_rel = 0. A header qualifies if it is flagged in transit or is
		/// dated inside the range. In-transit headers are therefore returned whatever their date,
		/// but still only for the configured year.
		/// </summary>
		[HttpGet]
		[Route("api/merceintransito/getddt/{coddep}")]
		[Route("api/merceintransito/getddt/{coddep}/{start}")]
		[Route("api/merceintransito/getddt/{coddep}/{start}/{stop}")]

		public GenericJson GetDdt(int coddep, DateTime? start = null, DateTime? stop = null)
		{
			try
			{
				if (start == null)
					start = new DateTime(DbUtils.GetImpoOptions().dit_anno, 1, 1);
				if (stop == null)
					stop = new DateTime(DbUtils.GetImpoOptions().dit_anno, 12, 31);
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
				{
					connection.Open();
					OdbcCommand command = new OdbcCommand
					{
						Connection = connection
					};
					var gj = new GenericJson();
					// The inner joins drop headers that have no matching reason in caumaga1 or no
					// origin depot in depositi.
					command.CommandText = DbUtils.QueryAdapt(@"
						SELECT fat_anno, fat_tipo, fat_n_doc, fat_registro, fat_d_doc, fat_inte, fat_dest, fat_status, fat_tot_qta, fat_d_consegna, fat_destinazione, fat_sez, fat_dep_origine, TRIM(dep_desc) AS dep_desc, fat_rag, fat_in_transito
						FROM admin.fatture2
						INNER JOIN admin.caumaga1 ON cau_codice = fat_mag
						INNER JOIN admin.depositi ON dep_codice = fat_dep_origine
						WHERE fat_tipo IN (1,2) AND ((fat_status IN (1,3) AND fat_in_transito = ?)  OR ((fat_status IN (1,3) AND fat_d_doc BETWEEN ? AND ?))) AND fat_rel = 0 AND cau_dep = ? AND fat_anno = ?
						ORDER BY fat_d_doc");
					// These parameters follow the marker order: the in-transit flag (always true),
					// start, stop, depot, year.
					command.Parameters.Clear();
					command.Parameters.Add("@transito", OdbcType.Bit).Value = true;
					command.Parameters.Add("@start", OdbcType.DateTime).Value = start;
					command.Parameters.Add("@stop", OdbcType.DateTime).Value = stop;
					command.Parameters.Add("@dep", OdbcType.Int).Value = coddep;
					command.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
					var reader = command.ExecuteReader();
					while (reader.Read())
					{
						IDictionary<string, object> d = new ExpandoObject();
						for (int i = 0; i < reader.FieldCount; i++)
						{
							object value = reader.GetValue(i);
							if (value is string s)
								d.Add(reader.GetName(i), s.Trim());
							else
								d.Add(reader.GetName(i), value);
						}
						if (gj.Data == null)
							gj.Data = new List<ExpandoObject>();
						gj.Data.Add((ExpandoObject)d);
						gj.RecordsTotal++;
					}
					reader.Close();
					connection.Close();
					return gj;
				}
			}
			catch (RsaException e)
			{
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.RSA_EXCEPTION,
					e.GetError(),
					e.Message,
					e.GetStackTrace()
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException dbEx)
			{
				int err = 0;
				if (dbEx.Errors.Count > 0)
					err = dbEx.Errors[0].NativeError;
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.ODBC_EXCEPTION,
					err,
					dbEx.Message,
					dbEx.StackTrace
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException rspEx)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + rspEx.GetType().FullName + ": " + rspEx.Message + "\n" + rspEx.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.GENERIC_EXCEPTION,
					0,
					ex.Message,
					ex.StackTrace
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
		}

		/// <summary>
		/// Returns the rows of one document, chosen by year, type and number, in insertion date and
		/// time order. Each row carries article details and an image when one exists.
		/// </summary>
		[HttpGet]
		[Route("api/merceintransito/getrows/{anno}/{tipo}/{num}")]
		public GenericJson GetRows(int anno, short tipo, int num)
		{
			try
			{

				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
				{
					connection.Open();
					OdbcCommand command = new OdbcCommand
					{
						Connection = connection
					};
					var gj = new GenericJson();
					// Both joins are LEFT joins, so a row whose article is missing still comes
					// back. In that case ISNULL turns a missing ana_no_eti_print into 0, and
					// img_data arrives as NULL.
					command.CommandText = DbUtils.QueryAdapt(
						@"SELECT rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins, rig_art, rig_newdes, rig_qta, rig_qevasa, rig_prezzo, rig_sconto1, rig_sconto2,
						rig_sconto3, rig_sconto4, rig_sconto5, rig_sconto6, rig_sconto7, rig_scomerce, rig_scovalore , rig_iva, rig_mis, ISNULL(ana_no_eti_print, 0) AS ana_no_eti_print, img_data
						FROM admin.fatrow2
						LEFT JOIN admin.artanag ON rig_art = ana_codice
						LEFT JOIN admin.artimag2 ON rig_art = img_codice AND img_formato = 1
						WHERE  rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ?
						ORDER BY rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins
					");
					command.Parameters.Clear();
					command.Parameters.Add("@anno", OdbcType.Int).Value = anno;
					command.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
					command.Parameters.Add("@num", OdbcType.Int).Value = num;
					var reader = command.ExecuteReader();
					while (reader.Read())
					{
						IDictionary<string, object> d = new ExpandoObject();
						for (int i = 0; i < reader.FieldCount; i++)
						{
							object value = reader.GetValue(i);
							// Image bytes are sent as a Base64 string so they fit in JSON. A NULL
							// image arrives as DBNull, which is not null and not byte[], so it is
							// added unchanged.
							if (reader.GetName(i) == "img_data" && value != null)
							{
								if (value is byte[] bytes)
								{
									d.Add(reader.GetName(i), Convert.ToBase64String(bytes));
								}
								else
								{
									d.Add(reader.GetName(i), value);
								}
							}
							else
							{ 
								if (value is string s)
									d.Add(reader.GetName(i), s.Trim());
								else
									d.Add(reader.GetName(i), value);
							}
						}
						if (gj.Data == null)
							gj.Data = new List<ExpandoObject>();
						gj.Data.Add((ExpandoObject)d);
						gj.RecordsTotal++;
					}
					reader.Close();
					connection.Close();
					return gj;

				}
			}
			catch (RsaException e)
			{
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.RSA_EXCEPTION,
					e.GetError(),
					e.Message,
					e.GetStackTrace()
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException dbEx)
			{
				int err = 0;
				if (dbEx.Errors.Count > 0)
					err = dbEx.Errors[0].NativeError;
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.ODBC_EXCEPTION,
					err,
					dbEx.Message,
					dbEx.StackTrace
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException rspEx)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + rspEx.GetType().FullName + ": " + rspEx.Message + "\n" + rspEx.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.GENERIC_EXCEPTION,
					0,
					ex.Message,
					ex.StackTrace
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}


		}
		/// <summary>
		/// Inserts document headers through DocumentHeadInfo.Write and returns them without their
		/// rows. The checks before try throw 400 directly, while the checks inside the loop pass
		/// through the HttpResponseException catch.
		/// </summary>
		public FacileJson<DocumentHeadInfo> Post([FromBody] FacileJson<DocumentHeadInfo> value)
		{

			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			// The declared count must match the list, so a client that sends 3 documents must send
			// RecordsTotal 3.
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			try
			{
				FacileJson<DocumentHeadInfo> ret = new FacileJson<DocumentHeadInfo>();
				// Holds the distinct years taken from the first row of each document, in the order
				// they first appear.
				List<int> anni = new List<int>();

				foreach (DocumentHeadInfo r in value.Data)
				{
					if (r.anno == 0)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Anno non presente");
					if (r.row_list == null || r.row_list.Count == 0)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Righe documento non presenti");
					// The header year may equal or exceed its first row's year, but may not be
					// earlier. Only row_list[0] is checked.
					if (r.anno < r.row_list[0].rig_anno)
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Anno non corrispondente");
					bool found = false;
					foreach (int anno in anni)
						if (anno == r.row_list[0].rig_anno)
						{
							found = true;
							break;
						}
					if (found == false)
						anni.Add(r.row_list[0].rig_anno);

				}
				// Each year gets its own connection string. For example, documents whose first
				// rows fall in 2023, 2024 and 2023 produce the list [2023, 2024]. Documents 1 and
				// 3 are then written on the first connection and document 2 on the second, so the
				// response order is 1, 3, 2.
				foreach (var anno in anni)
				{
					using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(anno, false)))
					{
						connection.Open();
						OdbcCommand command = new OdbcCommand
						{
							Connection = connection
						};
						foreach (DocumentHeadInfo r in value.Data)
						{
							if (r.row_list != null && r.row_list[0].rig_anno == anno)
							{
								object nulld = null;
								DocumentHeadInfo _dhi = r;
								DbUtils.SqlWrite
								(
									ref command,
									new WriteDel<DocumentHeadInfo, object>(DocumentHeadInfo.Write),
									DbMessage.DB_INSERT,
									ref _dhi,
									ref nulld,
									false,
									false
								);

								if (ret.Data == null)
									ret.Data = new List<DocumentHeadInfo>();

								// Rows are cleared from the returned copy only after the write, so
								// the response echoes headers only.
								_dhi.row_list = null;
								ret.Data.Add(_dhi);
								ret.RecordsTotal++;

							}
						}
					}
				}
				return ret;
			}
			catch (RsaException e)
			{
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.RSA_EXCEPTION,
					e.GetError(),
					e.Message,
					e.GetStackTrace()
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException dbEx)
			{
				int err = 0;
				if (dbEx.Errors.Count > 0)
					err = dbEx.Errors[0].NativeError;
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.ODBC_EXCEPTION,
					err,
					dbEx.Message,
					dbEx.StackTrace
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException rspEx)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + rspEx.GetType().FullName + ": " + rspEx.Message + "\n" + rspEx.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.GENERIC_EXCEPTION,
					0,
					ex.Message,
					ex.StackTrace
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
		}

		/// <summary>
		/// Appends each incoming movement as a row of an existing receipt. Receipt header fields,
		/// article data and the movement's own values are combined into the new row, which is
		/// inserted and returned.
		/// </summary>
		public FacileJson<MovimentiDb> AddMovToCar([FromBody] FacileJson<MovimentiDb> value)
		{
			if (value == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			if (value.Data.Count != value.RecordsTotal)
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
			try
			{
				using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
				{
					connection.Open();
					OdbcCommand command = new OdbcCommand
					{
						Connection = connection
					};

					FacileJson<MovimentiDb> ret = new FacileJson<MovimentiDb>();


					// A value of -1 means no row number has been read yet. lastMov records which
					// receipt the current counter belongs to.
					int nConsMov = -1;
					MovimentiDb lastMov = null;
					foreach (MovimentiDb mov in value.Data)
					{
						
						if (string.IsNullOrWhiteSpace(mov.mov_codice))
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Articolo non presente");
						// Quantities whose absolute value is below 0.0001 count as absent.
						// Negative quantities are accepted.
						if (Math.Abs(mov.mov_quantita) < 0.0001)
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Quantità non presente");
						// Only movements of type 0 with a receipt number pass this check.
						if(mov.mov_tipo != 0 || mov.mov_num_car == 0)
							throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Numero carico non indicato");
						
						CaricoMerciDb Carico = new CaricoMerciDb();
						// A year of 0 is replaced by the configured year before the receipt
						// lookup, so the lookup and the numbering query both use the filled-in
						// year.
						if(mov.mov_anno == 0)
							mov.mov_anno = DbUtils.GetImpoOptions().dit_anno;
						// A missing receipt is raised as RsaException, so the caller sees a 500
						// with the not-found code rather than a 404.
						if (!CaricoMerciDb.Search(ref command, mov.mov_anno, mov.mov_num_car, ref Carico, false, false))
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr, 362, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Controller\\MerceInTransitoController.cs", "AddMovToCar");

						// The highest existing row number is read for the first movement and
						// again whenever the receipt year or number changes. Movements for the
						// same receipt keep counting up from it.
						if (nConsMov == -1 || lastMov.mov_anno != mov.mov_anno || lastMov.mov_num_car != mov.mov_num_car)
						{
							lastMov = mov;
							// COALESCE yields 0 when the receipt has no rows, so its first new row
							// gets number 1. If the current maximum is 5, two movements get rows 6
							// and 7. Each row is written before the next movement is read, so a
							// later re-read also counts rows this call has added.
							command.CommandText = "SELECT COALESCE(MAX(mov_row),0) FROM admin.movimen2 WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 0";
							command.Parameters.Clear();
							command.Parameters.Add("@anno", OdbcType.Int).Value = mov.mov_anno != 0 ? mov.mov_anno : DbUtils.GetImpoOptions().dit_anno;
							command.Parameters.Add("@numcar", OdbcType.Int).Value = mov.mov_num_car;
							nConsMov = (int)command.ExecuteScalar();
						}

						ArtAnagDb Ana = new ArtAnagDb();
						CodivaDb Iva = new CodivaDb();
						if (!ArtAnagDb.Search(ref command, mov.mov_codice, ref Ana, false, false))
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr, 375, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Controller\\MerceInTransitoController.cs", "AddMovToCar");
						if (!CodivaDb.Search(ref command, Ana.ana_iva, ref Iva, false))
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr, 376, "C:\\RSA.NET\\FacileWepApiServices\\FacileWebApiService\\Controller\\MerceInTransitoController.cs", "AddMovToCar");

						MovimentiDb CarRow = new MovimentiDb();
						// Blank sets the row's defaults first. The assignments below then
						// overwrite the fields taken from the receipt header and the incoming
						// movement.
						MovimentiDb.Blank(ref command, ref CarRow, true, 0);
					
						CarRow.mov_anno = Carico.tes_anno;
						CarRow.mov_data = Carico.tes_data;
						CarRow.mov_dep = Carico.tes_coddep;
						CarRow.mov_cau = Carico.tes_cau;
						CarRow.mov_mis = Ana.ana_mis;
						CarRow.mov_rel = 1;
						CarRow.mov_storico = 1;
						CarRow.mov_cli_for = Carico.tes_cod_for;
						CarRow.mov_codice = mov.mov_codice;
						CarRow.mov_n_doc = Carico.tes_n_doc;
						CarRow.mov_n_fat = Carico.tes_n_fat;
						CarRow.mov_d_doc = Carico.tes_d_doc;
						CarRow.mov_d_fat = Carico.tes_d_fat;
						CarRow.mov_coef_mol = 1;
						CarRow.mov_quantita = mov.mov_quantita;
						CarRow.mov_pimp = mov.mov_prezzo;
						CarRow.mov_prezzo = mov.mov_prezzo;
						CarRow.mov_colli = mov.mov_colli;
						CarRow.mov_sco_mer =mov.mov_sco_mer ;
						CarRow.mov_sco_val = mov.mov_sco_val;
						CarRow.mov_sez = Carico.tes_sez;
						CarRow.mov_iva = Ana.ana_iva;
						CarRow.mov_tab_ope = Carico.tes_tab_ope;
						CarRow.mov_cod_ope = Carico.tes_cod_ope;
						CarRow.mov_gruppo = Carico.tes_gruppo;

						// When the article's price includes VAT, its VAT code has iva_tip 1 and
						// the receipt has tes_oroold 0, the VAT is taken out of mov_pimp. The
						// price stays unchanged in mov_prezzo.
						if (Ana.ana_iva_inclusa == 1 && Iva.iva_tip == 1 && Carico.tes_oroold == 0)
						{
							short nPuntiDecimali = 4;
							if (DbUtils.GetImpoOptions().dit_anno < 2002)
								nPuntiDecimali = 2;
							// For example, a price of 122 at 22% gives 122 / 1.22 = 100.0000. The
							// result has 4 decimals, or 2 when the configured year is before 2002.
							CarRow.mov_pimp = Math.Round(CarRow.mov_pimp / (1.0 + Iva.iva_aliq / 100.0), nPuntiDecimali, MidpointRounding.AwayFromZero);
						}
						CarRow.mov_note = String.Format("RIF. CARICO N. {0}/{1}", DbUtils.GetShowedNumDoc(Carico.tes_num), Carico.tes_registro);
						CarRow.mov_tipo = (short)MovTipo.CARICO;
						
						CarRow.mov_sco = Carico.tes_sco;
						CarRow.mov_sco1 = mov.mov_sco1;
						CarRow.mov_sco2 = mov.mov_sco2;
						CarRow.mov_sco3 = mov.mov_sco3;
						CarRow.mov_sco4 = mov.mov_sco4;
						CarRow.mov_sco5 = mov.mov_sco5;
						CarRow.mov_sco6 = mov.mov_sco6;
						CarRow.mov_sco7 = mov.mov_sco7;
						// Runs only when TestIfZero(2) does not report tes_tra as zero. It relies
						// on mov_sco and mov_sco1..7 having been assigned above.
						if (!Carico.tes_tra.TestIfZero(2))
						{
							short nPuntiDecimali = 2;
							if (DbUtils.GetImpoOptions().dit_anno < 2002)
								nPuntiDecimali = 0;
							// The discounts are applied in a cascade, each on the result of the
							// one before, and rounded at every step to 4 decimals, or 2 before
							// 2002. For example, a price of 100 with mov_sco 10 and mov_sco1 5
							// gives 90, then 85.5.
							double nNewPimp = Math.Round(CarRow.mov_prezzo - (CarRow.mov_prezzo * CarRow.mov_sco / 100.0), nPuntiDecimali + 2, MidpointRounding.AwayFromZero);
							nNewPimp = Math.Round(nNewPimp - (nNewPimp * CarRow.mov_sco1 / 100.0), nPuntiDecimali + 2, MidpointRounding.AwayFromZero);
							nNewPimp = Math.Round(nNewPimp - (nNewPimp * CarRow.mov_sco2 / 100.0), nPuntiDecimali + 2, MidpointRounding.AwayFromZero);
							nNewPimp = Math.Round(nNewPimp - (nNewPimp * CarRow.mov_sco3 / 100.0), nPuntiDecimali + 2, MidpointRounding.AwayFromZero);
							nNewPimp = Math.Round(nNewPimp - (nNewPimp * CarRow.mov_sco4 / 100.0), nPuntiDecimali + 2, MidpointRounding.AwayFromZero);
							nNewPimp = Math.Round(nNewPimp - (nNewPimp * CarRow.mov_sco5 / 100.0), nPuntiDecimali + 2, MidpointRounding.AwayFromZero);
							nNewPimp = Math.Round(nNewPimp - (nNewPimp * CarRow.mov_sco6 / 100.0), nPuntiDecimali + 2, MidpointRounding.AwayFromZero);
							nNewPimp = Math.Round(nNewPimp - (nNewPimp * CarRow.mov_sco7 / 100.0), nPuntiDecimali + 2, MidpointRounding.AwayFromZero);
							// The extra cost is tes_tra percent of the net unit price. For
							// example, 85.5 at tes_tra 3 gives 2.565.
							nNewPimp = Math.Round(nNewPimp * (Carico.tes_tra / 100.0), nPuntiDecimali + 2, MidpointRounding.AwayFromZero);
							// The extra cost is multiplied by the quantity without further
							// rounding. For example, 2.565 for 4 units gives 10.26.
							CarRow.mov_spese = nNewPimp * mov.mov_quantita;
						}
						CarRow.mov_conai = mov.mov_conai;
						CarRow.mov_raee = mov.mov_raee;
						CarRow.mov_accise = mov.mov_accise;
						CarRow.mov_contrassegni = mov.mov_contrassegni;
						CarRow.mov_num_car = Carico.tes_num;
						CarRow.mov_partita = Carico.tes_num;
						CarRow.mov_tara_imballo = mov.mov_tara_imballo;
						CarRow.mov_tara_altre = mov.mov_tara_altre;
						CarRow.mov_tara = mov.mov_tara;


					// Pre-increment gives this row the next number after the last one read or
					// assigned for the same receipt.
					CarRow.mov_row = ++nConsMov;

						SerialParam nul = null;
						// The same command object is reused for the lookups and this insert. The
						// inserted row is then added to the response with all its derived fields.
						MovimentiDb.Write(ref command, DbMessage.DB_INSERT, ref CarRow, ref nul, false);

						if (ret.Data == null)
							ret.Data = new List<MovimentiDb>();
						ret.Data.Add(CarRow);
						ret.RecordsTotal++;
					}
					connection.Close();
					return ret;
				}
			}
			catch (RsaException e)
			{
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.RSA_EXCEPTION,
					e.GetError(),
					e.Message,
					e.GetStackTrace()
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (OdbcException dbEx)
			{
				int err = 0;
				if (dbEx.Errors.Count > 0)
					err = dbEx.Errors[0].NativeError;
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.ODBC_EXCEPTION,
					err,
					dbEx.Message,
					dbEx.StackTrace
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
			catch (HttpResponseException rspEx)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + rspEx.GetType().FullName + ": " + rspEx.Message + "\n" + rspEx.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse rsaResponse = new RsaResponse
				(
					ExceptionsType.GENERIC_EXCEPTION,
					0,
					ex.Message,
					ex.StackTrace
				);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResponse);
			}
		}
	}
}
