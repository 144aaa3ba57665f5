/*
 * Exposes HTTP endpoints that run SQL text supplied by the client through ODBC and return the rows
 * as JSON. Execute and ExecuteScalar share the same flow: reject a null body, open a connection,
 * bind the parameters in list order, run the command only when its text begins with SELECT, and
 * fill a GenericJson. Errors are mapped to HTTP 500 responses carrying an RsaResponse tagged with
 * the exception kind. The parameterless Get returns a sample Query that shows the expected request
 * shape.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.Dynamic;
using System.Net;
using System.Web.Http;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Controller whose query endpoints each open and close their own ODBC connection, so no state
    /// is shared between requests.
    /// </summary>
    public class QueryController : RsaApiController
    {
        // GET api/<controller>
        public Query Get()
        {
            // Sample payload only; nothing is executed here. The SQL uses positional ? markers,
            // which the two parameters below fill in order.
            var query = new Query
            {
                query = "SELECT * from admin.zone WHERE zon_codice > ? AND zon_desc LIKE ?"
            };

            var param = new Parameter();
            param.name = "codice";
            param.type = OdbcType.Int;
            param.value = 0;
            query.parameters = new List<Parameter>();
            query.parameters.Add(param);

            // Reusing the variable is harmless because the first Parameter instance is already
            // held by the list.
            param = new Parameter();
            param.name = "desc";
            param.type = OdbcType.VarChar;
            param.value = "%";
            query.parameters.Add(param);

            return query;
        }

        // GET api/<controller>/5
        public string Get(int id)
        {
            return "value";
        }

        [HttpPost]
        [Route("api/query/execute")]
        public GenericJson Execute([FromBody] Query value)
        {
            // A missing or unparsable body arrives as null and becomes a 400 before any connection
            // is opened.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null query value");
            }

            var result = new GenericJson();

            try
            {
                using (var odbcConn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    odbcConn.Open();

                    // The command is not in a using block; it lives on the open connection, which
                    // the using statement disposes.
                    var odbcCommand = new OdbcCommand {Connection = odbcConn};
                    odbcCommand.CommandText = value.query.Trim();
                    if (value.parameters != null)
                    {
                        foreach (var param in value.parameters)
                        {
                            // ODBC text commands bind parameters by position, so the list order
                            // must match the ? markers and the names serve only as labels. A null
                            // name throws here and ends up as a generic 500.
                            odbcCommand.Parameters.Add(param.name.Trim(), param.type).Value = param.value;
                        }
                    }

                    // Case-insensitive match on the first six characters of the trimmed text, so "
                    // select ..." qualifies while "WITH ..." or "UPDATE ..." does not. Text that
                    // fails the check is never executed, and the result comes back with Data null
                    // and RecordsTotal 0.
                    if (String.Compare(odbcCommand.CommandText, 0, "SELECT", 0, 6, true) == 0)
                    {
                        var reader = odbcCommand.ExecuteReader();

                        while (reader.Read())
                        {
                            // Treating the ExpandoObject as a dictionary turns each column name
                            // into a dynamic JSON property. Two columns with the same name make
                            // Add throw, which surfaces as a generic 500.
                            IDictionary<string, object> row = new ExpandoObject();

                            for (var j = 0; j < reader.FieldCount; j++)
                            {
                                var v = reader.GetValue(j);
                                var s = v as string;
                                // String values are trimmed, so a padded CHAR value such as "AB
                                // " is returned as "AB". Other types, including DBNull, pass
                                // through unchanged.
                                if (s != null)
                                {
                                    row.Add(reader.GetName(j), s.Trim());
                                }
                                else
                                {
                                    row.Add(reader.GetName(j), v);
                                }
                            }

                            // Data is created lazily, so a SELECT that returns zero rows leaves it
                            // null rather than an empty list.
                            if (result.Data == null)
                            {
                                result.Data = new List<ExpandoObject>();
                            }
                            result.Data.Add((ExpandoObject) row);

                            result.RecordsTotal++;
                        }

                        reader.Close();
                    }

                    odbcConn.Close();
                }
            }
            catch (RsaException ex)
            {
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message,
                    ex.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                // The native code of the first ODBC error is reported, and 0 when the exception
                // carries none.
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }

                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName +
                                  ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

                // rethrow
                throw;
            }
            catch (Exception ex)
            {
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return result;
        }

        [HttpPost]
        [Route("api/query/executescalar")]
        public GenericJson ExecuteScalar([FromBody] Query value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null query value");
            }

            var result = new GenericJson();

            try
            {
                using (var odbcConn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    odbcConn.Open();

                    var odbcCommand = new OdbcCommand {Connection = odbcConn};
                    odbcCommand.CommandText = value.query.Trim();
                    if (value.parameters != null)
                    {
                        foreach (var param in value.parameters)
                        {
                            odbcCommand.Parameters.Add(param.name.Trim(), param.type).Value = param.value;
                        }
                    }

                    // la execute deve ritornare un solo valore primario
                    if (String.Compare(odbcCommand.CommandText, 0, "SELECT", 0, 6, true) == 0)
                    {
                        // ExecuteScalar returns the first column of the first row and ignores the
                        // rest. It returns null when there are no rows.
                        var ret = odbcCommand.ExecuteScalar();

                        IDictionary<string, object> row = new ExpandoObject();
                        // The single value is wrapped under the fixed key "result", so the
                        // response has the same Data/RecordsTotal shape as Execute, with
                        // RecordsTotal 1.
                        row.Add("result", ret);

                        if (result.Data == null)
                        {
                            result.Data = new List<ExpandoObject>();
                        }
                        result.Data.Add((ExpandoObject) row);

                        result.RecordsTotal++;
                    }

                    odbcConn.Close();
                }
            }
            catch (RsaException ex)
            {
                var response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message,
                    ex.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }

                var response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName +
                                  ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

                // rethrow
                throw;
            }
            catch (Exception ex)
            {
                var response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return result;
        }

        // PUT api/<controller>/5
        public void Put(int id, [FromBody] string value)
        {
        }

        // DELETE api/<controller>/5
        public void Delete(int id)
        {
        }
    }
}
