/*
 * Serves two HTTP GET lookups of a customer in admin.clienti1 over ODBC: one by phone-number
 * suffix and one by exact email. Each call opens its own connection from
 * DbUtils.GetConnectionString(0) and runs the SQL text returned by DbUtils.QueryAdapt. Each row is
 * filled through DbUtils.SqlRead and wrapped in a Contact3CxJson envelope. Blank input gives 400.
 * RsaException, OdbcException and any other exception become 500 responses carrying an
 * RsaResponse, while an HttpResponseException is logged and rethrown unchanged.
 */
using System;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Web.Http;
using System.Web.Http.Cors;

using System.Net;
using FacileWebApiService.ViewModel;
using Serilog;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Envelope around a single contact; contact stays null when the query returns no row.
    /// </summary>
    public class Contact3CxJson<T>
    {
        public Contact contact { get; set; }
    }

    /// <summary>
    /// Gestione DB FACILE
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class ContactsController : RsaApiController
    {
        /// <summary>
        /// Searches six phone columns (cli_tel, cli_tel2, cli_tel3, cli_tel4, cli_cel, cli_fax) for
        /// values ending with the given number and returns the last matching row read, with names
        /// title-cased.
        /// </summary>
        [HttpGet]
        [Route("api/contacts/searchbynum/{numero}")]
        public Contact3CxJson<Contact> SearchByNum(string numero)
        {
            // This check throws before the try block, so the 400 response does not reach the
            // HttpResponseException handler below and is not logged there.
            if (String.IsNullOrWhiteSpace(numero))
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            Contact3CxJson<Contact> contact = new Contact3CxJson<Contact>() { };
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand()
                    {
                        Connection = conn
                    };
                    // The wildcard goes only in front, so LIKE matches values that end with the
                    // input: "0612345" becomes "%0612345" and matches a stored "+390612345".
                    string strnum = "%" + numero.Trim();
                    TextInfo ti = new CultureInfo("it-IT", false).TextInfo;
                    string query = @"
					SELECT cli_codice AS id, cli_rag_soc1 AS lastname, cli_rag_soc2 as firstname, cli_desc AS company, cli_email AS email, cli_tel AS businessphone, cli_tel2 AS businessphone2, cli_cel AS mobilephone, cli_tel3 AS mobilephone2, url = '', customvalue = ''
					FROM admin.clienti1
					WHERE cli_tel LIKE ? OR cli_tel2 LIKE ? OR cli_tel3 LIKE ? OR cli_tel4 LIKE ? OR cli_cel LIKE ? OR cli_fax LIKE ?
					";
                    command.CommandText = DbUtils.QueryAdapt(query, 1, 0);
                    command.Parameters.Clear();
                    // ODBC binds "?" placeholders by position, not by name, so there must be
                    // exactly six parameters in the same order as the six placeholders in the
                    // WHERE clause.
                    command.Parameters.Add("p1", OdbcType.VarChar).Value = strnum;
                    command.Parameters.Add("p2", OdbcType.VarChar).Value = strnum;
                    command.Parameters.Add("p3", OdbcType.VarChar).Value = strnum;
                    command.Parameters.Add("p4", OdbcType.VarChar).Value = strnum;
                    command.Parameters.Add("p5", OdbcType.VarChar).Value = strnum;
                    command.Parameters.Add("p6", OdbcType.VarChar).Value = strnum;
                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        Contact row = new Contact();

                        DbUtils.SqlRead(ref reader, ref row);

                        // ToTitleCase leaves words that are entirely uppercase unchanged, so each
                        // value is lowered first: "ROSSI" becomes "rossi" and then "Rossi". A null
                        // column value here throws and ends in the generic handler as a 500.
                        row.firstname = ti.ToTitleCase(row.firstname.ToLower());
                        row.lastname = ti.ToTitleCase(row.lastname.ToLower());
                        row.company = ti.ToTitleCase(row.company.ToLower());
                        // Pads id to at least six digits: 42 gives "CLI-000042", and a longer id
                        // such as 1234567 gives "CLI-1234567" without truncation.
                        row.customvalue = string.Format("CLI-{0:000000}", row.id);

                        // Each row overwrites the previous one, so when several rows match only
                        // the last one read is returned.
                        contact.contact = row;
                    }
                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                // Keeps the RsaException's own error code and stack trace in the response body.
                RsaResponse Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (OdbcException ex)
            {
                // Uses the native code of the first ODBC error, or 0 when the exception lists no
                // errors.
                int err = 0;
                if (ex.Errors.Count > 0)
                    err = ex.Errors[0].NativeError;
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (HttpResponseException ex)
            {
                // Logs and rethrows so the response keeps the status and body it was created with,
                // instead of being wrapped as a generic 500.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Exceptions of any other type are reported with error code 0.
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }

            // With no match this still returns 200, with a null contact inside the envelope.
            return contact;
        }
        /// <summary>
        /// Looks up a customer whose cli_email equals the trimmed input and returns names as
        /// stored, without the title-casing that SearchByNum applies.
        /// </summary>
        [HttpGet]
        [Route("api/contacts/searchbymail/{email}")]
        public Contact3CxJson<Contact> SearchByMail(string email)
        {
            if (String.IsNullOrWhiteSpace(email))
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            Contact3CxJson<Contact> contact = new Contact3CxJson<Contact>() { };
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand command = new OdbcCommand()
                    {
                        Connection = conn
                    };
                    string query = @"
					SELECT cli_codice AS id, cli_rag_soc1 AS lastname, cli_rag_soc2 as firstname, cli_desc AS company, cli_email AS email, cli_tel AS businessphone, cli_tel2 AS businessphone2, cli_cel AS mobilephone, cli_tel3 AS mobilephone2, url = '', customvalue = ''
					FROM admin.clienti1
					WHERE cli_email = ?
					";
                    command.CommandText = DbUtils.QueryAdapt(query, 1, 0);
                    command.Parameters.Clear();
                    command.Parameters.Add("p1", OdbcType.VarChar).Value = email.Trim();
                    OdbcDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        Contact row = new Contact();

                        DbUtils.SqlRead(ref reader, ref row);

                        // Uses the same six-digit CLI- code as SearchByNum, so both lookups give
                        // the same customvalue for the same customer.
                        row.customvalue = string.Format("CLI-{0:000000}", row.id);

                        // When several customers share the email, only the last row read is kept.
                        contact.contact = row;
                    }
                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0)
                    err = ex.Errors[0].NativeError;
                RsaResponse Rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse Rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Rsp);
            }

            return contact;
        }
    }
}
