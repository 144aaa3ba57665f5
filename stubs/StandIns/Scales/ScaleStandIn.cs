// Stand-in for the scales of cfg/bilance.json that are read over the network: the transpallet
// scale (TPWP) at remote_ip:remote_port, which answers "READ\r\n" with its weight frame, and the
// FacileWebApiService of another site (con_type API) whose GET /api/bilance/getpeso/{codice}
// gives that site's scale. A test puts a weight on the scale (Put, or
// POST /_standin/weight?kg=&status= on the API port).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using StandIns.Http;

namespace StandIns.Scales
{
    /// <summary>The weighing platform both servers read.</summary>
    public class Scale
    {
        /// <summary>Weight on the platform in kilograms.</summary>
        public double Kg { get; set; }
        /// <summary>ST stable, US unstable, OL overload, UL underload, TL not level, ZR zero zone, ER disconnected.</summary>
        public string Status { get; set; } = "ST";

        public void Put(double kg, string status = "ST")
        {
            Kg = kg;
            Status = status;
        }

        /// <summary>The TPWP frame: scale number, status, ",GS,", weight (8), ",", unit, CR LF.</summary>
        public string TpwpFrame() => "01" + Status + ",GS," + Kg.ToString("0.000", CultureInfo.InvariantCulture).PadLeft(8) + ",kg\r\n";
    }

    /// <summary>TCP server of the TPWP scale: each "READ" line gets the current frame.</summary>
    public class TpwpScaleStandIn : IDisposable
    {
        private readonly Scale _scale;
        private TcpListener _listener;
        private volatile bool _running;
        public int Port { get; }

        public TpwpScaleStandIn(int port, Scale scale)
        {
            Port = port;
            _scale = scale;
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            _running = true;
            new Thread(() =>
            {
                while (_running)
                {
                    TcpClient c;
                    try { c = _listener.AcceptTcpClient(); }
                    catch (Exception) { if (!_running) return; continue; }
                    Task.Run(() => Serve(c));
                }
            }) { IsBackground = true, Name = "tpwp" }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 30000;
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Trim().ToUpperInvariant() != "READ")
                            continue;
                        var frame = Encoding.ASCII.GetBytes(_scale.TpwpFrame());
                        stream.Write(frame, 0, frame.Length);
                        stream.Flush();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException)
                {
                }
            }
        }

        public void Stop()
        {
            _running = false;
            try { _listener?.Stop(); } catch (SocketException) { }
        }

        public void Dispose() => Stop();
    }

    /// <summary>The remote FacileWebApiService that owns scale codes: its getpeso answer.</summary>
    public class RemoteScaleApiStandIn : HttpStandIn
    {
        private readonly string _user;
        private readonly string _password;
        private readonly Dictionary<int, Scale> _scales;

        public RemoteScaleApiStandIn(int port, string user, string password, Dictionary<int, Scale> scales) : base("scale-api", port)
        {
            _user = user;
            _password = password;
            _scales = scales;
        }

        private static StandInResponse Rsa(int status, int error, string message) =>
            StandInResponse.Json(status, new JObject
            {
                ["type"] = 0, ["type_desc"] = "RSA EXCEPTION", ["error"] = error, ["message"] = message, ["stackTrace"] = "",
                ["alert_list"] = null, ["block_list"] = null, ["user_list"] = null,
            });

        protected override StandInResponse Handle(StandInRequest request)
        {
            var seg = request.Segments();
            if (request.Method == "POST" && seg.Length == 2 && seg[0] == "_standin" && seg[1] == "weight")
            {
                int code = request.Query.TryGetValue("codice", out var c) && int.TryParse(c, out int n) ? n : 1;
                if (!_scales.TryGetValue(code, out var scale)
                    || !request.Query.TryGetValue("kg", out var kg)
                    || !double.TryParse(kg, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                    return StandInResponse.Json(400, new { error = "codice of a scale and kg are required" });
                scale.Put(value, request.Query.TryGetValue("status", out var st) ? st : "ST");
                return StandInResponse.Json(200, new { codice = code, kg = value, status = scale.Status });
            }

            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _password));
            if (request.Header("Authorization") != expected)
                return StandInResponse.Json(401, new { Message = "Authorization has been denied for this request." });
            if (request.Method != "GET" || seg.Length != 4 || seg[0] != "api" || seg[1] != "bilance" || seg[2] != "getpeso" || !int.TryParse(seg[3], out int id))
                return StandInResponse.Json(404, new { Message = "No HTTP resource was found that matches the request URI." });
            if (!_scales.TryGetValue(id, out var s))
                return Rsa(500, 1112, "Record non trovato");
            if (s.Status != "ST")
                return Rsa(500, 1085, "Peso non valido (" + s.Status + ")");
            return StandInResponse.Json(200, new JObject
            {
                ["RecordsTotal"] = 1,
                ["Data"] = new JArray(new JObject { ["peso"] = s.Kg }),
            });
        }
    }
}
