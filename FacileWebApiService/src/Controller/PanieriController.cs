using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Every origin, header and method is allowed, so any site's browser scripts can call these
    /// endpoints directly.
    /// </summary>
    [System.Web.Http.Cors.EnableCors("*", "*", "*")]
    public class PanieriController : RsaApiController
    {

		/// <summary>
		/// Funzione per la ricerca deglaipanieri in sync 
		/// </summary>
		/// <param name="limit">
		/// Numero di righe successive che tornerà la riga corrente 
		/// (se 0 torna solo una riga)
		/// Default: 0
		/// </param>
		/// <param name="offset">
		/// Offset da questa riga ai limit successivi da tornare
		/// Default: 0
		/// </param>
		/// <param name="data">
		/// Filtro sulla data di ultima modifica del record
		/// Se si usa un limit=0, il parametro data rimane attivo e restituesce tutti
		/// i panieri modificati a partire da quella data (utile per sync)
		/// </param>
		/// <returns></returns>
		[HttpGet, Route("api/panieri/getforsync")]
		[Route("api/panieri/getforsync/{limit}")]
		[Route("api/panieri/getforsync/{limit}/{offset}")]
		[Route("api/panieri/getforsync/{limit}/{offset}/{data}")]
		public FacileJson<PanieriDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
		{
			// Data stays null when no row matches, so an empty result reaches the client with a
			// null list and RecordsTotal at zero.
			FacileJson<PanieriDb> ret = new FacileJson<PanieriDb>();
			try
			{
				using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{
					conn.Open();
					var cmd = new OdbcCommand
					{
						Connection = conn
					};

						// Esempi dei vari tipi di uso
						// * devo usare un limite e un offset e un filtro a until - usa limit offset DateTime.
						// * devo usare un limite e un offset  senza filtro - usa limit (e offset) non usa null.
						// * devo usare un filtro before - usa limit a zero (e offset) e DateTime
					if (data != null)
					{
						// With a date filter, rows come ordered by last update, so a caller can
						// page through changes in the order they happened.
						cmd.CommandText = DbUtils.QueryAdapt(@"
						SELECT * FROM admin.panieri
						WHERE pan_last_update >= ? 
						ORDER BY pan_last_update
						", limit, offset);
						cmd.Parameters.Clear();
						// The single placeholder in the query takes this value; ODBC binds by
						// position, not by name.
						cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;

					}

					else
					{
						// Without a date filter the order follows the three-part key, giving
						// stable pages while the table does not change between calls.
						cmd.CommandText = DbUtils.QueryAdapt(@"
						SELECT * FROM admin.panieri
						ORDER BY pan_tab, pan_codice, pan_ana
						", limit, offset);
						cmd.Parameters.Clear();
					}

					var orddr = cmd.ExecuteReader();

					while (orddr.Read())
					{
						PanieriDb item = new PanieriDb();
						DbUtils.SqlRead<PanieriDb>(ref orddr, ref item);
						if (ret.Data == null) ret.Data = new List<PanieriDb>();
						ret.Data.Add(item);
						// RecordsTotal counts the rows returned in this page only.
						ret.RecordsTotal++;
					}

					orddr.Close();
					conn.Close();
				}
			}

			catch (RsaException rex)
			{
				var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			catch (OdbcException oex)
			{
				int engineError = 0;
				if (oex.Errors.Count > 0) engineError = oex.Errors[0].NativeError;
				var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, engineError, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			catch (HttpResponseException hrex)
			{
				// An HttpResponseException here is already an HTTP reply, so it is only logged and
				// rethrown unchanged.
				Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}

			catch (Exception ioex)
			{
				var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ioex.Message, ioex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			return ret;
		}
		/// <summary>
		/// Postfromsync : scrive un gruppo di record ritornati da getfromsync provenienti da un altro database .
		/// </summary>
		/// <returns></returns>

		[HttpPost, Route("api/panieri/postfromsync")]
		public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<PanieriDb> value)
		{

			if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			// The count check rejects a batch whose list and declared total disagree; an empty
			// batch with total 0 passes and writes nothing.
			if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

			var ret = new FacileJson<TableSync>();
			try
			{

				// prendo connessione di DEFAULT nella classe Utils di db
				using (var dscn = new OdbcConnection(DbUtils.GetConnectionString(0)))
				{

					dscn.Open();
					// One command object is reused for every row, so each write must set its own
					// text and parameters.
					var cmd = new OdbcCommand();
					cmd.Connection = dscn;

					foreach (var valueSpostamenti in value.Data)
					{
						var toScrivi = valueSpostamenti;
						var lascia = new TableSync();
						// The key shown in the outcome is pan_tab, pan_codice and pan_ana joined
						// by dashes, e.g. "T1-C5-7"; null parts become empty.
						lascia.codalpha = $"{toScrivi.pan_tab}-{toScrivi.pan_codice}-{toScrivi.pan_ana}";
						// A failing row records its error and the loop goes on; rows written
						// before it are not undone.
						try
						{
							object keyOut = null;       // non usata in uscita
							DbUtils.SqlWrite<PanieriDb, object>(ref cmd, PanieriDb.Write, DbMessage.DB_BULK_INS, ref toScrivi, ref keyOut);
						}

						catch (RsaException rex)
						{
							lascia.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
						}

						catch (OdbcException oex)
						{
							int engineError = 0;
							if (oex.Errors.Count > 0) engineError = oex.Errors[0].NativeError;
							lascia.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, engineError, oex.Message, oex.StackTrace);
						}

						catch (Exception ex)
						{
							lascia.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
						}

						finally
						{
							// Running in finally gives exactly one outcome per input row, in input
							// order.
							if (ret.Data == null) ret.Data = new List<TableSync>();
							ret.Data.Add(lascia);
							ret.RecordsTotal++;
						}

					}

					dscn.Close();
				}
			}

			catch (RsaException rex)
			{
				// Only failures outside the per-row handling end the whole request with status
				// 500.
				var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rex.GetError(), rex.Message, rex.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			catch (OdbcException oex)
			{
				int engineError = 0;
				if (oex.Errors.Count > 0) engineError = oex.Errors[0].NativeError;
				var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, engineError, oex.Message, oex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}

			catch (HttpResponseException hrex)
			{
				Log.Error("Generata HttpResponseException non gestita : " + hrex.GetType().FullName + ": " + hrex.Message + "\n" + hrex.StackTrace + "\n\n");
				throw;
			}

			catch (Exception ioex)
			{
				var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ioex.Message, ioex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
			}


			return ret;
		}
	}
}
