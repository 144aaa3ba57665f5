/*
 * Handles a free-text search across several tables over an ODBC connection and returns the matches
 * as a FacileJson<Search>. The route value is trimmed, upper-cased and wrapped in % wildcards. It
 * is then bound to every LIKE placeholder of one UNION query that covers articles, brands,
 * deposits, merchandise categories, customers and suppliers. Each row read becomes a Search item.
 * Database, RsaException and unexpected failures are converted into HTTP 500 responses that carry
 * an RsaResponse.
 */
using System;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Web.Http;
using System.Web.Http.Cors;
using Serilog;
using FacileWebApiService.Helpers;
using FacileWebApiService.ViewModel;


namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Allows cross-origin calls from any origin with any header, limited to the four listed verbs.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "GET,POST,PUT,DELETE")]
    public class CercaController : RsaApiController
	{
		// GET api/<controller>

		[Route("api/cerca/{dep}/{sch}")]
		[Route("api/cerca/{dep}/{sch}/{limit}")]
		public FacileJson<Search> Get(Int32 dep, String sch, Int32 limit = 0)
		{

			// This check runs before the try block, so its BadRequest goes straight to the caller
			// and is not rewrapped by the catch clauses below.
			if (sch == null)
			{
				throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");
			}

			// Trimming first means a whitespace-only value such as "   " becomes empty and is
			// rejected below with the second message, not the null one.
			sch = sch.Trim().ToUpper();
			if (String.IsNullOrWhiteSpace(sch))
			{
				throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Empty search string value");
			}

			FacileJson<Search> Results = new FacileJson<Search>();
			try
			{
				// For example, " rossi " becomes "ROSSI" and then "%ROSSI%", which matches the
				// text anywhere inside each searched column.
				String sc = "%" + sch + "%";
				using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
				{
					cn.Open();
					// Each branch of the UNION tags its rows with tbl_id and a label, and the
					// ORDER BY groups them by that tag. COALESCE turns a missing stock or list-1
					// price into 0.0. The limit goes to QueryAdapt, with any negative value
					// clamped to 0.
					OdbcCommand cmd = new OdbcCommand
					{
						Connection = cn,
						CommandText = DbUtils.QueryAdapt(@"
						SELECT 3 AS tbl_id,  'Articolo' AS tbl_name, ana_codice AS codice, TRIM(CONCAT(TRIM(ana_desc1), TRIM(ana_desc2))) AS des1, '' AS des2,
							(COALESCE((SELECT SUM(aco_esist_attuale) FROM admin.artcount WHERE aco_dep = ? AND aco_anno = ? AND aco_codice = a.ana_codice), 0.0)) AS esidep,
							(COALESCE((SELECT SUM(aco_esist_attuale) FROM admin.artcount WHERE aco_anno = ? AND aco_codice = a.ana_codice), 0.0)) AS esiall,
							(COALESCE((SELECT lis_netto FROM admin.listini1 WHERE lis_codice = 1 AND lis_art = a.ana_codice), 0.0)) AS price,
						'' AS tessera
						FROM admin.artanag a
						WHERE ana_desc1 LIKE ? OR ana_desc2 LIKE ? OR ana_codice LIKE ? OR ana_cod_fornitore LIKE ?
						UNION
						SELECT 0 AS tbl_id, 'Marchio' AS tbl_name, CAST(mar_codice AS VARCHAR(10)) AS codice, mar_desc AS des1, '' AS des2, 0.0 AS esidep, 0.0 AS esiall, 0.0 price, '' AS tessera
						FROM admin.marchi
						WHERE mar_desc LIKE ?
						UNION
						SELECT 1 AS tbl_id, 'Deposito' AS tbl_name, CAST(dep_codice AS VARCHAR(10)) AS codice, dep_desc AS des1, '' AS des2, 0.0 AS esidep, 0.0 AS esiall, 0.0 price, '' AS tessera
						FROM admin.depositi
						WHERE dep_desc LIKE ?
						UNION
						SELECT 2 AS tbl_id, 'Cat. Merceologica' AS tbl_name, CAST(mer_codice AS VARCHAR(10)) AS codice, mer_desc AS des1, '' AS des2, 0.0 AS esidep, 0.0 AS esiall, 0.0 price, '' AS tessera
						FROM admin.catmerc1
						WHERE mer_desc LIKE ?
						UNION
						SELECT 4 AS tbl_id, 'Cliente' AS tbl_name, CAST(cli_codice AS VARCHAR(10)) AS codice, cli_desc AS des1,
							TRIM(TRIM(cli_indirizzo) || ', ' || TRIM(cli_cap) || ' ' || TRIM(cli_citta) || ' ' || TRIM(cli_prov)) AS des2, 0.0 AS esidep, 0.0 AS esiall, 0.0 price, cli_tessera AS tessera
						FROM admin.clienti1
						WHERE cli_desc LIKE ? OR cli_indirizzo LIKE ? OR cli_citta LIKE ? OR cli_piva LIKE ? OR cli_codfis LIKE ? OR cli_tessera LIKE ?
						UNION
						SELECT 5 AS tbl_id, 'Fornitore' AS tbl_name, CAST(for_codice AS VARCHAR(10)) AS codice, for_desc AS des1,
							TRIM(TRIM(for_indirizzo) || ', ' || TRIM(for_cap) || ' ' || TRIM(for_citta) || ' ' || TRIM(for_prov)) AS des2, 0.0 AS esidep, 0.0 AS esiall, 0.0 price, '' AS tessera
						FROM admin.fornito1
						WHERE for_desc LIKE ? OR for_indirizzo LIKE ? OR for_citta LIKE ? OR for_piva LIKE ? OR for_codfis LIKE ?
						ORDER BY tbl_id, des1, codice
					", limit > 0 ? limit : 0, 0L)
					};
					// ODBC binds ? placeholders by position, not by name, so these adds must keep
					// the query's order. That order is deposit, year, year, then 4 article, 1
					// brand, 1 deposit, 1 category, 6 customer and 5 supplier patterns, 21 in all.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("@dep", OdbcType.Int).Value = dep;
					// The same configured year fills both stock subqueries. esidep sums stock for
					// one deposit, and esiall sums it across all deposits.
					cmd.Parameters.Add("@anno1", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
					cmd.Parameters.Add("@anno2", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
					cmd.Parameters.Add("anap1", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("anap2", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("anap3", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("anap4", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("marp1", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("depp1", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("merp1", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("clip1", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("clip2", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("clip3", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("clip4", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("clip5", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("clip6", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("forp1", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("forp2", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("forp3", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("forp4", OdbcType.VarChar).Value = sc;
					cmd.Parameters.Add("forp5", OdbcType.VarChar).Value = sc;
					OdbcDataReader dr = cmd.ExecuteReader();
					while (dr.Read())
					{
						// DbUtils.SqlRead fills the new item from the current row, whose columns
						// are the query's aliases (tbl_id, tbl_name, codice, des1, des2, esidep,
						// esiall, price, tessera).
						Search r = new Search();
						DbUtils.SqlRead(ref dr, ref r, null, false);
						// The list is created on the first row read. When nothing matches, Data
						// keeps whatever the FacileJson constructor set.
						if (Results.Data == null)
						{
							Results.Data = new System.Collections.Generic.List<Search>();
						}
						Results.Data.Add(r);
						Results.RecordsTotal++;
					}
					dr.Close();
					cn.Close();
				}

			}
			catch (RsaException re)
			{
				// A RsaException keeps its own error code, while ODBC failures report the
				// driver's native error of the first entry, or 0 when none is listed.
				int err = re.GetError();
				RsaResponse ers = new RsaResponse(
					ExceptionsType.RSA_EXCEPTION,
					err,
					re.Message,
					re.GetStackTrace(),
					null,
					null,
					null
				);
				throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ers);
			}
			catch (OdbcException oe)
			{
				// Starts at 0 so an OdbcException with an empty Errors collection still yields a
				// code.
				int err = 0;
				if (oe.Errors.Count > 0)
					err = oe.Errors[0].NativeError;
				RsaResponse ers = new RsaResponse(
					 ExceptionsType.ODBC_EXCEPTION,
					 err,
					 oe.Message,
					 oe.StackTrace,
					 null,
					 null,
					 null
				);
				throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ers);
			}
			catch (HttpResponseException hre)
			{
				// This clause must stay ahead of the general Exception catch. Otherwise an
				// HttpResponseException raised inside the try would be rewrapped as a generic 500.
				// Here it is only logged and rethrown unchanged.
				Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
				throw;
			}
			catch (Exception e)
			{
				// Any other failure is reported with code 0, since no driver or RSA error number
				// is available.
				RsaResponse ers = new RsaResponse(
					ExceptionsType.GENERIC_EXCEPTION,
					0,
					e.Message,
					e.StackTrace,
					null,
					null,
					null
				);
				throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, ers);
			}
			return Results;
		}
	}
}
