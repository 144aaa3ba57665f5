/*
 * Serves order documents over HTTP by reading rows of admin.fatture2 restricted to fat_tipo 7. The
 * data can come back as the full list, as one document found by number, as one found by number
 * plus a single-letter register, or as a pending-work summary joined with customer data. The list
 * endpoints open their own ODBC connection and run a parameterised query, while the
 * single-document lookups go through FattureDb.Search with the year taken from
 * DbUtils.GetImpoOptions. Every reader shares one catch chain: RsaException, OdbcException and any
 * other exception become an HTTP 500 carrying an RsaResponse, while HttpResponseException is
 * logged and rethrown unchanged.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
	public class OrdiniController : RsaApiController
	{
		// GET api/<controller>
		[EnableCors("*", "*", "*")]
		public FacileJson<FattureDb> Get()
		{
			// Data stays null until the first row arrives, so an empty table yields Data null and
			// RecordsTotal 0, returned as success here, unlike the single-document lookups which
			// turn zero records into 404.
			FacileJson<FattureDb> result = new FacileJson<FattureDb>();

			try
			{
				using (OdbcConnection con = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					con.Open();

					OdbcCommand cmd = new OdbcCommand
					{
						Connection = con,
						CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.fatture2 WHERE fat_tipo = ? ORDER BY fat_n_doc")
					};
					cmd.Parameters.Clear();
					// ODBC binds parameters by position, not by name, so this single Add lines up
					// with the single ? in the query; adding placeholders means adding parameters
					// in the same order.
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = 7;
					OdbcDataReader myReader = cmd.ExecuteReader();

					while (myReader.Read())
					{
						FattureDb obj = new FattureDb();

						// Each row gets a fresh object, prepared by Initialize and then filled
						// from the reader's current row, with the field list from
						// GetJoinExcludeFields passed along.
						DbUtils.Initialize(ref obj);
						DbUtils.SqlRead(ref myReader, ref obj, FattureDb.GetJoinExcludeFields());

						if (result.Data == null)
							result.Data = new List<FattureDb>();
						result.Data.Add(obj);

						// RecordsTotal is incremented once per added object, so whenever Data is
						// non-null it matches Data.Count.
						result.RecordsTotal++;
					}
					myReader.Close();

					con.Close();
				}
			}
			catch (RsaException rsae)
			{
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err : rsae.GetError(),
					msg : rsae.Message, stack : rsae.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}
			catch (OdbcException ex)
			{
				// Only the first ODBC error's native code is reported; when the Errors collection
				// is empty the code sent is 0.
				int nativeError = 0;
				if (ex.Errors.Count > 0)
					nativeError = ex.Errors[0].NativeError;
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err : nativeError,
					msg : ex.Message, stack:ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}
			catch (HttpResponseException ex)
			{
				// Catching HttpResponseException ahead of the Exception handler keeps its original
				// status and body instead of rewrapping it as a generic 500; it is only logged and
				// rethrown.
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message, stack : ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}

			return result;
		}

		// GET api/ordini/5
		[HttpGet]
		[Route("api/ordini/{id:int}")]
		public FacileJson<FattureDb> Get(int id)
		{
			FacileJson<FattureDb> result = new FacileJson<FattureDb>();

			try
			{
				FattureDb obj = new FattureDb();
				OdbcCommand cmd = null;

				// Search reports whether a match exists and fills obj on success; the route id is
				// used as the document number directly, with the current year from GetImpoOptions
				// and type 7.
				if (FattureDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_anno, 7, id, ref obj))
				{
					if (result.Data == null)
						result.Data = new List<FattureDb>();
					result.Data.Add(obj);

					result.RecordsTotal++;
				}
			}
			catch (RsaException rsae)
			{
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err : rsae.GetError(),
					msg : rsae.Message, stack : rsae.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
					nativeError = ex.Errors[0].NativeError;
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err : nativeError,
					msg : ex.Message, stack:ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}
			catch (HttpResponseException ex)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message, stack : ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}

			// This check sits outside the try block, so the 404 it raises is not caught and logged
			// again by the HttpResponseException handler above.
			if (result.RecordsTotal == 0)
				throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato : " + id);

			return result;
		}

		// GET api/ordini/5/A
		[HttpGet]
		[Route("api/ordini/{id:int}/{registro}")]
		public FacileJson<FattureDb> GetByRegistro(int id, string registro = null)
		{
			// The route always supplies the segment, so the null default only matters for direct
			// calls; null is rejected with 400 before any database work.
			if (registro == null)
			{
				throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
			}
			else
			{
				// Uppercasing first lets lowercase input through: "b" becomes "B" and passes,
				// while "ab" becomes "AB" and fails the length check.
				registro = registro.ToUpper();
				if (registro.Length > 1)
				{
					throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Troppi caratteri nel registro");
				}
				else
				{
					// After the length check exactly one character remains, which must fall in
					// 'A'..'Z'; "7" or "-" is rejected with 400.
					if (registro.ElementAt(0) < 'A' || registro.ElementAt(0) > 'Z')
						throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Registro non valido");
				}
			}

			FacileJson<FattureDb> result = new FacileJson<FattureDb>();

			try
			{
				FattureDb obj = new FattureDb();
				OdbcCommand cmd = null;

				// Unlike Get(int), the number searched is not the raw id but what GetStoredNumDoc
				// builds from the id and the uppercased register, so id 5 with "a" and with "A"
				// look up the same document.
				if (FattureDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_anno, 7,
					DbUtils.GetStoredNumDoc(id, registro), ref obj))
				{
					if (result.Data == null)
						result.Data = new List<FattureDb>();
					result.Data.Add(obj);

					result.RecordsTotal++;
				}
			}
			catch (RsaException rsae)
			{
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err : rsae.GetError(),
					msg : rsae.Message, stack : rsae.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
					nativeError = ex.Errors[0].NativeError;
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err : nativeError,
					msg : ex.Message, stack:ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}
			catch (HttpResponseException ex)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, err : 0, msg : ex.Message, stack : ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}

			// Same post-try placement as in Get(int); the message carries both route parts, for
			// example "Record non trovato : 5/A".
			if (result.RecordsTotal == 0)
				throw CreateHttpResponseException(HttpStatusCode.NotFound, string.Format("Record non trovato : {0}/{1}", id, registro));

			return result;
		}

		// GET api/ordini/getdaevadere
		[HttpGet]
		[Route("api/ordini/getdaevadere")]
		public GenericJson GetDaEvadere()
		{
			GenericJson result = new GenericJson();

			try
			{
				using (OdbcConnection con = new OdbcConnection(DbUtils.GetConnectionString()))
				{
					con.Open();

					// Rows qualify with fat_status 1, or with fat_status 4 together with fat_rag
					// 1. The LEFT OUTER JOIN keeps documents with no matching customer, whose cli_
					// columns then come back as DBNull.Value.
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = con,
						CommandText = DbUtils.QueryAdapt(
						@"
						SELECT fat_n_doc, fat_d_doc, fat_registro, fat_status, cli_desc, cli_indirizzo, cli_citta, cli_cap, cli_prov FROM admin.fatture2 
						LEFT OUTER JOIN admin.clienti1 ON fat_inte = cli_codice  
						WHERE fat_tipo = ? AND (fat_status = 1 OR (fat_status = 4 AND fat_rag = 1)) 
						ORDER BY fat_n_doc")
					};
					cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = 7;
					OdbcDataReader myReader = cmd.ExecuteReader();

					while (myReader.Read())
					{
						// Each row becomes an ExpandoObject keyed by column name, so the JSON
						// shape follows the SELECT list; column names must stay unique, since
						// IDictionary.Add throws on a duplicate key.
						IDictionary<string, object> expando = new ExpandoObject();

						for (int i = 0; i < myReader.FieldCount; i++)
						{
							object val = myReader.GetValue(i);
							// Only string values are trimmed, so "A1   " becomes "A1"; numbers,
							// dates and DBNull.Value pass through unchanged.
							if (val is string myString)
							{
								expando.Add(myReader.GetName(i), myString.Trim());
							}
							else
							{
								expando.Add(myReader.GetName(i), val);
							}
						}

						if (result.Data == null)
							result.Data = new List<ExpandoObject>();
						result.Data.Add((ExpandoObject)expando);

						result.RecordsTotal++;
					}
					myReader.Close();

					con.Close();
				}
			}
			catch (RsaException rsae)
			{
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, err: rsae.GetError(), 
					msg: rsae.Message, stack: rsae.GetStackTrace());
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}
			catch (OdbcException ex)
			{
				int nativeError = 0;
				if (ex.Errors.Count > 0)
					nativeError = ex.Errors[0].NativeError;
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err: nativeError, 
					msg: ex.Message, stack: ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}
			catch (HttpResponseException ex)
			{
				Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
				throw;
			}
			catch (Exception ex)
			{
				RsaResponse rsaerr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, err: 0, msg: ex.Message, stack: ex.StackTrace);
				throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaerr);
			}

			return result;
		}

		// POST api/<controller>
		public void Post([FromBody]string value)
		{
		}

		// PUT api/<controller>/5
		public void Put(int id, [FromBody]string value)
		{
		}

		// DELETE api/<controller>/5
		public void Delete(int id)
		{
		}
	}
}
