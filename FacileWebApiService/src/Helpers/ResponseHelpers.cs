using Newtonsoft.Json;
using RestSharp;
using System.Collections.Generic;
using System.Dynamic;
using System.Net;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// Wrapper per la risposta da inviare
    /// ai web service tramite metodo GET
    /// in caso di scarica pdf
    /// </summary>
    public class FacileJson<T>
    {
        public long RecordsTotal { get; set; }
        public IList<T> Data { get; set; }
    }

    /// <summary>
    /// Wrapper per la risposta da inviare
    /// ai web service tramite metodo GET
    /// in caso di scarica pdf
    /// </summary>
    /// <example>
    /// {
    ///  "RecordsTotal": 2,
    ///  "Data": [
    ///    {
    ///      "id": "pdf_fatture_2017_33_20180625002979",
    ///      "filename": "pdf_fatture_2017_33_20180625002979.pdf",
    ///      "base64": "JVBERi0xLjcKCjEgMCBvYmogICUgZW50cnkgcG9pbnQqL",
    ///      "createtime": "/Date(1624006199000)/",
    ///      "page_count": 2,
    ///      "document_type": "FATTURA",
    ///      "process": "fatture",
    ///      "year": "2017",
    ///      "ndoc": 33,
    ///      "date": "25/06/2018",
    ///      "db_name": "AV",
    ///      "codcon": "320211",
    ///      "cfgcon": 0,
    ///      "cliente": "CLIENTE ESEMPIO UNO SRL",
    ///      "locazione": "VIA ESEMPIO, 1 CITTA (XX)",
    ///      "IVA/CF": "00000000000",
    ///      "sat": "1",
    ///      "sdiId": "-"
    ///    },
    ///    {
    ///      "id": "pdf_fatture_2017_34_20180625002948",
    ///      "filename": "pdf_fatture_2017_34_20180625002948.pdf",
    ///      "base64": "JVBERi0xLjcKCjEgMCBvYmogICUgZW50cnkgcG9pbnQqL",
    ///      "createtime": "/Date(1623993473000)/",
    ///      "page_count": 1,
    ///      "document_type": "FATTURA",
    ///      "process": "fatture",
    ///      "year": "2017",
    ///      "ndoc": 34,
    ///      "date": "25/06/2018",
    ///      "db_name": "AV",
    ///      "codcon": "320295",
    ///      "cfgcon": 0,
    ///      "cliente": "CLIENTE ESEMPIO DUE",
    ///      "locazione": "VIA ESEMPIO, 2",
    ///      "IVA/CF": "XXXX000000",
    ///      "sat": "0",
    ///      "sdiId": "-"
    ///    }
    ///  ]
    ///}
    /// </example>
    public class GenericJson
    {
        public long RecordsTotal { get; set; }
        public IList<ExpandoObject> Data { get; set; }
    }

    /// <summary>
    /// Wrapper per la risposta di errore da inviare
    /// ai web service
    /// </summary>
    public class ErrorJson<T>
    {
        public string Description { get; set; }

        public IList<T> Errors { get; set; }
    }

    /// <summary>
    /// Wrapper per la risposta da inviare ai web service RdC OPEN API
    /// </summary>
    public class OpenApiJson<T>
    {
        public IList<T> data { get; set; }
        public bool success { get; set; }
        public string message { get; set; }
        public string error { get; set; }
    }

    /// <summary>
    /// Wrapper per la risposta da inviare agli endpoint API
    /// </summary>
    /// <example>
    /// {
    ///	"type": 0,
    ///	"type_desc": "GENERIC EXCEPTION",
    ///	"error": 0,
    ///	"message": "Messaggio di errore...",
    ///	"stackTrace": "",
    ///	"alert_list": [
    ///		"Blocco : Nel documento '2025/7' ci sono righe senza alcun conto ricavo impostato!"
    ///	],
    ///	"block_list": [
    ///		"Blocco : Codice aliquota 0004 non presente in archivio aliquote iva!"
    ///	],
    ///	"user_list": [
    ///		"Messaggio di errore per l'utente...",
    ///		"Messaggio di errore per l'utente 2...",
    ///		"Messaggio di errore per l'utente 3..."
    ///	]
    ///}
    /// </example>
    public class RsaResponse
    {
        /// <summary>
        /// <see cref="ExceptionsType"/>
        /// </summary>
        public ExceptionsType type { get; set; }
        public string type_desc { get; set; }
        public int error { get; set; }
        public string message { get; set; }
        public string stackTrace { get; set; }
        public List<string> alert_list { get; set; }
        public List<string> block_list { get; set; }
        public List<string> user_list { get; set; }

        /// <summary>
        /// Defaults to a generic exception with empty text and null lists.
        /// </summary>
        public RsaResponse()
        {
            type = ExceptionsType.GENERIC_EXCEPTION;
            type_desc = "GENERIC EXCEPTION";
            error = 0;
            message = "";
            stackTrace = "";
            alert_list = null;
            block_list = null;
            user_list = null;
        }
        public RsaResponse(ExceptionsType tp, int err, string msg, string stack = "",
            List<string> alert = null, List<string> block = null, List<string> user = null)
        {
            type = tp;

            // type_desc follows type; values without a case get "GENERIC EXCEPTION".
            switch (tp)
            {
                case ExceptionsType.RSA_EXCEPTION:
                    type_desc = "RSA EXCEPTION";
                    break;
                case ExceptionsType.ODBC_EXCEPTION:
                    type_desc = "ODBC EXCEPTION";
                    break;
                default:
                    type_desc = "GENERIC EXCEPTION";
                    break;
            }
            error = err;
            message = msg;
            stackTrace = stack;
            alert_list = alert;
            block_list = block;
            user_list = user;
        }

    }

    /// <summary>
    /// HTTP error details; status_code 0 means no HTTP response was received.
    /// </summary>
    public class ResponseHttpError
    {
        // codice di errore http es : 404 
        public int status_code { get; set; }

        // Messaggio o body di errore @Evreren o @Partner es : Access denied
        //                                               es : {"type":0...} 
        public string Message { get; set; }
    }

    /// <summary>
    /// Wrapper per la risposta ottenuta dalle chiamate endpoint
    /// </summary>
    public class Response<T>
    {
        public bool IsSuccessful { get; set; }

        public T json { get; set; }

        public ResponseHttpError error { get; set; }
        
        public RsaResponse rsa_response { get; set; }
    }

    /// <summary>
    /// Estensioni della classe RestResponse
    /// </summary>
    public static class RestResponseExstensions
    {
        /// <summary>
        /// Wrapper per la risposta ottenuta dalle chiamate endpoint
        /// </summary>
        public static Response<T> GetResponse<T>(this RestResponse restResponse)
        {
            Response<T> response = new Response<T>();

            response.IsSuccessful = restResponse.IsSuccessful;

            // Sono forzato a usare il vecchio deserializzatore 
            // a causa della libreria RestSharp : https://github.com/restsharp/RestSharp/issues/1959
            if (restResponse.StatusCode == HttpStatusCode.OK)
            {
                // These options are never passed to Deserialize, so they have no effect.
                var options = new System.Text.Json.JsonSerializerOptions
                {
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                };

                // On a 200 with empty or invalid content, Deserialize throws JsonException, and
                // this path does not catch it.
                response.json = System.Text.Json.JsonSerializer.Deserialize<T>(restResponse.Content ?? "");
            }
            else
            {
                if (restResponse.StatusCode == 0)
                {
                    response.error = new ResponseHttpError
                    {
                        status_code = 0,   // Qui ci entro in caso di eccezioni interne del client 
                        Message = restResponse.ErrorMessage ?? ""
                    };

                }
                else if (restResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    //HttpStatusCode 404 = Probabilmente qualche proprietà di un'entità non è stata gestita
                    // la DDL in questo caso impone una Join o ritorna res not found!
                    // Non ha un json .. ma testo ritornato dentro restResponse.Content
                    response.error = new ResponseHttpError
                    {
                        status_code = 404,
                        Message = restResponse.Content ?? ""
                    };
                }
                else
                {
                    string json = restResponse.Content ?? "";

                    try
                    {
                        // The same error body is parsed both as RsaResponse and as
                        // ResponseHttpError, because the server may send either shape.
                        response.rsa_response = System.Text.Json.JsonSerializer.Deserialize<RsaResponse>(json);
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        response.rsa_response = null;
                    }

                    try
                    {
                        response.error = System.Text.Json.JsonSerializer.Deserialize<ResponseHttpError>(json);
                    }
                    catch (System.Text.Json.JsonException)
                    {
                        // A body that is not JSON is kept as plain text in Message.
                        response.error = new ResponseHttpError { Message = restResponse.Content };
                    }

                    // A body of "null" deserializes to null, so an empty error object is made
                    // before setting the status.
                    if (response.error == null)
                        response.error = new ResponseHttpError();

                    // The real HTTP status always overwrites any status_code read from the body.
                    response.error.status_code = (int)restResponse.StatusCode;
                }
            }

            return response;
        }
    }
}
