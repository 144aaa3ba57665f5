/*
 * Serves scale configuration and live weight readings over HTTP. Get returns the scale list from
 * cfg\bilance.json beside the executing assembly. GetPeso rereads that file on every call and
 * walks it in file order to the entry whose codice matches the id. It then reads one weight from a
 * serial port, a TCP socket or a remote HTTP endpoint, chosen by the entry's connection and scale
 * type. A local reading comes back as a FacileJson<Weight> holding one Weight, while the API
 * branch returns the remote body as deserialized. Both actions turn failures into HTTP error
 * responses in the same way.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.ViewModel;
using Newtonsoft.Json;
using Serilog;
using Syncfusion.Pdf.Graphics;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Allows cross-origin calls from any origin, with any header and method, so browser pages
    /// served from another host can call these actions.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class BilanceController : RsaApiController
    {
        /// <summary>
        /// Returns the whole scale list with RecordsTotal set to its count. The file is read on
        /// each request, so edits to it take effect without a restart. If the file holds JSON null,
        /// Data stays null and RecordsTotal is not set. A missing file or malformed JSON surfaces
        /// through the generic catch below as a 500.
        /// </summary>
        [HttpGet]
        public FacileJson<Bilance> Get()
        {
            try
            {
                FacileJson<Bilance> ret = new FacileJson<Bilance>();
                // The config folder comes from the assembly location, not from the process working
                // directory. GetDirectoryName returns null when that location is a root directory,
                // and that case is raised as an RsaException and so becomes a 500.
                string directory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (directory == null)
                    throw new RsaException(RsaException.InvalidPathMsg, RsaException.InvalidPortErr);
                // The path is joined with a backslash, so it relies on Windows path separators.
                // The using block closes the file before the method returns.
                using (StreamReader sReader = new StreamReader(directory + "\\cfg\\bilance.json"))
                {
                    string jsonTxt = sReader.ReadToEnd();
                    // The file must hold a JSON array of Bilance objects; JSON null or empty text
                    // gives a null list, which the check below leaves as Data = null.
                    ret.Data = JsonConvert.DeserializeObject<List<Bilance>>(jsonTxt);
                    if (ret.Data != null)
                    {
                        ret.RecordsTotal = ret.Data.Count;
                    }
                }

                return ret;
            }
            catch (RsaException ex)
            {
                // Domain errors keep their own error code and stack trace, taken from the
                // RsaException accessors rather than from the base Exception members.
                RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message,
                    ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (OdbcException obcex)
            {
                // An OdbcException carries a list of driver errors; only the first one's native
                // code is reported, and 0 is used when the list is empty.
                int errorNumber = 0;
                if (obcex.Errors.Count > 0)
                {
                    errorNumber = obcex.Errors[0].NativeError;
                }
                RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorNumber, obcex.Message,
                    obcex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (HttpResponseException resex)
            {
                // An HttpResponseException already holds a finished HTTP response, so it is only
                // logged and rethrown with a bare throw. This keeps its status and stack trace,
                // and it is not wrapped into a 500 by the catch-all that follows.
                Log.Error("Generata HttpResponseException non gestita : " + resex.GetType().FullName + ": " +
                          resex.Message + "\n" + resex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Anything else, such as a missing config file or unparsable JSON, becomes a 500
                // with error number 0 and the exception's own message.
                RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message,
                    ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
        }

        /// <summary>
        /// Returns one live reading from the scale whose codice equals id. Entries are taken in
        /// file order. A matching entry either returns or throws, unless its connection or scale
        /// type is not handled here; then the loop moves on and a later entry with the same codice
        /// can still be used. When nothing returns, NotFound is raised, which like every
        /// RsaException ends as a 500. Each reading opens and closes its own port or socket.
        /// </summary>
        [HttpGet]
        public FacileJson<Weight> GetPeso(int id)
        {
            try
            {
                FacileJson<Weight> ret = new FacileJson<Weight>();
                string directory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (directory == null)
                    throw new RsaException(RsaException.InvalidPathMsg, RsaException.InvalidPortErr);

                List<Bilance> bilance;
                using (StreamReader sReader = new StreamReader(directory + "\\cfg\\bilance.json"))
                {
                    string jsonTxt = sReader.ReadToEnd();
                    bilance = JsonConvert.DeserializeObject<List<Bilance>>(jsonTxt);
                }

                // A null or empty list fails with NotFound before any port or socket is opened.
                if (bilance == null || bilance.Count == 0)
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                {
                    foreach (var bil in bilance)
                    {
                        // The route id is compared as an int with each entry's codice;
                        // non-matching entries are skipped without any I/O.
                        if (bil.codice == id)
                        {
                            // COM entries are split further by bil_type. TPWP is grouped under COM
                            // here, although its branch talks over a TCP socket rather than a
                            // serial port.
                            if (bil.con_type == WieightConType.COM)
                            {
                                // DIBAL scales are polled: a fixed 10-byte request is written,
                                // then one CRLF-terminated reply is read back.
                                if (bil.bil_type == WieightType.DIBAL)
                                {
                                    byte[] data = new byte[10];
                                    // The port name is built from the configured number, e.g.
                                    // com_port 3 gives COM3.
                                    SerialPort port = new SerialPort($"COM{bil.com_port}", 9600, Parity.None, 8, StopBits.One);
                                    port.Handshake = Handshake.None;
                                    // The timeouts are set after Open. The port is closed once the
                                    // exchange below ends, whether it succeeds or throws.
                                    port.Open();
                                    // The 250 ms limit applies to the write and to the read below;
                                    // a slower reply raises TimeoutException, which ends as a
                                    // generic 500.
                                    port.ReadTimeout = 250;
                                    port.WriteTimeout = 250;
                                    //Set req packet
                                    data[0] = 0x39; //HeadLsb
                                    data[1] = 0x38; //HeadMsb
                                    data[2] = 0x30; //Command
                                    data[3] = 0x30; //Argument0
                                    data[4] = 0x31; //Argument1
                                    data[5] = 0x30; //Argument2
                                    data[6] = 0x30; //Argument3
                                    //CRC
                                    for (int i = 0; i < 7; i++)
                                    {
                                        // data[7] starts at 0 from the array allocation, so after
                                        // the loop it holds the XOR of bytes 0 to 6. For example,
                                        // bytes 0x01, 0x03 and 0x04 would give 0x06. Changing any
                                        // request byte changes this checksum automatically.
                                        data[7] ^= data[i];
                                    }
                                    data[8] = 0x0D; //TailLsb
                                    data[9] = 0x0A; //TailMsb
                                    //Send
                                    string value;
                                    try
                                    {
                                        port.Write(data,0,10); 
                                        // ReadTo returns the text before the CRLF and drops the
                                        // CRLF itself, so the length check below counts only
                                        // payload characters. Bytes are decoded with the port's
                                        // Encoding, which is ASCII unless changed.
                                        value = port.ReadTo("\r\n");
                                    }
                                    finally
                                    {
                                        port.Close();
                                    }
                                    // A usable reply is exactly 16 characters; any other length
                                    // ends as InvalidWeight, and so does a 16-character reply with
                                    // the wrong header.
                                    if (value.Length == 16)
                                    {
                                        string head = value.Substring(0, 3);

                                        // The first three characters must be "999" for the reply
                                        // to be accepted as a weight.
                                        if (string.Compare(head, "999", StringComparison.CurrentCulture) == 0)
                                        {
                                            Weight peso = new Weight();
                                            head = value.Substring(3, 5);
                                            // Five characters from index 3 are parsed with the
                                            // invariant culture and divided by 1000, e.g. "01250"
                                            // gives 1250 / 1000.0 = 1.25. A non-numeric slice
                                            // throws FormatException and ends as a generic 500.
                                            peso.peso = double.Parse(head, CultureInfo.InvariantCulture) / 1000.0;

                                            // Data is created on demand, so this response carries
                                            // exactly one Weight.
                                            if (ret.Data == null)
                                            {
                                                ret.Data = new List<Weight>();
                                            }

                                            ret.Data.Add(peso);
                                            ret.RecordsTotal += 1;
                                            return ret;
                                        }

                                        throw new RsaException(RsaException.InvalidWeightMsg,
                                            RsaException.InvalidWeightErr);
                                    }

                                    throw new RsaException(RsaException.InvalidWeightMsg,
                                        RsaException.InvalidWeightErr);
                                }

                                // NONIS scales are polled with the text command READ, and the code
                                // waits up to 2000 ms for one reply line.
                                if (bil.bil_type == WieightType.NONIS)
                                {
                                    SerialPort port =
                                        new SerialPort($"COM{bil.com_port}", 9600, Parity.None, 8, StopBits.One) {
                                            Handshake = Handshake.None
                                        };
                                    port.Open();
                                    port.ReadTimeout = 2000;
                                    string value;
                                    try
                                    {
                                        port.Write("READ\r\n");
                                        // ReadLine stops at the port's NewLine, which is "\n"
                                        // unless changed. A carriage return sent before it stays
                                        // at the end of value and counts toward the length.
                                        value = port.ReadLine();
                                    }
                                    finally
                                    {
                                        port.Close();
                                    }
                                    // Replies shorter than 17 characters fail with the raw reply
                                    // and its length appended, tagged (2). Long enough replies
                                    // with an unknown status are tagged (1). The tag shows which
                                    // check rejected the reply.
                                    if (value.Length >= 17)
                                    {
                                        // The first two characters carry the scale status. Going
                                        // by the messages, US means unstable, OL over range, UL
                                        // under range and TL not level. Only ST yields a weight;
                                        // the others throw InvalidWeight with an explanation for
                                        // the user.
                                        if (value.StartsWith("US"))
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg + 
                                                                   "\nPeso Instabile!\n\n" +
                                                                   "Far stabilizzare il peso prima dell'acquisizione!",
                                                RsaException.InvalidWeightErr);
                                        }
                                        if (value.StartsWith("OL"))
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg + 
                                                                   "\nSovrappeso\n\nPeso fuori dal range consentito!"
                                                , RsaException.InvalidWeightErr);
                                        }
                                        if (value.StartsWith("UL"))
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg + 
                                                                   "\nSottopeso\n\nPeso fuori dal range consentito!"
                                                , RsaException.InvalidWeightErr);
                                        }
                                        if (value.StartsWith("TL"))
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg + 
                                                                   "\nBilancia non livellata!"
                                                , RsaException.InvalidWeightErr);
                                        }
                                        if (value.StartsWith("ST"))
                                        {
                                            Weight peso=new Weight();
                                            // In a stable reply, eight characters from index 6
                                            // hold the number and two from index 15 hold the unit.
                                            // For example, "  1250.0" with "g " parses to 1250.0,
                                            // and the G case below turns it into 1.25. Leading
                                            // spaces or a sign in the number are accepted by
                                            // double.Parse.
                                            string head = value.Substring(6, 8);
                                            string tail = value.Substring(15, 2);
                                            peso.peso = double.Parse(head, CultureInfo.InvariantCulture);
                                            // The unit letter rescales the number: G divides by
                                            // 1000, T multiplies by 1000, and L multiplies by
                                            // 0.453592, the pound-to-kilogram factor. Any other
                                            // letter, such as K, leaves it unchanged, so g, kg, t
                                            // and lb readings all end in kilograms. For example,
                                            // 2.0 with lb gives 0.907184.
                                            switch (UnitLetter(tail))
                                            {
                                                case "G":
                                                    peso.peso /= 1000.0;
                                                    break;
                                                case "T":
                                                    peso.peso *= 1000.0;
                                                    break;
                                                case "L":
                                                    peso.peso *= 0.453592;
                                                    break;
                                            }

                                            if (ret.Data == null)
                                            {
                                                ret.Data = new List<Weight>();
                                            }

                                            ret.Data.Add(peso);
                                            ret.RecordsTotal += 1;
                                            return ret;
                                        }

                                        throw new RsaException(
                                            RsaException.InvalidWeightMsg + $"Lunghezza (1): {value.Length} - {value}",
                                            RsaException.InvalidWeightErr);
                                    }

                                    throw new RsaException(
                                        RsaException.InvalidWeightMsg + $"Lunghezza (2): {value.Length} - {value}",
                                        RsaException.InvalidWeightErr);
                                }

                                // WUNDER scales get no request. The code only listens up to 2000
                                // ms for the next CRLF-terminated line the scale sends on its own,
                                // so a silent scale ends in a timeout and a generic 500.
                                if (bil.bil_type == WieightType.WUNDER)
                                {
                                    SerialPort port =
                                        new SerialPort($"COM{bil.com_port}", 9600, Parity.None, 8, StopBits.One) {
                                            Handshake = Handshake.None
                                        };
                                    port.Open();
                                    port.ReadTimeout = 2000;
                                    string value;
                                    try
                                    {
                                        value = port.ReadTo("\r\n");
                                    }
                                    finally
                                    {
                                        port.Close();
                                    }
                                    // The reply must be exactly 16 characters once ReadTo has
                                    // stripped the CRLF. Status codes are checked in the same way
                                    // as for NONIS.
                                    if (value.Length == 16)
                                    {
                                        if (value.StartsWith("US"))
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg + 
                                                                   "\nPeso Instabile!\n\n" +
                                                                   "Far stabilizzare il peso prima dell'acquisizione!"
                                                , RsaException.InvalidWeightErr);
                                        }
                                        if (value.StartsWith("OL"))
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg + 
                                                                   "\nSovrappeso\n\nPeso fuori dal range consentito!"
                                                , RsaException.InvalidWeightErr);
                                        }
                                        if (value.StartsWith("UL"))
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg + 
                                                                   "\nSottopeso\n\nPeso fuori dal range consentito!"
                                                , RsaException.InvalidWeightErr);
                                        }
                                        if (value.StartsWith("TL"))
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg + 
                                                                   "\nBilancia non livellata!"
                                                , RsaException.InvalidWeightErr);
                                        }
                                        if (value.StartsWith("ST"))
                                        {
                                            Weight peso=new Weight();
                                            // Offsets are one less than in the NONIS layout: the
                                            // number starts at index 5 and the unit at index 14,
                                            // which ends exactly at the 16th character.
                                            string head = value.Substring(5, 8);
                                            string tail = value.Substring(14, 2);
                                            peso.peso = double.Parse(head, CultureInfo.InvariantCulture);
                                            switch (UnitLetter(tail))
                                            {
                                                case "G":
                                                    peso.peso /= 1000.0;
                                                    break;
                                                case "T":
                                                    peso.peso *= 1000.0;
                                                    break;
                                                case "L":
                                                    peso.peso *= 0.453592;
                                                    break;
                                            }

                                            if (ret.Data == null)
                                            {
                                                ret.Data = new List<Weight>();
                                            }

                                            ret.Data.Add(peso);
                                            ret.RecordsTotal += 1;
                                            return ret;
                                        }

                                        // A 16-character line with an unhandled status and a line
                                        // of any other length both fail with InvalidWeight,
                                        // without the raw reply in the message.
                                        throw new RsaException(RsaException.InvalidWeightMsg,
                                            RsaException.InvalidWeightErr);
                                    }

                                    throw new RsaException(RsaException.InvalidWeightMsg,
                                        RsaException.InvalidWeightErr);
                                }

                                // TPWP scales are reached through Chilkat sockets, so the Chilkat
                                // bundle is unlocked first with the code from DbUtils. This unlock
                                // runs on every request.
                                if (bil.bil_type == WieightType.TPWP)
                                {
                                    Chilkat.Global global = new Chilkat.Global();
                                    bool success = global.UnlockBundle(DbUtils.GetChilkatUnlock());
                                    if (!success)
                                    {
                                        // Unlike the API branch, an unlock failure here goes
                                        // through CreateHttpResponseException with status Conflict
                                        // instead of being raised as an RsaException.
                                        throw CreateHttpResponseException(HttpStatusCode.Conflict,
                                            "Chilkat Unlock Code Invalid");
                                    }

                                    // In the Connect call, false turns TLS off and 20000 is the
                                    // connect timeout in milliseconds. A failed connect is
                                    // reported as InvalidWeight.
                                    Chilkat.Socket socket=new Chilkat.Socket();
                                    // The weight is read over the network from the configured
                                    // address and port, bil.remote_ip and bil.remote_port.
                                    success=socket.Connect(bil.remote_ip,bil.remote_port,false,20000);
                                    if (!success)
                                    {
                                        throw new RsaException(RsaException.InvalidWeightMsg,
                                            RsaException.InvalidWeightErr);
                                    }

                                    // Sends and receives give up after 10000 ms without activity.
                                    socket.MaxReadIdleMs = 10000;
                                    socket.MaxSendIdleMs = 10000;
                                    success = socket.SendString("READ\r\n");
                                    if (!success)
                                    {
                                        throw new RsaException(RsaException.InvalidWeightMsg,
                                            RsaException.InvalidWeightErr);
                                    }

                                    // Only one ReceiveString call is made, so the checks below see
                                    // just the text returned by that single call.
                                    string value = socket.ReceiveString();
                                    
                                    // ReceiveString returns text rather than a success flag, so
                                    // failure is read from LastMethodSuccess.
                                    if (!socket.LastMethodSuccess)
                                    {
                                        throw new RsaException(RsaException.InvalidWeightMsg,
                                            RsaException.InvalidWeightErr);
                                    }

                                    socket.Close(20000);

                                    // The raw reply is logged before parsing, so a rejected
                                    // reading can be matched to what the scale actually sent.
                                    Log.Information("Transpallet Response : "+value);
                                    
                                    // Only reply lengths 19 and 21 are accepted. The status sits
                                    // at indexes 2 and 3, not at the start, and the weight and
                                    // unit offsets are the same for both lengths.
                                    if (value.Length==19 || value.Length==21)
                                    {
                                        //Stato senza unità di misura
                                        string code = value.Substring(2, 2);
                                        // Besides the statuses shared with the serial scales, ER
                                        // (remote scale disconnected) and ZR (zero zone) are also
                                        // rejected, as their messages state.
                                        if (string.Compare(code, "ER", StringComparison.CurrentCulture) == 0)
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg+"\nRemote scale selected and remote scale disconnected.",RsaException.InvalidWeightErr);
                                        }

                                        if (string.Compare(code, "TL", StringComparison.CurrentCulture) == 0)
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg+"\nBilancia non livellata!",RsaException.InvalidWeightErr);
                                        }
                                        if (string.Compare(code, "OL", StringComparison.CurrentCulture) == 0)
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg+"\nSovrappeso\n\nPeso fuori dal range consentito!",RsaException.InvalidWeightErr);
                                        }
                                        if (string.Compare(code, "UL", StringComparison.CurrentCulture) == 0)
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg+"\nSottopeso\n\nPeso fuori dal range consentito!",RsaException.InvalidWeightErr);
                                        }
                                        if (string.Compare(code, "US", StringComparison.CurrentCulture) == 0)
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg+"\nPeso Instabile!\n\nFar stabilizzare il peso prima dell'acquisizione!",RsaException.InvalidWeightErr);
                                        }
                                        if (string.Compare(code, "ZR", StringComparison.CurrentCulture) == 0)
                                        {
                                            throw new RsaException(RsaException.InvalidWeightMsg+"\nZero zone.",RsaException.InvalidWeightErr);
                                        }
                                        if (string.Compare(code, "ST", StringComparison.CurrentCulture) == 0)
                                        {
                                            Weight peso=new Weight();
                                            // The number is eight characters from index 8 and the
                                            // unit is two from index 17. For example, "  12.500"
                                            // with "KG" parses to 12.5 and stays unchanged,
                                            // because K matches no case.
                                            string head = value.Substring(8, 8);
                                            string tail = value.Substring(17, 2).ToUpper();
                                            peso.peso = double.Parse(head, CultureInfo.InvariantCulture);
                                            switch (UnitLetter(tail))
                                            {
                                                case "G":
                                                    peso.peso /= 1000.0;
                                                    break;
                                                case "T":
                                                    peso.peso *= 1000.0;
                                                    break;
                                                case "L":
                                                    peso.peso *= 0.453592;
                                                    break;
                                            }

                                            if (ret.Data == null)
                                            {
                                                ret.Data = new List<Weight>();
                                            }

                                            ret.Data.Add(peso);
                                            ret.RecordsTotal += 1;
                                            return ret;
                                        }

                                        throw new RsaException(RsaException.InvalidWeightMsg,
                                            RsaException.InvalidWeightErr);
                                    }

                                    // Lengths other than 19 or 21 end here without the reply text;
                                    // the log line above is then the only record of what arrived.
                                    throw new RsaException(RsaException.InvalidWeightMsg,
                                        RsaException.InvalidWeightErr);
                                }
                            }

                            // API entries forward the request to another HTTP service instead of
                            // reading hardware. The remote side is addressed by remote_ip,
                            // remote_port and its own code remote_codice, not by id.
                            if (bil.con_type == WieightConType.API)
                            {
                                Chilkat.Global global = new Chilkat.Global();
                                // An unlock failure here becomes an RsaException, so it reaches
                                // the client as a 500 with the Chilkat error code.
                                bool success = global.UnlockBundle(DbUtils.GetChilkatUnlock());
                                if (!success)
                                {
                                    throw new RsaException(RsaException.ChilkatInvalidMsg,
                                        RsaException.ChilkatInvalidErr);
                                }

                                // remote_user and remote_password are sent with HTTP Basic
                                // authentication; the URL below uses plain http.
                                Chilkat.Http http = new Chilkat.Http();
                                http.Login = bil.remote_user;
                                http.Password = bil.remote_password;
                                http.BasicAuth = true;
                                // remote_codice is placed as the last path segment, so the remote
                                // service looks up its own scale by that code.
                                string response =
                                    http.QuickGetStr($"http://{bil.remote_ip}:{bil.remote_port}/api/bilance/getpeso/{bil.remote_codice}");
                                // LastErrorText is appended to the message so the cause of a
                                // failed request reaches the caller.
                                if (!http.LastMethodSuccess)
                                {
                                    throw new RsaException(RsaException.InvalidWeightMsg+" "+http.LastErrorText,RsaException.InvalidWeightErr);
                                }

                                // The body is returned as deserialized, with no local check of its
                                // contents. It must therefore match the FacileJson<Weight> shape,
                                // and the remote RecordsTotal is passed through unchanged.
                                return JsonConvert.DeserializeObject<FacileJson<Weight>>(response);
                            }
                        }
                    }

                    // Reached when no entry has codice equal to id, or when every matching entry
                    // has an unhandled connection or scale type.
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                }
            }
            catch (RsaException ex)
            {
                // Errors are mapped to responses exactly as in Get.
                RsaResponse res = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message,
                    ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (OdbcException obcex)
            {
                int errorNumber = 0;
                if (obcex.Errors.Count > 0)
                {
                    errorNumber = obcex.Errors[0].NativeError;
                }
                RsaResponse res = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errorNumber, obcex.Message,
                    obcex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
            catch (HttpResponseException resex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + resex.GetType().FullName + ": " +
                          resex.Message + "\n" + resex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Serial timeouts, failures to open a port and number parse failures all end here
                // as a 500 with error number 0.
                RsaResponse res = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message,
                    ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, res);
            }
        }

        /// <summary>
        /// Reduces a two-character unit field to one upper-case letter. Spaces are trimmed first,
        /// so " g" and "g " both give "G", and "kg" gives "K". The invariant culture keeps the
        /// letter the same under any server locale. An all-blank field gives an empty string, which
        /// matches no case in the callers and leaves the weight unscaled.
        /// </summary>
        private static string UnitLetter(string tail)
        {
            string unit = tail.Trim().ToUpperInvariant();
            return unit.Length > 0 ? unit.Substring(0, 1) : unit;
        }
    }
}
