using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Every origin, header and method is allowed, so any site's browser scripts can call these
    /// endpoints directly.
    /// </summary>
    [System.Web.Http.Cors.EnableCors("*", "*", "*")]
    public class SerialsController : RsaApiController
    {
		/*
		 * 
		 * METHODS GET
		 * 
		 */

		/// <summary>
		/// Funzione per la ricerca della lista di serial in sync 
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
		/// i serialz modificati a partire da quella data (utile per sync)
		/// </param>
		/// <returns></returns>
		[HttpGet, Route("api/serials/getforsync")]
        [Route("api/serials/getforsync/{limit}")]
        [Route("api/serials/getforsync/{limit}/{offset}")]
        [Route("api/serials/getforsync/{limit}/{offset}/{data}")]

        public FacileJson<SerialsDb> GetForSync(int limit = 0, int offset = 0, DateTime? data=null)
        {
			// Data stays null when no row matches, so an empty result reaches the client with a
			// null list and RecordsTotal at zero.
			FacileJson<SerialsDb> ret = new FacileJson<SerialsDb>();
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
						SELECT * 
						FROM admin.serials 
						WHERE ser_last_update >= ? 
						ORDER BY ser_last_update
						", limit, offset);
						cmd.Parameters.Clear();
						// The single placeholder in the query takes this value; the parameter name
						// is ignored because ODBC binds by position.
						cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;

					}

					else
					{
						// Without a date filter the order is by article code and serial, giving
						// stable pages as long as rows are not added between calls.
						cmd.CommandText = DbUtils.QueryAdapt(@"
						SELECT * 
						FROM admin.serials 
						ORDER BY ser_cod_art, ser_serial
						", limit, offset);
						cmd.Parameters.Clear();
					}

					var orddr = cmd.ExecuteReader();

					while (orddr.Read())
					{
						SerialsDb item = new SerialsDb();
						// Each row is read into a fresh object, so no field values carry over from
						// one row to the next.
						DbUtils.SqlRead<SerialsDb>(ref orddr, ref item);
						if (ret.Data == null) ret.Data = new List<SerialsDb>();
						ret.Data.Add(item);
						// RecordsTotal counts the rows actually returned, not the rows in the
						// table, so it can't tell a caller how many pages remain.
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
				// Zero stands for "no engine code" when the driver reports no error records.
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

		/*
        * 
        * METHODS post
        * 
        */

		/// <summary>
		/// Postfromsync : scrive un gruppo di record ritornati da getfromsync provenienti da un altro database .
		/// </summary>
		/// <returns></returns>
		
		[HttpPost, Route("api/serials/postfromsync")]
		public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<SerialsDb> value)
		{

			// A body that fails to bind arrives as null and is rejected before any connection is
			// opened.
			if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
			// The count check catches a truncated or hand-edited batch; a batch of zero rows with
			// RecordsTotal 0 passes and writes nothing.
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
						// The key shown in the outcome is article code and serial joined by a
						// dash, e.g. "A100-0042"; a null part becomes an empty string.
						lascia.codalpha = toScrivi.ser_cod_art + "-" + toScrivi.ser_serial;
						// Each row is written on its own: a failing row records its error and the
						// loop goes on, so earlier writes are kept and later ones are still tried.
						try
						{
							object keyOut = null;       // non usata in uscita
							DbUtils.SqlWrite<SerialsDb, object>(ref cmd, SerialsDb.Write, DbMessage.DB_BULK_INS,ref toScrivi, ref keyOut);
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
							// order, whether the write failed or not.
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
				// Only failures outside the per-row handling, such as opening the connection, end
				// the whole request with status 500.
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
