/*
 * Exposes the api/eftpos routes as a bridge between HTTP callers and a card terminal reached over
 * TCP. Every action sets pos_id and then calls GetEftPosOptions, which uses that field to pick the
 * terminal's address, port and terminal_id from cfg\eftpos.json. Each action opens a new
 * connection and sends frames built by BuildFrame: STX, then terminal_id plus a two-character
 * command and its fields, then ETX and LRC. Most requests expect a reply starting with 0x06, and
 * terminal messages are answered with ack_frame. Receipt bytes are gathered until an ESC byte and
 * flattened by CleanReceipt, and every result goes back as a FacileJson holding one item.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Api Service per la gestione del POS (POS HYPERCOM T3500 ECHOS)
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class EftPosController : RsaApiController
    {
        /// <summary>
        /// NackStartByte holds 21 (0x15) and AckStartByte holds 6 (0x06). The handshake checks
        /// below compare a reply's first byte against 0x06, and 0x15 is among the bytes
        /// CleanReceipt strips from receipt text.
        /// </summary>
        public const byte NackStartByte = 21;
        public const byte AckStartByte = 6;
        /// <summary>
        /// Selects which entry of cfg\eftpos.json GetEftPosOptions returns. Every action assigns it
        /// from the posId route value before its first GetEftPosOptions call; reading the options
        /// earlier would look up id 0. Web API creates a controller instance per request, so the
        /// value does not carry over between requests.
        /// </summary>
        public short pos_id;

        /// <summary>
        /// Frame sent to acknowledge terminal messages. 6 is the byte that replies are checked
        /// against, 3 is the ETX byte that BuildFrame also appends, and 122 is ComputeLrc applied
        /// to those two bytes: 0x7F ^ 0x06 ^ 0x03 = 0x7A. It is written out by hand rather than
        /// built with BuildFrame, so a change to ComputeLrc's seed must be repeated here.
        /// </summary>
        public byte[] ack_frame = new byte[] { 6, 3, 122 };

        #region Costruttore

        #endregion

        public EftPosController()
        {
        }
        #region Metodi

        #region Status
        /// <summary>
        /// Api Service per la gestione del POS (POS HYPERCOM T3500 ECHOS)
        /// </summary>
        /// <returns></returns>
        [HttpGet()]
        [Route("api/eftpos/status/{posId}")]

        public FacileJson<string> GetVersion(short posId)
        {
            try
            {
                // Set first because each GetEftPosOptions call below finds its config entry
                // through this field.
                pos_id = posId;

                string stato = "";
                // GetEftPosOptions reopens and deserializes the JSON file on every call, so this
                // method reads it three times: once for the address, once for the port and once
                // for the terminal_id in the frame.
                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;

                // Each request gets its own TCP connection. Both using blocks dispose the stream
                // and the client on every exit path, including the exceptions thrown inside them.
                using (TcpClient tcpClient = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = tcpClient.GetStream())
                    {
                        String botdet = "0s";
                        // Status request: the payload is terminal_id followed by the command 0s
                        // with no data fields. BuildFrame wraps it as STX, payload, ETX and LRC.
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet);
                        stream.Write(messageBytes, 0, messageBytes.Length);
                        byte[] response = new byte[1024];
                        // The first reply is expected to begin with 0x06. The read fills at most
                        // 1024 bytes with whatever has arrived, and only byte 0 is examined.
                        stream.Read(response, 0, response.Length);
                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        response = new byte[1024];
                        // The second read carries the status frame, and the status is the single
                        // ASCII character at offset 31 of that buffer. If the frame is shorter,
                        // that byte stays 0, so it falls to the default case.
                        stream.Read(response, 0, response.Length);
                        var staDllech = Encoding.ASCII.GetString(new byte[] { response[31] });

                        // Maps the status digits '0' to '6' to Italian descriptions; for example,
                        // '2' gives the operational-terminal text. Any other character gives the
                        // not-found text instead of an error.
                        switch (staDllech)
                        {
                            case "0":
                                stato = "Terminale non configurato";
                                break;
                            case "1":
                                stato = "Terminale configurato senza DLL";
                                break;
                            case "2":
                                stato = "Terminale operativo";
                                break;
                            case "3":
                                stato = "Terminale non alineato";
                                break;
                            case "4":
                                stato = "Chiave KMPB/KPOS corrotta";
                                break;
                            case "5":
                                stato = "DLL sollecitato dal GT in attesa";
                                break;
                            case "6":
                                stato = "In attesa per aggiornamento software";
                                break;
                            default:
                                stato = "STATO NON TROVATO";
                                break;
                        }
                    }
                }

                // Wraps the single string in a FacileJson. Data is created only if the new object
                // leaves it null, and RecordsTotal is fixed at 1 to match the one item added.
                FacileJson<string> responseFacileJson = new FacileJson<string>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<string>();

                responseFacileJson.RecordsTotal = 1;
                responseFacileJson.Data.Add(stato);

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                // An RsaException, such as the configuration errors raised by GetEftPosOptions,
                // lands here. It becomes a 500 whose body carries the exception's error code,
                // message and stack trace, tagged RSA_EXCEPTION.
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                // Starts at 0 and takes the first ODBC error's native code only when the error
                // collection is not empty, so Errors[0] is never read on an empty list.
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                // An HttpResponseException thrown in the try, such as the invalid-request
                // response, is logged and rethrown with a bare throw, so its status and body reach
                // the caller unchanged. The compiler requires this catch to come before the
                // Exception catch, which would otherwise rewrap it as a generic 500.
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                // Anything else ends here and becomes a 500 typed GENERIC_EXCEPTION with error
                // code 0. Examples are a refused connection, a socket error or an index failure on
                // an unexpected reply.
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, responseBody);
            }

        }
        #endregion

        #region PrintEcr
        /// <summary>
        /// Stampa su Ecr (true-false)
        /// </summary>
        /// <returns>"Stampa su ECR abilitata" o "Stampa su ECR disabilitata"</returns>
        /// <remarks>
        ///  Questa procedura serve, per abilitare/disabilitare le stampe su ECR.
        ///  L'abilitazione permane fino allo spegnimento.
        ///  Default (EPPROM): disabilitato
        ///  Codice def.: protocollo ASCII_100
        ///  Codice UNICO: ASYNC_0E
        /// </remarks>
        [HttpPost()]
        [Route("api/eftpos/printecr/{enablePrint}/{posId}")]
        public async Task<FacileJson<string>> PrintEcr(bool enablePrint, short posId)
        {
            try
            {
                pos_id = posId;

                // The address and port come from the entry picked by the pos_id assigned just
                // above.
                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;
                string message = "";

                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        // 'ABILITAZIONE PERMANENTE / DISABILITAZIONE' PRINT-ECR
                        char printEcr = enablePrint == true ? '1' : '0';
                        // Command 0E takes one data character right after the command, '1' to
                        // enable and '0' to disable. For enablePrint true the payload is
                        // terminal_id + "0E1".
                        string botdet = "0E";
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + printEcr);

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        // Only three bytes are read, the size of an ACK frame such as ack_frame.
                        // Anything else the terminal sends on this connection is left unread.
                        byte[] response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        // A reply that does not start with 0x06 ends the request with a 500. No
                        // further frame is awaited for this command.
                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, "Richiesta non valida");

                        // The returned text reflects the requested setting; the reply is not
                        // examined beyond its first byte.
                        message = enablePrint == true ? "Stampa su ECR abilitata" : "Stampa su ECR disabilitata";
                    }
                }

                FacileJson<string> responseFacileJson = new FacileJson<string>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<string>();

                responseFacileJson.RecordsTotal = 1;
                responseFacileJson.Data.Add(message);

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
        }


        #endregion

        // Payment
        #region Payment

        /// <summary>
        /// Payment
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        [HttpPost()]
        [Route("api/eftpos/payment/{posId}")]
        public async Task<FacileJson<string>> Payment([FromBody] EftPaymentBody value, short posId)
        {
            try
            {
                // Input checks run before any connection opens: the body must exist, cassa_id must
                // not be blank and amount must be positive. Each failure gives a 400.
                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

                if (string.IsNullOrWhiteSpace(value.cassa_id))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'id della cassa è obbligatorio");

                if (value.amount <= 0)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il totale del pagamento è obbligatorio");

                pos_id = posId;

                // pos_id is assigned only after validation, because nothing before this point
                // reads the options.
                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;
                string message = "";
                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        // 'ABILITAZIONE PERMANENTE' PRINT-ECR
                        char botcom = '1';
                        string botdet = "0E";
                        // Before the payment itself, ECR printing is switched on with command 0E
                        // and '1', the same frame PrintEcr sends for enablePrint true. A reply
                        // without a leading 0x06 stops here with a 400.
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + botcom);

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        byte[] response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Richiesta non valida");

                        // PRE-PAYMENT

                        char gtAdditionalData = value.gt_additonal_data == true ? '1' : '0';
                        // Each boolean option travels as a single '1' or '0' character at a fixed
                        // position in the payment frame.
                        char cardInserted = value.is_card_inserted == true ? '1' : '0';
                        string amount;
                        // Converts to an integer using AwayFromZero rounding
                        long amount_long = (long)Math.Round(value.amount * 100, 0, MidpointRounding.AwayFromZero);
                        // The amount is sent in cents as eight zero-padded digits: 7.25 becomes
                        // 725 and then "00000725". An amount below half a cent passes the positive
                        // check but is sent as "00000000". Amounts of 1,000,000.00 or more yield
                        // nine or more digits, because nothing truncates the field.
                        amount = amount_long.ToString("D8");
                        // extended_res selects command 0X instead of 0P; the fields that follow
                        // are the same.
                        botdet = value.extended_res ? "0X" : "0P";
                        // The field order is fixed by this concatenation: cassa_id right-aligned
                        // in 8 with spaces, the additional-data flag, "00", the card-inserted
                        // flag, payment_type as given, the 8-digit amount, text_to_print
                        // right-aligned in 128, then "00000000". PadLeft never shortens, so a
                        // longer cassa_id or text shifts every later field. A null text_to_print
                        // makes PadLeft throw, which ends as a 500.
                        messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + value.cassa_id.PadLeft(8, ' ') + gtAdditionalData + "00" + cardInserted + value.payment_type + amount + value.text_to_print.PadLeft(128, ' ') + "00000000");

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        // This second 0x06 check only confirms that the terminal took the payment
                        // frame; the outcome arrives later in a separate frame.
                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Richiesta non valida");

                        // Reads frames of up to 108 bytes and drops every one whose bytes 1 to 8
                        // differ from terminal_id. The loop ends only on a frame carrying this
                        // terminal's id, or when a read returns 0. terminal_id must be exactly
                        // eight ASCII characters, or the comparison can never succeed.
                        byte[] messageFinded;
                        do
                        {

                            response = new byte[108];
                            // A zero-byte read means the terminal closed the connection. It
                            // becomes a 500 rather than an endless loop over empty buffers.
                            if (await stream.ReadAsync(response, 0, response.Length) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            messageFinded = new byte[8];
                            Array.Copy(response, 1, messageFinded, 0, 8);

                        } while (Encoding.ASCII.GetString(messageFinded) != GetEftPosOptions().terminal_id);

                        // Overwrites eftpayment.txt in the program's Log folder with the matched
                        // frame, including the zero padding of the 108-byte buffer. If the Log
                        // folder is missing, WriteAllText throws, and the request fails even
                        // though the terminal has already answered.
                        System.IO.File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\eftpayment.txt", Encoding.ASCII.GetString(response));

                        // The outcome code is the two ASCII characters at offsets 11 and 12. For
                        // '01', the 24 characters at offsets 13 to 36 are trimmed and returned as
                        // the 400 message.
                        byte[] errorCode = new byte[2];
                        Array.Copy(response, 11, errorCode, 0, 2);
                        var strCode = Encoding.ASCII.GetString(errorCode);

                        if (strCode == "01")
                        {
                            byte[] errorMessage = new byte[24];
                            Array.Copy(response, 13, errorMessage, 0, 24);
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, Encoding.ASCII.GetString(errorMessage).Trim());
                        }

                        // '05' and '09' get fixed texts. Any other code, including success, goes
                        // on to the receipt.
                        if (strCode == "05")
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "CARTA NON INSERITA");

                        if (strCode == "09")
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "ERRORE SCONOSCIUTO DAL GT");

                        // The outcome frame is acknowledged first; the code expects receipt frames
                        // only after this ACK.
                        await stream.WriteAsync(ack_frame, 0, ack_frame.Length);

                        // Bytes from every receipt frame are concatenated here and turned into
                        // text only once the end marker arrives.
                        List<byte> receipt = new List<byte>();
                        while (true)
                        {
                            // Each read takes up to 2048 bytes, and bytes 11 to 2047 are appended
                            // whole. The unfilled tail of the buffer therefore adds zero bytes
                            // that CleanReceipt later drops, and each frame's own ETX and LRC also
                            // land in the list.
                            response = new byte[2048];
                            if (await stream.ReadAsync(response, 0, response.Length) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            byte[] lineBuffer = new byte[2037];
                            Array.Copy(response, 11, lineBuffer, 0, 2037);

                            // Log di ogni singola linea ricevuta
                            using (System.IO.StreamWriter file = new System.IO.StreamWriter(DbUtils.GetProgramPath() + @"\Log\paymentlines.txt", true))
                            {
                                // Appends every raw read, including its first 11 bytes, to
                                // paymentlines.txt. The writer opens in append mode, so the file
                                // keeps growing across requests.
                                file.WriteLine(@"***_LINE:" + Encoding.ASCII.GetString(response) + Environment.NewLine);
                                file.Close();
                            }
                            receipt.AddRange(lineBuffer);
                            // Checking the whole list is equivalent to checking the latest frame,
                            // because the loop leaves at the first 0x1B seen. The frame that
                            // contains it is not acknowledged.
                            if (receipt.Contains(0x1B))
                            {
                                break;
                            }

                            await stream.WriteAsync(ack_frame, 0, ack_frame.Length);
                        }
                        // The raw log keeps the control bytes and padding. The cleaned text is
                        // logged separately below and is also the string returned to the caller.
                        System.IO.File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\eftresponseraw.txt", Encoding.ASCII.GetString(receipt.ToArray()));

                        message = CleanReceipt(receipt);
                        System.IO.File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\eftresponse.txt", message);

                    }
                }

                FacileJson<string> responseFacileJson = new FacileJson<string>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<string>();

                responseFacileJson.RecordsTotal = 1;
                responseFacileJson.Data.Add(message);

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                // These handlers apply GetVersion's mapping. Only the HttpResponseException path
                // preserves the 400s raised by the input checks above; every other path becomes a
                // 500.
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
        }

        #endregion


        #region Reversal
        /// <summary>
        /// Refund
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        [HttpPost()]
        [Route("api/eftpos/reversal/{posId}")]
        public async Task<FacileJson<string>> Reversal([FromBody] EftPaymentBody value, short posId)
        {
            try
            {
                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

                if (string.IsNullOrWhiteSpace(value.cassa_id))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'id della cassa è oblligatorio");

                // A reversal targets an earlier transaction by its stan, so the stan must not be
                // blank besides cassa_id. No amount is required.
                if (string.IsNullOrWhiteSpace(value.stan))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Lo stan della transazione è oblligatorio");

                pos_id = posId;

                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;
                string message = "";
                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        char gtAdditonalData = value.gt_additonal_data == true ? '1' : '0';
                        string botdet = "0S";
                        // Frame for command 0S: cassa_id right-aligned in 8, the stan exactly as
                        // supplied with no padding, the additional-data flag and a trailing '0'.
                        // The stan's length is not checked, so a stan of a different length moves
                        // the two final characters.
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + value.cassa_id.PadLeft(8, ' ') + value.stan + gtAdditonalData + "0");

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        byte[] response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        // Unlike Payment, no print-ECR frame is sent first; this single 0x06 check
                        // confirms the reversal frame.
                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Richiesta non valida");

                        // Uses the same terminal-id filter as Payment, but with 1024-byte reads.
                        byte[] messageFinded;
                        do
                        {
                            response = new byte[1024];
                            if (await stream.ReadAsync(response, 0, response.Length) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            messageFinded = new byte[8];
                            Array.Copy(response, 1, messageFinded, 0, 8);

                        } while (Encoding.ASCII.GetString(messageFinded) != GetEftPosOptions().terminal_id);

                        // Logs the matched reply to eftreversal.txt, replacing the previous
                        // content.
                        System.IO.File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\eftreversal.txt", Encoding.ASCII.GetString(response));

                        byte[] errorCode = new byte[2];
                        Array.Copy(response, 11, errorCode, 0, 2);
                        // message first holds the two-character outcome code and is replaced by
                        // the success text only after the ACK. Codes other than '01' and '09',
                        // including '05', count as success here.
                        message = Encoding.ASCII.GetString(errorCode);

                        if (message == "01")
                        {
                            byte[] errorMessage = new byte[24];
                            Array.Copy(response, 13, errorMessage, 0, 24);
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, Encoding.ASCII.GetString(errorMessage).Trim());
                        }

                        if (message == "09")
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "ERRORE SCONOSCIUTO DAL GT");


                        // The reply is acknowledged and the connection closes; no receipt is read
                        // for a reversal.
                        await stream.WriteAsync(ack_frame, 0, ack_frame.Length);

                        message = "OPERAZIONE AVVENUTA CON SUCCESSO";
                    }
                }



                FacileJson<string> responseFacileJson = new FacileJson<string>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<string>();

                responseFacileJson.RecordsTotal = 1;
                responseFacileJson.Data.Add(message);

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
        }
        #endregion

        #region Preauth

        /// <summary>
        /// Prepayment
        /// Per evitare che il POS restituisca ACK invece del codice di preauth, 
        /// invertire prima l'abilitazione del PrintEcr chiamando il metodo PostPrintEcr
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        [HttpPost()]
        [Route("api/eftpos/preauth/{posId}")]
        public async Task<FacileJson<string>> Preauth([FromBody] EftPaymentBody value, short posId)
        {
            try
            {
                // Here pos_id is set before the body checks. The order has no effect, because the
                // options are read only afterwards.
                pos_id = posId;

                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

                if (string.IsNullOrWhiteSpace(value.cassa_id))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'id della cassa è oblligatorio");

                if (value.amount <= 0)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il totale del pagamento è oblligatorio");

                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;
                string message = "";
                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        // 'ABILITAZIONE PERMANENTE' PRINT-ECR
                        char botcom = '1';
                        string botdet = "0E";
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + botcom);

                        // These awaits use ConfigureAwait(false), so the code after each one may
                        // resume on a thread-pool thread without the request's synchronization
                        // context.
                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length).ConfigureAwait(false);

                        byte[] response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length).ConfigureAwait(false);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        // PRE-PREAUTH

                        char gtAdditionalData = value.gt_additonal_data == true ? '1' : '0';
                        char cardInserted = value.is_card_inserted == true ? '1' : '0';
                        string amount;
                        // Uses the same cents conversion as Payment, but pads with PadLeft(8, '0')
                        // instead of the D8 format. For the non-negative values the amount check
                        // guarantees, both produce the same eight digits; 12.5 gives "00001250".
                        long amount_long = (long)Math.Round(value.amount * 100, 0, MidpointRounding.AwayFromZero);
                        amount = amount_long.ToString();
                        // Lower-case command 0p, distinct from Payment's 0P. The fields are laid
                        // out exactly as in Payment.
                        botdet = "0p";
                        messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + value.cassa_id.PadLeft(8, ' ') + gtAdditionalData + "00" + cardInserted + value.payment_type + amount.PadLeft(8, '0') + value.text_to_print.PadLeft(128, ' ') + "00000000");

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length).ConfigureAwait(false);

                        response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length).ConfigureAwait(false);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        byte[] messageFinded;
                        do
                        {
                            response = new byte[1024];
                            if (await stream.ReadAsync(response, 0, response.Length).ConfigureAwait(false) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            messageFinded = new byte[8];
                            Array.Copy(response, 1, messageFinded, 0, 8);

                        } while (Encoding.ASCII.GetString(messageFinded) != GetEftPosOptions().terminal_id);

                        System.IO.File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\eftprepayment.txt", Encoding.ASCII.GetString(response));

                        byte[] errorCode = new byte[2];
                        Array.Copy(response, 11, errorCode, 0, 2);
                        var strCode = Encoding.ASCII.GetString(errorCode);

                        // Apart from the input checks, every failure in this method answers with a
                        // 500, whereas Payment uses a 400 for the same terminal codes.
                        if (strCode == "01")
                        {
                            byte[] errorMessage = new byte[24];
                            Array.Copy(response, 13, errorMessage, 0, 24);
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Encoding.ASCII.GetString(errorMessage).Trim());
                        }

                        if (strCode == "05")
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "CARTA NON INSERITA");

                        if (strCode == "09")
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "ERRORE SCONOSCIUTO DAL GT");

                        await stream.WriteAsync(ack_frame, 0, ack_frame.Length).ConfigureAwait(false);

                        List<byte> receipt = new List<byte>();
                        while (true)
                        {
                            // Receipt lines are read in 213-byte chunks, and 200 bytes from offset
                            // 11 of each chunk are kept. A short read leaves zero padding, which
                            // CleanReceipt removes.
                            response = new byte[213];
                            if (await stream.ReadAsync(response, 0, response.Length).ConfigureAwait(false) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            byte[] lineBuffer = new byte[200];
                            Array.Copy(response, 11, lineBuffer, 0, 200);
                            receipt.AddRange(lineBuffer);

                            if (receipt.Contains(0x1B))
                            {
                                break;
                            }

                            await stream.WriteAsync(ack_frame, 0, ack_frame.Length).ConfigureAwait(false);
                        }
                        System.IO.File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\eftpreresponseraw.txt", Encoding.ASCII.GetString(receipt.ToArray()));

                        message = CleanReceipt(receipt);
                        System.IO.File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\eftpreresponse.txt", message);

                    }
                }

                FacileJson<string> responseFacileJson = new FacileJson<string>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<string>();

                responseFacileJson.RecordsTotal = 1;
                responseFacileJson.Data.Add(message);

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
        }

        /// <summary>
        /// Increase
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        [HttpPost()]
        [Route("api/eftpos/preauth/increase/{posId}")]
        public async Task<FacileJson<string>> Increase([FromBody] EftPaymentBody value, short posId)
        {
            try
            {
                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

                if (string.IsNullOrWhiteSpace(value.cassa_id))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'id della cassa è oblligatorio");

                // Increase works on an existing pre-authorization, so preauth_code is required
                // along with cassa_id and a positive amount.
                if (string.IsNullOrWhiteSpace(value.preauth_code))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice del pagamento preautorizzato è oblligatorio");

                if (value.amount <= 0)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il totale del pagamento è oblligatorio");

                pos_id = posId;

                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;
                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        char gtAdditionalData = value.gt_additonal_data == true ? '1' : '0';
                        string amount;
                        // The cents value is cast to int here, not long as in Payment and Preauth.
                        // 150.5 gives 15050, padded below to "00015050".
                        int amount_long = (int)Math.Round(value.amount * 100, 0, MidpointRounding.AwayFromZero);
                        amount = amount_long.ToString();
                        string botdet = "0i";
                        // Command 0i frame: cassa_id in 8, the additional-data flag, and "0000"
                        // where Payment puts its zeros, card flag and payment type. Then come the
                        // 8-digit amount, text_to_print in 128, preauth_code unpadded and
                        // "00000000". A preauth_code of a different length moves the trailing
                        // zeros.
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + value.cassa_id.PadLeft(8, ' ') + gtAdditionalData + "0000" + amount.PadLeft(8, '0') + value.text_to_print.PadLeft(128, ' ') + value.preauth_code + "00000000");

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        byte[] response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        byte[] messageFinded;
                        do
                        {
                            response = new byte[1024];
                            if (await stream.ReadAsync(response, 0, response.Length) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            messageFinded = new byte[8];
                            Array.Copy(response, 1, messageFinded, 0, 8);

                        } while (Encoding.ASCII.GetString(messageFinded) != GetEftPosOptions().terminal_id);


                        // The outcome codes are checked as in Payment, all mapped to 500. Here the
                        // reply is not logged and no receipt is read.
                        byte[] errorCode = new byte[2];
                        Array.Copy(response, 11, errorCode, 0, 2);
                        var strCode = Encoding.ASCII.GetString(errorCode);

                        if (strCode == "01")
                        {
                            byte[] errorMessage = new byte[24];
                            Array.Copy(response, 13, errorMessage, 0, 24);
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Encoding.ASCII.GetString(errorMessage).Trim());
                        }

                        if (strCode == "05")
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "CARTA NON INSERITA");

                        if (strCode == "09")
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "ERRORE SCONOSCIUTO DAL GT");

                        await stream.WriteAsync(ack_frame, 0, ack_frame.Length);
                    }
                }

                FacileJson<string> responseFacileJson = new FacileJson<string>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<string>();

                responseFacileJson.RecordsTotal = 1;
                // The success text is fixed; nothing from the terminal frame beyond the outcome
                // code is returned.
                responseFacileJson.Data.Add("OPERAZIONE AVVENUTA CON SUCCESSO");

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
        }

        /// <summary>
        /// Close Prepayment
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        [HttpPost()]
        [Route("api/eftpos/preauth/close/{posId}")]
        public async Task<FacileJson<string>> PreauthClose([FromBody] EftPaymentBody value, short posId)
        {
            try
            {
                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

                if (string.IsNullOrWhiteSpace(value.cassa_id))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'id della cassa è oblligatorio");

                if (string.IsNullOrWhiteSpace(value.preauth_code))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il codice del pagamento preautorizzato è oblligatorio");

                if (value.amount <= 0)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il totale del pagamento è oblligatorio");

                pos_id = posId;

                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;
                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        char gtAdditionalData = value.gt_additonal_data == true ? '1' : '0';
                        string amount;
                        int amount_long = (int)Math.Round(value.amount * 100, 0, MidpointRounding.AwayFromZero);
                        amount = amount_long.ToString();
                        string botdet = "0c";
                        // The layout is the same as Increase, with command 0c instead of 0i. The
                        // two methods differ only in that command and in the log written below.
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + value.cassa_id.PadLeft(8, ' ') + gtAdditionalData + "0000" + amount.PadLeft(8, '0') + value.text_to_print.PadLeft(128, ' ') + value.preauth_code + "00000000");

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        byte[] response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        byte[] messageFinded;
                        do
                        {
                            response = new byte[1024];
                            if (await stream.ReadAsync(response, 0, response.Length) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            messageFinded = new byte[8];
                            Array.Copy(response, 1, messageFinded, 0, 8);

                        } while (Encoding.ASCII.GetString(messageFinded) != GetEftPosOptions().terminal_id);

                        // Writes to eftpayment.txt, the same file that Payment and CardVerify
                        // overwrite, so it holds the reply of whichever of them ran last.
                        System.IO.File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\eftpayment.txt", Encoding.ASCII.GetString(response));

                        byte[] errorCode = new byte[2];
                        Array.Copy(response, 11, errorCode, 0, 2);
                        var strCode = Encoding.ASCII.GetString(errorCode);

                        if (strCode == "01")
                        {
                            byte[] errorMessage = new byte[24];
                            Array.Copy(response, 13, errorMessage, 0, 24);
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Encoding.ASCII.GetString(errorMessage).Trim());
                        }

                        if (strCode == "05")
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "CARTA NON INSERITA");

                        if (strCode == "09")
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "ERRORE SCONOSCIUTO DAL GT");

                        await stream.WriteAsync(ack_frame, 0, ack_frame.Length);
                    }
                }

                FacileJson<string> responseFacileJson = new FacileJson<string>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<string>();

                responseFacileJson.RecordsTotal = 1;
                responseFacileJson.Data.Add("OPERAZIONE AVVENUTA CON SUCCESSO");

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
        }

        #endregion


        #region CardVerify
        /// <summary>
        /// CardVerify
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        [HttpPost()]
        [Route("api/eftpos/cardverify/{posId}")]
        public async Task<FacileJson<string>> CardVerify([FromBody] EftPaymentBody value, short posId)
        {
            try
            {
                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

                // Only cassa_id is required, because no amount goes into the frame.
                if (string.IsNullOrWhiteSpace(value.cassa_id))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'id della cassa è oblligatorio");

                pos_id = posId;

                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;
                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        char gtAdditionalData = value.gt_additonal_data == true ? '1' : '0';
                        string botdet = "0H";
                        // Command 0H: cassa_id right-aligned in 8, the additional-data flag and
                        // twenty '0' characters.
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + value.cassa_id.PadLeft(8, ' ') + gtAdditionalData + "00000000000000000000");

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        byte[] response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        byte[] messageFinded;
                        do
                        {
                            response = new byte[1024];
                            if (await stream.ReadAsync(response, 0, response.Length) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            messageFinded = new byte[8];
                            Array.Copy(response, 1, messageFinded, 0, 8);

                        } while (Encoding.ASCII.GetString(messageFinded) != GetEftPosOptions().terminal_id);

                        // Also overwrites eftpayment.txt with the matched reply.
                        System.IO.File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\eftpayment.txt", Encoding.ASCII.GetString(response));

                        byte[] errorCode = new byte[2];
                        Array.Copy(response, 11, errorCode, 0, 2);
                        var strCode = Encoding.ASCII.GetString(errorCode);

                        if (strCode == "01")
                        {
                            byte[] errorMessage = new byte[24];
                            Array.Copy(response, 13, errorMessage, 0, 24);
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Encoding.ASCII.GetString(errorMessage).Trim());
                        }

                        // Only '01' and '09' count as failures. Any other code, '05' included, is
                        // acknowledged and reported as success.
                        if (strCode == "09")
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "ERRORE SCONOSCIUTO DAL GT");

                        await stream.WriteAsync(ack_frame, 0, ack_frame.Length);
                    }
                }

                FacileJson<string> responseFacileJson = new FacileJson<string>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<string>();

                responseFacileJson.RecordsTotal = 1;
                responseFacileJson.Data.Add("OPERAZIONE AVVENUTA CON SUCCESSO");

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
        }
        #endregion

        #region Close
        /// <summary>
        /// Chiusura giornaliera totale di cassa
        /// Per evitare che il POS restituisca ACK invece del report di chiusura, 
        /// invertire prima l'abilitazione del PrintEcr chiamando il metodo PostPrintEcr
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        [HttpPost()]
        [Route("api/eftpos/close/{posId}")]
        public async Task<FacileJson<EftCloseResponse>> Close([FromBody] EftPaymentBody value, short posId)
        {
            try
            {
                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

                if (string.IsNullOrWhiteSpace(value.cassa_id))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'id della cassa è oblligatorio");

                pos_id = posId;

                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;
                EftCloseResponse res = new EftCloseResponse();
                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        // 'ABILITAZIONE PERMANENTE' PRINT-ECR
                        char botcom = '1';
                        string botdet = "0E";
                        // Turns ECR printing on with the same 0E frame Payment sends, before the
                        // closing request.
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + botcom);

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        byte[] response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        // CLOSE PREVIOUS DAY
                        char gtAdditionalData = value.gt_additonal_data == true ? '1' : '0';
                        botdet = "0C";
                        // Command 0C frame: cassa_id right-aligned in 8, the additional-data flag
                        // and seven '0' characters.
                        messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + value.cassa_id.PadLeft(8, ' ') + gtAdditionalData + "0000000");

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        byte[] messageFinded;
                        do
                        {
                            response = new byte[1024];
                            if (await stream.ReadAsync(response, 0, response.Length) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            messageFinded = new byte[8];
                            Array.Copy(response, 1, messageFinded, 0, 8);

                        } while (Encoding.ASCII.GetString(messageFinded) != GetEftPosOptions().terminal_id);

                        byte[] errorCode = new byte[2];
                        Array.Copy(response, 11, errorCode, 0, 2);
                        var strCode = Encoding.ASCII.GetString(errorCode);

                        if (strCode == "01")
                        {
                            byte[] errorMessage = new byte[24];
                            Array.Copy(response, 13, errorMessage, 0, 24);
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Encoding.ASCII.GetString(errorMessage).Trim());
                        }

                        if (strCode == "09")
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "ERRORE SCONOSCIUTO DAL GT");

                        // The frame is acknowledged before its totals are parsed. A parse failure
                        // below therefore still leaves the terminal with an accepted message,
                        // while the caller gets a 500.
                        await stream.WriteAsync(ack_frame, 0, ack_frame.Length);

                        byte[] bytePosTotal = new byte[16];
                        byte[] byteHostTotal = new byte[16];
                        // Two 16-character fields follow the outcome code: offsets 13 to 28 hold
                        // the POS total and offsets 29 to 44 the host total, both in cents.
                        Array.Copy(response, 13, bytePosTotal, 0, bytePosTotal.Length);
                        Array.Copy(response, 29, byteHostTotal, 0, byteHostTotal.Length);

                        // Dividing by 100 turns cents into units: "0000000000012345" parses to
                        // 12345 and gives 123.45. A field with characters other than digits makes
                        // double.Parse throw FormatException, which ends as a 500.
                        res.pos_total = double.Parse(Encoding.ASCII.GetString(bytePosTotal)) / 100;
                        res.host_total = double.Parse(Encoding.ASCII.GetString(byteHostTotal)) / 100;
                    }
                }

                FacileJson<EftCloseResponse> responseFacileJson = new FacileJson<EftCloseResponse>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<EftCloseResponse>();

                responseFacileJson.RecordsTotal = 1;
                responseFacileJson.Data.Add(res);

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
        }


        /// <summary>
        /// Totali senza chiudere la giornata
        /// Per evitare che il POS restituisca ACK invece del report di chiusura, 
        /// invertire prima l'abilitazione del PrintEcr chiamando il metodo PostPrintEcr 
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        [HttpPost()]
        [Route("api/eftpos/totals/{posId}")]
        public async Task<FacileJson<EftTotalsResponse>> Totals([FromBody] EftPaymentBody value, short posId)
        {
            try
            {
                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

                if (string.IsNullOrWhiteSpace(value.cassa_id))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'id della cassa è oblligatorio");

                pos_id = posId;

                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;
                EftTotalsResponse res = new EftTotalsResponse();
                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        // 'ABILITAZIONE PERMANENTE' PRINT-ECR
                        char botcom = '1';
                        string botdet = "0E";
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + botcom);

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        byte[] response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        // TOTALS
                        char gtAdditionalData = value.gt_additonal_data == true ? '1' : '0';
                        botdet = "0T";
                        // Command 0T uses the same fields as the 0C frame in Close.
                        messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + value.cassa_id.PadLeft(8, ' ') + gtAdditionalData + "0000000");

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        byte[] messageFinded;
                        do
                        {
                            response = new byte[1024];
                            if (await stream.ReadAsync(response, 0, response.Length) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            messageFinded = new byte[8];
                            Array.Copy(response, 1, messageFinded, 0, 8);

                        } while (Encoding.ASCII.GetString(messageFinded) != GetEftPosOptions().terminal_id);

                        byte[] errorCode = new byte[2];
                        Array.Copy(response, 11, errorCode, 0, 2);
                        var strCode = Encoding.ASCII.GetString(errorCode);

                        if (strCode == "01")
                        {
                            byte[] errorMessage = new byte[24];
                            Array.Copy(response, 13, errorMessage, 0, 24);
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Encoding.ASCII.GetString(errorMessage).Trim());
                        }

                        if (strCode == "09")
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "ERRORE SCONOSCIUTO DAL GT");

                        await stream.WriteAsync(ack_frame, 0, ack_frame.Length);

                        // Only the POS total at offsets 13 to 28 is parsed, with the same cents
                        // conversion as in Close.
                        byte[] bytePosTotal = new byte[16];
                        Array.Copy(response, 13, bytePosTotal, 0, bytePosTotal.Length);

                        res.pos_total = double.Parse(Encoding.ASCII.GetString(bytePosTotal)) / 100;
                    }
                }

                FacileJson<EftTotalsResponse> responseFacileJson = new FacileJson<EftTotalsResponse>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<EftTotalsResponse>();

                responseFacileJson.RecordsTotal = 1;
                responseFacileJson.Data.Add(res);

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
        }

        #endregion

        #region Result

        /// <summary>
        /// Ultimo esito transazione
        /// Utilizzabile nel caso la connessione tra PosUtility e il terminale POS si interrompa durante una transazione. 
        /// Dopo il ripristino della connessione, utilizzare questo metodo per recuperare informazioni circa la transazione. 
        /// Se la transazione non è andata a buon fine, si può effettuare nuovamente il Pagamento.
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        [HttpPost()]
        [Route("api/eftpos/lastresult/{posId}")]
        public async Task<FacileJson<string>> Result([FromBody] EftPaymentBody value, short posId)
        {
            try
            {

                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

                if (string.IsNullOrWhiteSpace(value.cassa_id))
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "L'id della cassa è oblligatorio");

                pos_id = posId;

                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;
                string msg = "";

                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        //' PRINT- ECR enabled'
                        char botcom = '1';
                        string botdet = "0E";
                        // ECR printing is switched on first, as in the other actions that expect a
                        // report.
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + botcom);

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        byte[] response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        botdet = "0u";
                        char gtAdditionalData = value.gt_additonal_data == true ? '1' : '0';
                        char forceReportNew = value.force_new_report == true ? '1' : '0';
                        // Command 0u frame: cassa_id in 8, the additional-data flag, "00" and the
                        // force_new_report flag. No 0x06 check follows this write; the loop below
                        // starts reading at once.
                        messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + value.cassa_id.PadLeft(8, ' ') + gtAdditionalData + "00" + forceReportNew);

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        byte[] messageFinded;
                        // Loops until a read has '!' at offset 9 and drops every other read,
                        // including a bare ACK frame. Unlike the other actions, it does not
                        // compare the terminal id.
                        do
                        {
                            response = new byte[1024];
                            if (await stream.ReadAsync(response, 0, response.Length) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            /*
                             *  ultimo esito transazione ,'Header' + '!'
                            */
                            byte[] messageStart = new byte[] { 33 };
                            messageFinded = new byte[1];
                            Array.Copy(response, 9, messageFinded, 0, 1);

                            if (Encoding.ASCII.GetString(messageStart) == Encoding.ASCII.GetString(messageFinded))
                            {
                                byte[] lenMessage = new byte[2];
                                Array.Copy(response, 7, lenMessage, 0, 2);
                                msg = Encoding.ASCII.GetString(lenMessage);
                                break;
                            }

                        } while (true);

                        // msg becomes the three ASCII characters at offsets 10 to 12. This value
                        // drives the error checks and the switch below, and it is returned as read
                        // when no case matches.
                        messageFinded = new byte[3];
                        Array.Copy(response, 10, messageFinded, 0, 3);
                        msg = Encoding.ASCII.GetString(messageFinded);

                        // Error codes here are compared with a trailing colon, as '01:', '05:' and
                        // '09:', unlike the two-character checks in the other actions.
                        if (msg.StartsWith("01:"))
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, msg.Replace("01:", "").Trim());

                        if (msg == "05:")
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "CARTA NON INSERITA");

                        if (msg == "09:")
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "ERRORE SCONOSCIUTO DAL GT");

                        // Controllo se è un rapporto/report per recuerare le informazioni richieste 
                        // Extended response
                        switch (msg)
                        {
                            // The four codes in this group share one layout: PAN at offsets 13 to
                            // 31, a seven-character time stamp at 41 to 47 and STAN at 60 to 65.
                            case "!1H": // PAYMENT
                            case "!1P": // PREPAYMENT
                            case "!1S": // REVERSAL                        
                            case "!1c": // CLOSE PREPAYMENT
                                {
                                    // In every case below, OP.CODE is filled from botdet, which at
                                    // this point still holds "0u", the command sent above.
                                    byte[] aPan = new byte[19];
                                    Array.Copy(response, 13, aPan, 0, aPan.Length);
                                    var Pan = Encoding.ASCII.GetString(aPan);
                                    byte[] aStan = new byte[6];
                                    Array.Copy(response, 60, aStan, 0, aStan.Length);
                                    var Stan = Encoding.ASCII.GetString(aStan);

                                    byte[] aDate = new byte[7];
                                    Array.Copy(response, 41, aDate, 0, aDate.Length);
                                    var strDate = Encoding.ASCII.GetString(aDate);
                                    // The time stamp is three digits of day of year, two of hour
                                    // and two of minutes. "0451430" gives day 45, which is 1
                                    // January plus 44 days, so 14 February at 14:30. A non-digit
                                    // makes Int32.Parse throw, which ends as a 500.
                                    int dayOfYear = Int32.Parse(strDate.Substring(0, 3));
                                    int hour = Int32.Parse(strDate.Substring(3, 2));
                                    int minutes = Int32.Parse(strDate.Substring(5, 2));
                                    DateTime dt = DateTime.Now;
                                    // The frame carries no year, so the year always comes from the
                                    // server's current date. A record from the previous year's
                                    // last days is therefore dated in the current year.
                                    dt = new DateTime(dt.Year, 1, 1);
                                    dt = dt.AddDays(dayOfYear - 1);
                                    dt = dt.AddHours(hour);
                                    DateTime result = dt.AddMinutes(minutes);

                                    // time- stamp is: Date + Hour + minutes
                                    msg = string.Format("PAN: {0} - STAN: {1} - DATA: {2:G} - OP.CODE: {3}", Pan, Stan, result, botdet);

                                    break;
                                }
                            // '!1X' keeps the same PAN, STAN and time-stamp offsets and adds an
                            // 8-digit amount at offsets 75 to 82, divided by 100: "00002500"
                            // becomes 25.
                            case "!1X": // INCREASE PREPAYMENT
                                {
                                    byte[] aPan = new byte[19];
                                    Array.Copy(response, 13, aPan, 0, aPan.Length);
                                    var Pan = Encoding.ASCII.GetString(aPan);
                                    byte[] aStan = new byte[6];
                                    Array.Copy(response, 60, aStan, 0, aStan.Length);
                                    var Stan = Encoding.ASCII.GetString(aStan);

                                    byte[] aDate = new byte[7];
                                    Array.Copy(response, 41, aDate, 0, aDate.Length);
                                    var strDate = Encoding.ASCII.GetString(aDate);
                                    int dayOfYear = Int32.Parse(strDate.Substring(0, 3));
                                    int hour = Int32.Parse(strDate.Substring(3, 2));
                                    int minutes = Int32.Parse(strDate.Substring(5, 2));
                                    DateTime dt = DateTime.Now;
                                    dt = new DateTime(dt.Year, 1, 1);
                                    dt = dt.AddDays(dayOfYear - 1);
                                    dt = dt.AddHours(hour);
                                    DateTime result = dt.AddMinutes(minutes);

                                    byte[] aAmount = new byte[8];
                                    Array.Copy(response, 75, aAmount, 0, aAmount.Length);
                                    var amount = Encoding.ASCII.GetString(aAmount);
                                    var dAmount = double.Parse(amount);
                                    var dAm = dAmount / 100;

                                    // time- stamp is: Date + Hour + minutes
                                    msg = string.Format("PAN: {0} - STAN: {1} - DATA: {2:G} - AMOUNT: {3} - OP.CODE: {4}", Pan, Stan, result, dAm, botdet);

                                    break;
                                }
                            // '!1p' also takes a nine-character pre-authorization code at offsets
                            // 49 to 57.
                            case "!1p": // INCREASE PREPAYMENT REPORT
                                {

                                    byte[] aPan = new byte[19];
                                    Array.Copy(response, 13, aPan, 0, aPan.Length);
                                    var Pan = Encoding.ASCII.GetString(aPan);

                                    byte[] aPrepaymentCode = new byte[9];
                                    Array.Copy(response, 49, aPrepaymentCode, 0, aPrepaymentCode.Length);
                                    var PreCode = Encoding.ASCII.GetString(aPrepaymentCode);

                                    byte[] aStan = new byte[6];
                                    Array.Copy(response, 60, aStan, 0, aStan.Length);
                                    var Stan = Encoding.ASCII.GetString(aStan);

                                    byte[] aDate = new byte[7];
                                    Array.Copy(response, 41, aDate, 0, aDate.Length);
                                    var strDate = Encoding.ASCII.GetString(aDate);
                                    int dayOfYear = Int32.Parse(strDate.Substring(0, 3));
                                    int hour = Int32.Parse(strDate.Substring(3, 2));
                                    int minutes = Int32.Parse(strDate.Substring(5, 2));
                                    DateTime dt = DateTime.Now;
                                    dt = new DateTime(dt.Year, 1, 1);
                                    dt = dt.AddDays(dayOfYear - 1);
                                    dt = dt.AddHours(hour);
                                    DateTime result = dt.AddMinutes(minutes);

                                    byte[] aAmount = new byte[8];
                                    Array.Copy(response, 41, aAmount, 0, aAmount.Length);
                                    var amount = Encoding.ASCII.GetString(aAmount);
                                    var dAmount = double.Parse(amount);
                                    var dAm = dAmount / 100;

                                    // time- stamp is: Date + Hour + minutes
                                    msg = string.Format("PAN: {0} - STAN: {1} - DATA: {2:G} - AMOUNT: {3} - PREAUTH. CODE: {4} - OP.CODE: {5}", Pan, Stan, result, dAm, PreCode, botdet);
                                    break;

                                }
                            // '!1i' uses another layout: PAN is still at 13, but STAN sits at 52
                            // to 57 and the time stamp at 64 to 70.
                            case "!1i": // CLOSE PREPAYMENT REPORT 
                                {
                                    byte[] aPan = new byte[19];
                                    Array.Copy(response, 13, aPan, 0, aPan.Length);
                                    var Pan = Encoding.ASCII.GetString(aPan);

                                    byte[] aStan = new byte[6];
                                    Array.Copy(response, 52, aStan, 0, aStan.Length);
                                    var Stan = Encoding.ASCII.GetString(aStan);

                                    byte[] aDate = new byte[7];
                                    Array.Copy(response, 64, aDate, 0, aDate.Length);
                                    var strDate = Encoding.ASCII.GetString(aDate);
                                    int dayOfYear = Int32.Parse(strDate.Substring(0, 3));
                                    int hour = Int32.Parse(strDate.Substring(3, 2));
                                    int minutes = Int32.Parse(strDate.Substring(5, 2));
                                    DateTime dt = DateTime.Now;
                                    dt = new DateTime(dt.Year, 1, 1);
                                    dt = dt.AddDays(dayOfYear - 1);
                                    dt = dt.AddHours(hour);
                                    DateTime result = dt.AddMinutes(minutes);

                                    // time- stamp is: Date + Hour + minutes
                                    msg = string.Format("PAN: {0} - STAN: {1} - DATA: {2:G} - OP.CODE: {3}", Pan, Stan, result, botdet);

                                    break;
                                }
                        }

                    }
                }

                FacileJson<string> responseFacileJson = new FacileJson<string>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<string>();

                responseFacileJson.RecordsTotal = 1;
                responseFacileJson.Data.Add(msg);

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
        }
        #endregion


        #region Reprint
        /// <summary>
        /// Riproduce lo scontrino dell'ultima transazione 
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        [HttpPost()]
        [Route("api/eftpos/reprint/{posId}")]
        public async Task<FacileJson<string>> Reprint([FromBody] EftPaymentBody value, short posId)
        {
            try
            {
                // Only the body's presence is checked. cassa_id is used below without a blank
                // test, and a null cassa_id makes PadLeft throw, which ends as a 500.
                if (value == null)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
                pos_id = posId;

                string ipAddress = GetEftPosOptions().ip_address;
                int port = GetEftPosOptions().tcp_port;
                string message = "";
                using (TcpClient client = new TcpClient(ipAddress, port))
                {
                    using (NetworkStream stream = client.GetStream())
                    {
                        char printEcr = '1';
                        string botdet = "0R";
                        // Command 0R followed by '1' and "00". Its 0x06 reply is checked before
                        // the 0G request goes out.
                        byte[] messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + printEcr + "00");

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        byte[] response = new byte[3];
                        await stream.ReadAsync(response, 0, response.Length);

                        if (response[0] != 0x06)
                            throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Richiesta non valida");

                        char gtAdditionalData = value.gt_additonal_data == true ? '1' : '0';
                        botdet = "0G";
                        // Command 0G: cassa_id in 8, the additional-data flag and "000". No ACK
                        // check follows, and the receipt loop starts reading at once.
                        messageBytes = BuildFrame(GetEftPosOptions().terminal_id + botdet + value.cassa_id.PadLeft(8, ' ') + gtAdditionalData + "000");

                        await stream.WriteAsync(messageBytes, 0, messageBytes.Length);

                        List<byte> receipt = new List<byte>();
                        while (true)
                        {
                            // Uses the same chunking as Preauth: 200 bytes from offset 11 of each
                            // 213-byte read.
                            response = new byte[213];
                            if (await stream.ReadAsync(response, 0, response.Length) == 0)
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, "Connessione con il POS interrotta");

                            byte[] lineBuffer = new byte[200];
                            Array.Copy(response, 11, lineBuffer, 0, 200);
                            receipt.AddRange(lineBuffer);

                            // ESC byte indicates the end of the receipt
                            if (receipt.Contains(0x1B))
                            {
                                break;
                            }
                            // ACK is only send between lines
                            await stream.WriteAsync(ack_frame, 0, ack_frame.Length);
                        }
                        // Writes to the same eftresponseraw.txt and eftresponse.txt files as
                        // Payment, so each overwrites the other's last output.
                        System.IO.File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\eftresponseraw.txt", Encoding.ASCII.GetString(receipt.ToArray()));

                        message = CleanReceipt(receipt);
                        System.IO.File.WriteAllText(DbUtils.GetProgramPath() + @"\Log\eftresponse.txt", message);

                    }
                }

                FacileJson<string> responseFacileJson = new FacileJson<string>();
                if (responseFacileJson.Data == null)
                    responseFacileJson.Data = new List<string>();

                responseFacileJson.RecordsTotal = 1;
                responseFacileJson.Data.Add(message);

                return responseFacileJson;
            }
            catch (RsaException rsaException)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.RSA_EXCEPTION, rsaException.GetError(), rsaException.Message, rsaException.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (OdbcException odbcEx)
            {
                int nativeErrorOdbc = 0;
                if (odbcEx.Errors.Count > 0)
                    nativeErrorOdbc = odbcEx.Errors[0].NativeError;

                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.ODBC_EXCEPTION, nativeErrorOdbc, odbcEx.Message, odbcEx.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
            catch (HttpResponseException httpEx)
            {
                Serilog.Log.Error(string.Concat("Generata HttpResponseException non gestita : ", httpEx.GetType().FullName, ": ", httpEx.Message, "\n", httpEx.StackTrace, "\n\n"));
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse responseBody = new RsaResponse(Helpers.ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, responseBody);
            }
        }

        #endregion



        #endregion

        #region Helper
        /// <summary>
        /// XORs every byte into a seed of 0x7F, so an empty array returns 0x7F. BuildFrame passes
        /// it the whole frame from STX through ETX, so both markers take part in the check byte.
        /// </summary>
        public static byte ComputeLrc(byte[] bytes)
        {
            byte lrc = 0x7f;
            for (int i = 0; i < bytes.Length; i++)
            {
                lrc ^= bytes[i];
            }

            return lrc;
        }

        /// <summary>
        /// Wraps an ASCII payload as STX, payload, ETX and LRC. Encoding.ASCII turns each non-ASCII
        /// character, such as an accented letter in text_to_print, into '?', so the byte count
        /// equals the character count. For payload "A" the bytes are 02 41 03, LRC is
        /// 0x7F^0x02^0x41^0x03 = 0x3F, and the frame is 02 41 03 3F.
        /// </summary>
        public static byte[] BuildFrame(string asciiPayload)
        {
            // Convert payload to bytes
            byte[] payloadBytes = Encoding.ASCII.GetBytes(asciiPayload);

            // STX + payload + ETX
            byte[] frameWithoutLrc = new byte[1 + payloadBytes.Length + 1];

            frameWithoutLrc[0] = 0x02; // STX
            Buffer.BlockCopy(payloadBytes, 0, frameWithoutLrc, 1, payloadBytes.Length);
            frameWithoutLrc[frameWithoutLrc.Length - 1] = 0x03; // ETX

            // Calculate LRC
            byte lrc = ComputeLrc(frameWithoutLrc);

            // Append LRC
            byte[] finalFrame = new byte[frameWithoutLrc.Length + 1];
            Buffer.BlockCopy(frameWithoutLrc, 0, finalFrame, 0, frameWithoutLrc.Length);
            finalFrame[finalFrame.Length - 1] = lrc;

            return finalFrame;
        }

        /// <summary>
        /// Turns raw receipt bytes into text. It drops each ETX and the LRC byte after it, drops
        /// the listed framing and control bytes along with the zero padding, turns '}' into a
        /// newline and keeps bytes 0x20 to 0x7D. It then trims the end and rewraps the result.
        /// </summary>
        public string CleanReceipt(List<byte> raw)
        {
            // skipNext carries over to the next iteration, so the byte after an ETX is dropped
            // whatever its value, even when it is '}' or a printable character.
            bool skipNext = false;
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < raw.Count; i++)
            {
                byte b = raw[i];

                // If previous byte was ETX, skip next byte (LRC)
                if (skipNext)
                {
                    skipNext = false;
                    continue;
                }

                if (b == 0x03) // ETX
                {
                    skipNext = true; // skip LRC
                    continue;
                }

                // Remove control characters
                if (b == 0x00 || b == 0x02 || b == 0x04 ||
                    b == 0x06 || b == 0x15 || b == '{' ||
                    b == '|' || b == '~' || b == 0x7F ||
                    b == '^' || b == 0x1B)
                    continue;

                // '}' marks a line break
                if (b == '}')
                {
                    sb.Append("\n");
                    continue;
                }

                // Keep only printable characters
                if (b >= 0x20 && b < 0x7E)
                    sb.Append((char)b);
            }

            // Drops the last three characters of the collected text. With fewer than three
            // characters, Substring gets a negative length and throws ArgumentOutOfRangeException,
            // which the calling action turns into a 500.
            string result = sb.ToString().Substring(0, sb.ToString().Length - 3);
            // A fixed literal replacement applied to every receipt before wrapping.
            result = result.Replace("A.I.I..", "A.I.I.C.");
            // Cuts the text into 24-character pieces joined by '\n', counting the newlines already
            // inserted for '}' as characters. A 50-character string gives (50 + 23) / 24 = 3
            // pieces of 24, 24 and 2 characters; an empty string gives no pieces and returns
            // empty.
            result = string.Join("\n", Enumerable.Range(0, (result.Length + 24 - 1) / 24).Select(i => result.Substring(i * 24, Math.Min(24, result.Length - i * 24))));
            return result;
        }

        /// <summary>
        /// Reads cfg\eftpos.json under the program path on every call and returns the entry whose
        /// id equals pos_id. If the file is missing, a default EftPosOption is returned without any
        /// of the checks below.
        /// </summary>
        public Models.EftPosOption GetEftPosOptions()
        {
            string currentPath = DbUtils.GetProgramPath();
            string fullPath = currentPath + @"\cfg\eftpos.json";

            EftPosOptions options = new EftPosOptions();
            EftPosOption ret = new EftPosOption();
            if (System.IO.File.Exists(fullPath))
            {

                using (System.IO.StreamReader file = new System.IO.StreamReader(fullPath))
                {
                    options = JsonConvert.DeserializeObject<EftPosOptions>(file.ReadToEnd());
                    // Find returns the first entry with a matching id. When none matches it
                    // returns null, so the ip_address check on the next line throws
                    // NullReferenceException, which callers report as a generic 500.
                    ret = options.EftPos.Find(x => x.id == pos_id);

                    // Each of the three checks raises an RsaException, which the actions turn into
                    // a 500 carrying the message. Because ret.id equals pos_id, the id check can
                    // fail only when pos_id is 0 or below and an entry with that id exists.
                    if (string.IsNullOrWhiteSpace(ret.ip_address))
                        throw new RsaException("L'indirizzo ip del POS non è presente nel file di configurazione");

                    if (ret.tcp_port <= 0)
                        throw new RsaException("La porta del POS non è presente nel file di configurazione");

                    if (ret.id <= 0)
                        throw new RsaException("L'id del terminale non è presente nel file di configurazione");
                }
            }
            return ret;
        }

        #endregion
    }
}
