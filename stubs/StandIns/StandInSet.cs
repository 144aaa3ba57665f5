// The stand-ins the receipt and payment routes call, built from the settings the service reads
// (cfg/*.json): each listens on the 127.0.0.1 port its setting names. Tests start them in their
// own process with StandInSet.Start(cfgDir); Program starts them for a service run by hand, with
// the other outside servers (SMS gateway, login register, SMTP, e-invoice hub and its FTP store),
// which the tests start themselves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using StandIns.DigitHub;
using StandIns.Dojo;
using StandIns.EftPos;
using StandIns.EnAudit;
using StandIns.Ftp;
using StandIns.Http;
using StandIns.Messaggi;
using StandIns.Nexi;
using StandIns.Paypal;
using StandIns.Satispay;
using StandIns.Scalapay;
using StandIns.Scales;
using StandIns.SmsGateway;
using StandIns.Smtp;
using StandIns.Sumup;

namespace StandIns
{
    public class StandInSet : IDisposable
    {
        /// <summary>Token and plant the EnAudit controller sends (they are written in its code).</summary>
        public const string EnAuditToken = "YOUR_ENAUDIT_API_TOKEN";
        public const string EnAuditPlant = "PLANT.00000000-0000-0000-0000-000000000000";
        /// <summary>Terminal of the Dojo account.</summary>
        public const string DojoTerminal = "T1000001";
        /// <summary>Port of the control server (POS and scales settings for tests run by hand).</summary>
        public const int ControlPort = 18100;
        /// <summary>Account of the company at the SMS gateway (dit_sms_server, dit_sms_password).</summary>
        public const string SmsLogin = "sms-user", SmsPassword = "sms-pwd";
        /// <summary>The hub's FTP store: port and the company's VAT number (dit_piva) its account is named by.</summary>
        public const int StorePort = 18133;
        public const string StoreVat = "01234567890";

        public NexiStandIn Nexi { get; private set; }
        public DojoStandIn Dojo { get; private set; }
        public SumupStandIn Sumup { get; private set; }
        public SatispayStandIn Satispay { get; private set; }
        public ScalapayStandIn Scalapay { get; private set; }
        public PaypalStandIn Paypal { get; private set; }
        public EnAuditStandIn EnAudit { get; private set; }
        public MessaggiStandIn Messaggi { get; private set; }
        public SmsGatewayServer Sms { get; private set; }
        public LoginServer.LoginServer Login { get; private set; }
        public SmtpServer Mail { get; private set; }
        public DigitHubServer Hub { get; private set; }
        public FtpServer Store { get; private set; }
        public List<EftPosStandIn> Pos { get; } = new List<EftPosStandIn>();
        public Dictionary<int, Scale> TpwpScales { get; } = new Dictionary<int, Scale>();
        public Dictionary<int, Scale> RemoteScales { get; } = new Dictionary<int, Scale>();
        public ControlStandIn Control { get; private set; }

        private readonly List<Action> _stops = new List<Action>();

        private static JToken Read(string dir, string file)
        {
            string path = Path.Combine(dir, file);
            return File.Exists(path) ? JToken.Parse(File.ReadAllText(path)) : null;
        }

        private static int PortOf(string url)
        {
            if (!url.Contains("://"))
                url = "https://" + url;
            return new Uri(url).Port;
        }

        private void Run(HttpStandIn s)
        {
            s.Start();
            _stops.Add(s.Stop);
        }

