/*
 * Serves barcode rows over HTTP: it reads them by article code or by barcode, pages through the
 * whole table for synchronisation, works out the next free EAN-13 code, and inserts, replaces,
 * patches or deletes rows. Each action either opens its own ODBC connection or hands the work to
 * BarcodeDb.Search and DbUtils.SqlWrite. It then fills a FacileJson envelope, whose Data list is
 * created on the first added row and whose RecordsTotal counts the rows added. Inside each try,
 * RsaException, OdbcException and any other exception become an HTTP 500 carrying an RsaResponse,
 * except that Delete turns CancelErr into 403. An HttpResponseException raised inside the try is
 * logged and rethrown with its own status. The body-taking actions reject a body whose
 * RecordsTotal differs from its Data count.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
/// <summary>
/// Lets every action below be called from any origin, with any header and any method.
/// </summary>
[EnableCors(origins: "*", headers: "*", methods: "*")]
public class BarcodeController : RsaApiController
  {
    /// <summary>
    /// Builds a template row that has only bar_codart set and touches no database; for example "
    /// ab12 " is returned as "AB12", with RecordsTotal 1.
    /// </summary>
    [HttpGet]
    [Route ("api/barcode/blank/{codart}")]
    public FacileJson<BarcodeDb> Blank(string codart)
    {
    	// This check sits before the try, so the 400 goes out directly and is not logged by the
    	// HttpResponseException handler.
    	if (string.IsNullOrWhiteSpace (codart))
        {
          throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Null input value");
        }
      FacileJson<BarcodeDb> response = new FacileJson<BarcodeDb>();
     	try
     	{
        	BarcodeDb fill = new BarcodeDb();
			fill.bar_codart = codart.Trim().ToUpper();
			// Data may be null on a new envelope, so it is created just before the first Add; an
			// envelope with no rows keeps it null.
			if (response.Data == null)
			{
				response.Data = new List<BarcodeDb>();
			}
			response.Data.Add(fill);
            response.RecordsTotal++;
      	}
      	catch (RsaException e)
      	{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (OdbcException e)
      	{
			// The first ODBC error's NativeError becomes the reported code; when the exception
			// carries no error entries, the code stays 0.
			int code = 0;
			if (e.Errors.Count > 0)
			{
				code = e.Errors[0].NativeError;
			}
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (HttpResponseException ex)
        {
         	// A status exception thrown inside the try (a 400 or 404 built above) is logged and
         	// rethrown as is; without this clause the generic handler below would turn it into a
         	// 500.
         	Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
            throw;
        }
		catch (Exception e)
		{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
		}
		return response;
    }
    
    /// <summary>
    /// Returns the next free EAN-13 code. It joins a national prefix and a producer code into 7
    /// digits, adds a 5-digit article progressive taken from the highest existing code with that
    /// start, and passes the 12 digits through CheckDigitEan.
    /// </summary>
    [HttpGet]
    [Route("api/barcode/genera")]
    public FacileJson<string> Genera()
    {
      FacileJson<string> response = new FacileJson<string>();
      try
      {
		// The producer part is the sum of two options values, so a change to either one moves
		// every code generated afterwards.
		int dit_prg = DbUtils.GetImpoOptions().dit_ean_pro + DbUtils.GetImpoOptions().dit_dep_attivo;
		// The national prefix may have at most 3 digits; 1000 or more is rejected as an
		// RsaException, which becomes a 500.
		if (DbUtils.GetImpoOptions().dit_ean_naz >= 1000)
		{
			throw new RsaException(RsaException.PrefissoNazioneMsg, RsaException.PrefissoNazioneErr);
		}
		// Prefix and producer share 7 digits: a 3-digit prefix leaves 4 producer digits (at most
		// 9999), and a prefix under 100 leaves 5 (at most 99999).
		if ((DbUtils.GetImpoOptions().dit_ean_naz >= 100) && (dit_prg > 9999))
		{
			throw new RsaException(RsaException.CodProduttoreMsg, RsaException.CodProduttoreErr);
		}
		if ((DbUtils.GetImpoOptions().dit_ean_naz < 100) && (dit_prg > 99999))
		{
			throw new RsaException(RsaException.CodProdNazMsg, RsaException.CodProdNazErr);
		}
		string barcodeSrc;
		if (DbUtils.GetImpoOptions().dit_ean_naz < 100)
		{
			// Two-digit prefix, zero-padded: prefix 80 with producer 1234 gives "80" + "01234" =
			// "8001234".
			barcodeSrc = $"{DbUtils.GetImpoOptions().dit_ean_naz:00}{dit_prg:00000}";
		}
		else
		{
			// Three-digit prefix: prefix 800 with producer 56 gives "800" + "0056" = "8000056".
			barcodeSrc = $"{DbUtils.GetImpoOptions().dit_ean_naz:000}{dit_prg:0000}";
		}
		using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
		{
			conn.Open();	
			OdbcCommand sqlCmd = new OdbcCommand();
			sqlCmd.Connection = conn;
			int artProg = 0;
			// The 7-digit start is matched with a trailing wildcard only, and any wildcard
			// characters in it are escaped; QueryAdapt gets 1 and 0 in the places where GetForSync
			// passes limit and offset, and rows are sorted by barcode in descending order.
			sqlCmd.CommandText = DbUtils.QueryAdapt($"SELECT * FROM admin.barcode WHERE bar_barcode LIKE {barcodeSrc.SqlQuote(percentBefore: false, percentAfter: true, escapeWildcards: true)} ORDER BY bar_barcode DESC", 1, 0);
			OdbcDataReader dataReader = sqlCmd.ExecuteReader();
			// artProg keeps the value parsed from the last row read; with no matching row it stays
			// 0, so the first code generated uses progressive 1.
			while (dataReader.Read())
			{
				BarcodeDb fill = new BarcodeDb();
				DbUtils.SqlRead(ref dataReader, ref fill, BarcodeDb.GetJoinExcludeFields());
				// Characters 7 to 11 hold the article progressive, so "8001234000427" gives
				// "00042", which is 42; codes shorter than 12 characters are skipped, and text
				// that does not parse sets artProg to 0.
				if (fill.bar_barcode.Length >= 12)
				{
					int.TryParse(fill.bar_barcode.Substring(7, 5), out artProg);
				}
			}

			// The reader is closed before the loop below, because Search reuses the same command
			// on this connection.
			dataReader.Close();
			BarcodeDb found;
			// Tries progressive after progressive until Search finds no existing row: from 42 it
			// first builds "800123400043" and its check digit, and moves on to 44 if that code is
			// taken.
			do
			{
				artProg++;
				if (DbUtils.GetImpoOptions().dit_ean_naz < 100)
				{
					barcodeSrc = $"{DbUtils.GetImpoOptions().dit_ean_naz:00}{dit_prg:00000}{artProg:00000}";
				}
				else
				{
					barcodeSrc = $"{DbUtils.GetImpoOptions().dit_ean_naz:000}{dit_prg:0000}{artProg:00000}";
				}
				barcodeSrc = barcodeSrc.CheckDigitEan();
				// found is reset on each pass so the next Search starts from no row.
				found = null;
			}
			while (BarcodeDb.Search(ref sqlCmd, barcodeSrc, ref found));
			conn.Close();
		}
		if (response.Data == null)
		{
			response.Data = new List<string>();
		}
		response.Data.Add (barcodeSrc);
		response.RecordsTotal++;
      }
      catch (RsaException e)
      {
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      }
      catch (OdbcException e)
      {
			int code = 0;
			if (e.Errors.Count > 0)
			{
				code = e.Errors[0].NativeError;
			}
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      }
      catch (HttpResponseException ex)
        {
         	Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
            throw;
        }
		catch (Exception e)
		{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
		}
		return response;
    }
    
    /// <summary>
    /// Lists every barcode of one article through the join query, sorted by barcode; with a missing
    /// or blank article code it returns an empty envelope instead of a 400.
    /// </summary>
    [HttpGet]
    [Route ("api/barcode/get")]
    [Route ("api/barcode/get/{codart}")]
    public FacileJson<BarcodeDb> Get (string codart = null)
    {
      	FacileJson<BarcodeDb> response = new FacileJson<BarcodeDb>();
		if (string.IsNullOrWhiteSpace(codart))
		{
			return response;
		}
		// The code is trimmed and upper-cased before it is bound, the same way Blank normalises
		// it.
		codart = codart.Trim().ToUpper();
     	try
     	{
     		using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
     		{
	     		conn.Open();
				OdbcCommand sqlCmd = new OdbcCommand();
        		sqlCmd.Connection = conn;
       			sqlCmd.CommandText = DbUtils.QueryAdapt (BarcodeDb.GetJoinQuery() + " WHERE bar_codart = ? ORDER BY bar_barcode");
    	    	sqlCmd.Parameters.Clear();
    	    	// The value is bound to the ? placeholder, so the article code is never spliced
    	    	// into the SQL text.
    	    	sqlCmd.Parameters.Add("codart", OdbcType.VarChar).Value = codart;
    	    	OdbcDataReader dataReader = sqlCmd.ExecuteReader();
				while (dataReader.Read())
				{
					BarcodeDb fill = new BarcodeDb();
					// All fields are read here, unlike Genera and GetForSync, whose plain table
					// queries pass the join-field exclusion list.
					DbUtils.SqlRead(ref dataReader, ref fill);
					if (response.Data == null)
					{
						response.Data = new List<BarcodeDb>();
					}
					response.Data.Add(fill);
					response.RecordsTotal++;
				}
				dataReader.Close();
      			conn.Close();
      		}
      	}
      	catch (RsaException e)
      	{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (OdbcException e)
      	{
			int code = 0;
			if (e.Errors.Count > 0)
			{
				code = e.Errors[0].NativeError;
			}
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (HttpResponseException ex)
        {
         	Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
            throw;
        }
		catch (Exception e)
		{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
		}
		return response;
    }

     
    /// <summary>
    /// Looks up a single barcode through Search; an unknown code gives a 200 with no Data and
    /// RecordsTotal 0, not a 404.
    /// </summary>
    [HttpGet]
    [Route ("api/barcode/getbyid/{barcode}")]
    public FacileJson<BarcodeDb> GetById(string barcode)
    {
      if (string.IsNullOrWhiteSpace (barcode))
        {
          throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Null input value");
        }
      barcode = barcode.Trim().ToUpper();
      FacileJson<BarcodeDb> response = new FacileJson<BarcodeDb>();
     	try
     	{
			BarcodeDb fill = new BarcodeDb();
			OdbcCommand sqlCmd = null;
			if (BarcodeDb.Search(ref sqlCmd, barcode, ref fill))
			{
				if (response.Data == null)
				{
					response.Data = new List<BarcodeDb>();
				}
				response.Data.Add(fill);
				response.RecordsTotal++;
			}
      	}
      	catch (RsaException e)
      	{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (OdbcException e)
      	{
			int code = 0;
			if (e.Errors.Count > 0)
			{
				code = e.Errors[0].NativeError;
			}
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (HttpResponseException ex)
        {
         	Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
            throw;
        }
		catch (Exception e)
		{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
		}
		return response;
    }
    
    /// <summary>
    /// Pages the barcode table for synchronisation: with a date it returns rows whose
    /// bar_last_update is at or after it, sorted by that column, and without one it returns all
    /// rows sorted by barcode; limit and offset default to 0 and go to QueryAdapt.
    /// </summary>
    [HttpGet]
    [Route("api/barcode/getforsync")]
    [Route("api/barcode/getforsync/{limit}")]
    [Route("api/barcode/getforsync/{limit}/{offset}")]
    [Route("api/barcode/getforsync/{limit}/{offset}/{data}")]
    public FacileJson<BarcodeDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
    {
      FacileJson<BarcodeDb> response = new FacileJson<BarcodeDb>();
      try
      {
		using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
		{
			conn.Open();
			OdbcCommand sqlCmd = new OdbcCommand();
			sqlCmd.Connection = conn;
			if (data != null)
			{
				sqlCmd.CommandText = DbUtils.QueryAdapt($@"
						SELECT * FROM admin.barcode 
						WHERE bar_last_update >= ? 
						ORDER BY bar_last_update
						", limit, offset);
				sqlCmd.Parameters.Clear();
				// The date is bound as an ODBC DateTime parameter to the single ? in the query
				// above.
				sqlCmd.Parameters.Add("data", OdbcType.DateTime).Value = data;
				
			}
			else
			{
				sqlCmd.CommandText = DbUtils.QueryAdapt($@"
						SELECT * FROM admin.barcode 
						ORDER BY bar_barcode
						", limit, offset);
				sqlCmd.Parameters.Clear();
			}
			OdbcDataReader dataReader = sqlCmd.ExecuteReader();
			while (dataReader.Read())
			{
				BarcodeDb fill = new BarcodeDb();
				// The query reads only admin.barcode, so the join-only fields are excluded from
				// the mapping.
				DbUtils.SqlRead(ref dataReader, ref fill, BarcodeDb.GetJoinExcludeFields());
				if (response.Data == null)
				{
					response.Data = new List<BarcodeDb>();
				}
				response.Data.Add(fill);
				response.RecordsTotal++;
			}
			dataReader.Close();
			conn.Close();
		}
      }
      catch (RsaException e)
      {
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      }
      catch (OdbcException e)
      {
			int code = 0;
			if (e.Errors.Count > 0)
			{
				code = e.Errors[0].NativeError;
			}
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      }
      catch (HttpResponseException ex)
        {
         	Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
            throw;
        }
		catch (Exception e)
		{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
		}
		return response;
    }
    
    /// <summary>
    /// Bulk-inserts the posted rows and reports one TableSync per input row, in input order and
    /// keyed by bar_barcode; a row that fails records its error in ex, and the remaining rows are
    /// still written.
    /// </summary>
    [HttpPost]
    [Route("api/barcode/postfromsync")]
    public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<BarcodeDb> value)
    {
      if (value == null)
      {
         throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Null input value");
      }
	  if (value.Data == null)
	  {
         throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Null Data value");
	  }
      // The body must be self-consistent: for example, 3 rows with RecordsTotal 2 are rejected
      // with a 400 before any connection is opened.
      if (value.Data.Count != value.RecordsTotal)
      {
			throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
      }
      FacileJson<TableSync> response = new FacileJson<TableSync>();
      OdbcCommand sqlCmd = null;
     	try
     	{
     		using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
     		{
	     		conn.Open();
				// One command on one connection is shared by every row's write.
				sqlCmd = new OdbcCommand();
        		sqlCmd.Connection = conn;
				foreach (BarcodeDb row in value.Data)
				{
					BarcodeDb fill = row;
					TableSync keys = new TableSync();
					keys.codalpha = fill.bar_barcode;;

					// This inner try catches each row's own failure, so only errors outside the
					// per-row write reach the outer handlers and fail the whole request.
					try
					{
						string log = null;
						DbUtils.SqlWrite(ref sqlCmd, BarcodeDb.Write, DbMessage.DB_BULK_INS, ref fill, ref log);
					}
					catch (RsaException e)
					{
						keys.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
					}
					catch (OdbcException e)
					{
						int code = 0;
						if (e.Errors.Count > 0)
						{
							code = e.Errors[0].NativeError;
						}
						keys.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
					}
					catch (Exception e)
					{
						keys.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
					}
					if (response.Data == null)
					{
						response.Data = new List<TableSync>();
					}
					response.Data.Add(keys);
					response.RecordsTotal++;
				}
				conn.Close();
      		}
      }
      catch (RsaException e)
      {
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      }
      catch (OdbcException e)
      {
			int code = 0;
			if (e.Errors.Count > 0)
			{
				code = e.Errors[0].NativeError;
			}
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      }
      catch (HttpResponseException ex)
        {
         	Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
            throw;
        }
		catch (Exception e)
		{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
		}
		return response;
    }
    
    // POST api/<controller>
    public FacileJson<BarcodeDb> Post([FromBody] FacileJson<BarcodeDb> value)
    {
      // Inserts each posted row with a joined write and returns only the rows that were written,
      // so RecordsTotal may be lower than the number of rows sent.
      if (value == null)
      {
         throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Null input value");
      }
	  if (value.Data == null)
	  {
         throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Null Data value");
	  }
      if (value.Data.Count != value.RecordsTotal)
      {
			throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
      }
      FacileJson<BarcodeDb> response = new FacileJson<BarcodeDb>();
     	try
     	{
			foreach (BarcodeDb row in value.Data) 
			{
				string log = null;
        		BarcodeDb fill = row;
				// A row with a blank barcode or blank article code fails with a 400 only when it
				// is the sole row; in a larger batch it is skipped without any message.
				if (string.IsNullOrWhiteSpace(fill.bar_barcode))
				{
					if (value.Data.Count == 1)
					{
						throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Codice a Barre vuoto");
					}
				}
				else if (string.IsNullOrWhiteSpace(fill.bar_codart))
				{
					if (value.Data.Count == 1)
					{
						throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Codice articolo vuoto");
					}
				}
				else
				{
					// Rows are written one at a time, so a failure on a later row returns a 500
					// after the earlier rows have already been written.
					DbUtils.SqlWrite(BarcodeDb.Write, DbMessage.DB_INSERT, ref fill, ref log, joined: true);
					if (response.Data == null)
					{
						response.Data = new List<BarcodeDb>();
					}
					response.Data.Add(fill);
					response.RecordsTotal++;
				}
			}
      	}
      	catch (RsaException e)
      	{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (OdbcException e)
      	{
			int code = 0;
			if (e.Errors.Count > 0)
			{
				code = e.Errors[0].NativeError;
			}
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (HttpResponseException ex)
        {
         	Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
            throw;
        }
		catch (Exception e)
		{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
		}
		return response;
    }

    // PUT api/<controller>/5
    public FacileJson<BarcodeDb> Put(string id, [FromBody] FacileJson<BarcodeDb> value)
    {
      // Replaces exactly one row through a joined update, with the route id as the key to compare.
      if (value == null)
      {
         throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Null input value");
      }
	  if (value.Data == null)
	  {
         throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Null Data value");
	  }
      if (value.Data.Count != value.RecordsTotal)
      {
			throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
      }
      // A body with zero rows, or with two or more, is rejected even when its count matches
      // RecordsTotal.
      if (value.Data.Count != 1)
      {
			throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Il numero di record non valido");
      }
      FacileJson<BarcodeDb> response = new FacileJson<BarcodeDb>();
	  // Only the id is trimmed and upper-cased; the compare below is culture-based and
	  // case-sensitive, so a body barcode "abc" against id "ABC" counts as different.
	  id = id.Trim().ToUpper();
     	try
     	{
     		
				BarcodeDb fill = value.Data[0];
	     		string newKey = null;
		        // When the body's barcode differs from the id, the id is passed as newKey; for
		        // example, body "ABC" with id "XYZ" passes "XYZ", and when they match it passes
		        // null.
		        if (string.Compare(fill.bar_barcode, id, StringComparison.CurrentCulture) != 0) 
		        {
		        	newKey = id;
		        }
				// newKey fills the ref slot where the other writes pass a null log.
				DbUtils.SqlWrite(BarcodeDb.Write, DbMessage.DB_UPDATE, ref fill, ref newKey, joined: true);
				if (response.Data == null)
				{
					response.Data = new List<BarcodeDb>();
				}
				response.Data.Add(fill);
				response.RecordsTotal++;
      	}
      	catch (RsaException e)
      	{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (OdbcException e)
      	{
			int code = 0;
			if (e.Errors.Count > 0)
			{
				code = e.Errors[0].NativeError;
			}
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (HttpResponseException ex)
        {
         	Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
            throw;
        }
		catch (Exception e)
		{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
		}
		return response;
    }
    
    // PATCH api/<controller>/5
    public FacileJson<BarcodeDb> Patch(string id, [FromBody] GenericJson value)
    {
      // Loads the stored row for id, overlays the fields given in the generic body, and writes it
      // back with a joined update; the id is used exactly as given, without trimming or
      // upper-casing.
      if (value == null)
      {
         throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Null input value");
      }
	  if (value.Data == null)
	  {
         throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Null Data value");
	  }
      if (value.Data.Count != value.RecordsTotal)
      {
			throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
      }
      if (value.Data.Count != 1)
      {
			throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Il numero di record non valido");
      }
      FacileJson<BarcodeDb> response = new FacileJson<BarcodeDb>();
     	try
     	{
     		OdbcCommand sqlCmd = null;
     		
				BarcodeDb fill = new BarcodeDb();
				if (!BarcodeDb.Search(ref sqlCmd, id, ref fill))
				{
					// This 404 is raised inside the try, so the HttpResponseException handler logs
					// it and rethrows it with its 404 status.
					throw CreateHttpResponseException (HttpStatusCode.NotFound, "Risorsa non trovata");
				}
				else
				{
					// The body's values are mapped onto the loaded row, so fields the body leaves
					// out keep their stored values.
					DbUtils.MapField(ref fill, value.Data[0]);
	        		// A body that changes bar_barcode is refused with a 400, so a patch can never
	        		// change a row's key.
	        		if (string.Compare(fill.bar_barcode, id, StringComparison.CurrentCulture) != 0) 
	        		{
	        				throw CreateHttpResponseException (HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
	        		}
					string log = null;
					DbUtils.SqlWrite(BarcodeDb.Write, DbMessage.DB_UPDATE, ref fill, ref log, joined: true);
					if (response.Data == null)
					{
						response.Data = new List<BarcodeDb>();
					}
					response.Data.Add(fill);
					response.RecordsTotal++;
				}
      	}
      	catch (RsaException e)
      	{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (OdbcException e)
      	{
			int code = 0;
			if (e.Errors.Count > 0)
			{
				code = e.Errors[0].NativeError;
			}
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (HttpResponseException ex)
        {
         	Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
            throw;
        }
		catch (Exception e)
		{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
		}
		return response;
    }
    
    
    // DELETE api/<controller>/5
    public void Delete(string id)
    {
     	// Deletes the row for id after checking that it exists; an unknown id gives a 404, and
     	// success returns no content.
     	try
     	{
     		OdbcCommand sqlCmd = null;
     		
				BarcodeDb fill = new BarcodeDb();
				if (!BarcodeDb.Search(ref sqlCmd, id, ref fill))
				{
					throw CreateHttpResponseException (HttpStatusCode.NotFound, "Risorsa non trovata");
				}
				else
				{
					string log = null;
					DbUtils.SqlWrite(BarcodeDb.Write, DbMessage.DB_DELETE, ref fill, ref log);
				}
      	}
      	catch (RsaException e)
      	{
      		// An RsaException carrying CancelErr becomes a 403 instead of a 500; every other
      		// RsaException code still maps to a 500.
      		if (e.ErrorCode == RsaException.CancelErr)
				{
					RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
					throw CreateHttpResponseException (HttpStatusCode.Forbidden, rsaResponse);
      			}
				else
				{
					RsaResponse rsaResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
					throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      			}
      	}
      	catch (OdbcException e)
      	{
			int code = 0;
			if (e.Errors.Count > 0)
			{
				code = e.Errors[0].NativeError;
			}
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
      	}
      	catch (HttpResponseException ex)
        {
         	Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
            throw;
        }
		catch (Exception e)
		{
			RsaResponse rsaResponse = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
			throw CreateHttpResponseException (HttpStatusCode.InternalServerError, rsaResponse);
		}
    }
  }
}