        /// <summary>Starts a stand-in for every setting file found in cfgDir.</summary>
        public static StandInSet Start(string cfgDir, bool control = false)
        {
            var set = new StandInSet();
            string here = AppDomain.CurrentDomain.BaseDirectory; // the program's folder (tests run from a shadow copy)

            var nexi = Read(cfgDir, "nexi.json");
            if (nexi != null)
                set.Run(set.Nexi = new NexiStandIn(PortOf((string)nexi["NexiUrl"]), (string)nexi["NexiApiToken"]));

            var dojo = Read(cfgDir, "dojo.json");
            if (dojo != null)
                set.Run(set.Dojo = new DojoStandIn(PortOf((string)dojo["DojoUrl"]), (string)dojo["DojoApiToken"], DojoTerminal));

            var sumup = Read(cfgDir, "sumup.json");
            if (sumup != null)
                set.Run(set.Sumup = new SumupStandIn(PortOf((string)sumup["SumupUrl"]), (string)sumup["SumupApiToken"], (string)sumup["SumupMerchantCode"]));

            var satispay = Read(cfgDir, "satispay.json");
            if (satispay != null)
            {
                var cert = new X509Certificate2(Path.Combine(here, "Satispay", "standin-cert.pfx"), "", X509KeyStorageFlags.Exportable);
                set.Run(set.Satispay = new SatispayStandIn(PortOf((string)satispay["SatispayUrl"]), cert, (string)satispay["SatispayKeyId"], (string)satispay["SatispayPrivateKey"]));
            }

            var scalapay = Read(cfgDir, "scalapay.json");
            if (scalapay != null)
                set.Run(set.Scalapay = new ScalapayStandIn(PortOf((string)scalapay["ScalapayUrl"]), (string)scalapay["ScalapayApiToken"]));

            var paypal = Read(cfgDir, "paypal.json");
            if (paypal != null)
                set.Run(set.Paypal = new PaypalStandIn(PortOf((string)paypal["PaypalUrl"]), (string)paypal["PaypalClientId"], (string)paypal["PaypalClientSecret"]));

            var enaudit = Read(cfgDir, "enaudit.json");
            if (enaudit != null)
                set.Run(set.EnAudit = new EnAuditStandIn(PortOf((string)enaudit["EnAuditUrl"]), EnAuditToken, EnAuditPlant));

            var eftpos = Read(cfgDir, "eftpos.json");
            foreach (var pos in (eftpos?["EftPos"] as JArray) ?? new JArray())
            {
                var p = new EftPosStandIn((int)pos["tcp_port"], (string)pos["terminal_id"]);
                p.Start();
                set._stops.Add(p.Stop);
                set.Pos.Add(p);
            }

            var bilance = Read(cfgDir, "bilance.json") as JArray;
            var apis = new Dictionary<int, (string user, string password)>();
            foreach (var bil in bilance ?? new JArray())
            {
                int con = (int)bil["con_type"], type = (int)bil["bil_type"], port = (int?)bil["remote_port"] ?? 0;
                if (con == 0 && type == 4 && port > 0 && !set.TpwpScales.ContainsKey(port))
                {
                    var scale = new Scale();
                    var tpwp = new TpwpScaleStandIn(port, scale);
                    tpwp.Start();
                    set._stops.Add(tpwp.Stop);
                    set.TpwpScales[port] = scale;
                }
                if (con == 2 && port > 0)
                {
                    apis[port] = ((string)bil["remote_user"], (string)bil["remote_password"]);
                    set.RemoteScales[(int)bil["remote_codice"]] = new Scale();
                }
            }
            foreach (var api in apis)
                set.Run(new RemoteScaleApiStandIn(api.Key, api.Value.user, api.Value.password, set.RemoteScales));

            var startup = Read(cfgDir, "startup.json");
            if (!string.IsNullOrEmpty((string)startup?["MessaggiUrl"]))
                set.Run(set.Messaggi = new MessaggiStandIn(PortOf((string)startup["MessaggiUrl"]), (string)startup["MessaggiAuth"]));

            if (control)
            {
                set.Run(set.Control = new ControlStandIn(ControlPort, set));
                // The hub and the login register start refusing (no credit, no licence); only a
                // test's own call changes that. The store's password is the hub's.
                set.Sms = new SmsGatewayServer(PortOf((string)startup["SmsUrl"]), SmsLogin, SmsPassword);
                set.Login = new LoginServer.LoginServer(PortOf((string)startup["LoginUrl"]));
                set.Mail = new SmtpServer((int)startup["SmtpPort"], (string)startup["SmtpUser"], (string)startup["SmtpPassword"]);
                set.Hub = new DigitHubServer(PortOf((string)Read(cfgDir, "digithub.json")["Url"])) { Password = Guid.NewGuid().ToString("N") };
                set.Store = new FtpServer(StorePort, StoreVat + "@conservazione-test.example", set.Hub.Password, "/INPUT/SENDER");
                set.Run(set.Sms.Start, set.Sms.Dispose);
                set.Run(set.Login.Start, set.Login.Dispose);
                set.Run(set.Mail.Start, set.Mail.Dispose);
                set.Run(set.Hub.Start, set.Hub.Dispose);
                set.Run(set.Store.Start, set.Store.Dispose);
            }
            return set;
        }

        private void Run(Action start, Action stop)
        {
            start();
            _stops.Add(stop);
        }

        public void Dispose()
        {
            foreach (var stop in _stops)
                stop();
        }
    }

    /// <summary>
    /// Control server for a run by hand: POST /_standin/eftpos/approve?on=true|false (cards
    /// accepted or refused by every POS) and POST /_standin/tpwp/{port}?kg=&amp;status= (weight on a
    /// transpallet scale). The payment stand-ins take their own /_standin calls.
    /// </summary>
    public class ControlStandIn : HttpStandIn
    {
        private readonly StandInSet _set;

        public ControlStandIn(int port, StandInSet set) : base("control", port)
        {
            _set = set;
        }

        protected override StandInResponse Handle(StandInRequest request)
        {
            var seg = request.Segments();
            if (request.Method == "POST" && seg.Length == 3 && seg[0] == "_standin" && seg[1] == "eftpos" && seg[2] == "approve")
            {
                bool on = !request.Query.TryGetValue("on", out var v) || v != "false";
                foreach (var p in _set.Pos)
                    p.Approve = on;
                return StandInResponse.Json(200, new { approve = on });
            }
            if (request.Method == "POST" && seg.Length == 3 && seg[0] == "_standin" && seg[1] == "tpwp"
                && int.TryParse(seg[2], out int port) && _set.TpwpScales.TryGetValue(port, out var scale)
                && request.Query.TryGetValue("kg", out var kg)
                && double.TryParse(kg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double value))
            {
                scale.Put(value, request.Query.TryGetValue("status", out var st) ? st : "ST");
                return StandInResponse.Json(200, new { port, kg = value, status = scale.Status });
            }
            return StandInResponse.Json(404, new { error = "unknown control " + request.Method + " " + request.Path });
        }
    }
}
