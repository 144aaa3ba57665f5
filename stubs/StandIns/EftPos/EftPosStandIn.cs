// Stand-in for the POS terminal (HYPERCOM T3500, ECHOS protocol over TCP) of cfg/eftpos.json
// (ip_address:tcp_port, terminal_id): frames STX payload ETX LRC, each answered by ACK (06 03 7A)
// and by the terminal's result and receipt frames, the receipt lines one at a time, each after the
// caller's ACK. The terminal keeps its transactions, pre-authorisations and totals. A card is
// refused unless a test lets the next cards through (Approve = true, or
// POST /_standin/eftpos/approve on the control server).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns.EftPos
{
    /// <summary>
    /// Start runs a background thread that accepts each loopback connection and serves it on its
    /// own task. Serve reads one STX…ETX frame and its LRC at a time and skips stray ACKs. It
    /// answers NAK when the LRC is wrong, when the payload is shorter than 10 characters, or when
    /// the payload does not begin with the 8-character terminal id. A valid frame goes to Process
    /// under a lock on the instance, with the two characters after the id as the command and the
    /// rest as its data. All commands share the STAN counter, the transaction list, the last
    /// transaction and receipt, and the running total, which the daily close clears.
    /// </summary>
    public class EftPosStandIn : IDisposable
    {
        private const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15, ESC = 0x1B;

        private class Tx
        {
            public string Kind;          // H payment, P pre-authorisation, S reversal, c pre-auth close, X increase
            public string Stan;
            public string Pan;
            public long Cents;
            public DateTime Time;
            public string PreauthCode;
            public bool Reversed;
            public bool Closed;
            public List<string> Receipt = new List<string>();
        }

        private readonly string _terminalId;
        private TcpListener _listener;
        private volatile bool _running;
        private readonly List<Tx> _done = new List<Tx>();
        private Tx _last;
        private List<string> _lastReceipt;
        private int _stan = 0;
        private long _total;

        public int Port { get; }

        /// <summary>True: the next cards presented are accepted (a test's own setting).</summary>
        public bool Approve { get; set; }

        /// <summary>Print on the ECR, as the last 0E command set it.</summary>
        public bool PrintEcr { get; private set; }

        /// <summary>Terminal state digit sent by the status command: '2' operational.</summary>
        public char State { get; set; } = '2';

        /// <summary>Pause between the ACK and the answer, as a terminal takes to process.</summary>
        public int ProcessingMs { get; set; } = 150;

        public EftPosStandIn(int port, string terminalId)
        {
            if (terminalId == null || terminalId.Length != 8)
                throw new ArgumentException("the terminal id has 8 characters", nameof(terminalId));
            Port = port;
            _terminalId = terminalId;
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
            }) { IsBackground = true, Name = "eftpos" }.Start();
        }

        public void Stop()
        {
            _running = false;
            try { _listener?.Stop(); } catch (SocketException) { }
        }

        public void Dispose() => Stop();

        public static byte Lrc(byte[] bytes, int count)
        {
            byte lrc = 0x7f;
            for (int i = 0; i < count; i++)
                lrc ^= bytes[i];
            return lrc;
        }

        public static byte[] Frame(string payload)
        {
            var p = Encoding.ASCII.GetBytes(payload);
            var f = new byte[p.Length + 3];
            f[0] = STX;
            Buffer.BlockCopy(p, 0, f, 1, p.Length);
            f[p.Length + 1] = ETX;
            f[p.Length + 2] = Lrc(f, p.Length + 2);
            return f;
        }

        private static readonly byte[] AckFrame = { ACK, ETX, 0x7A };
        private static readonly byte[] NakFrame = { NAK, ETX, 0x7f ^ NAK ^ ETX };

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 30000;
                    var stream = client.GetStream();
                    while (true)
                    {
                        int b = stream.ReadByte();
                        if (b < 0) return;
                        if (b == ACK) { stream.ReadByte(); stream.ReadByte(); continue; }
                        if (b != STX) continue;
                        var frame = new List<byte> { STX };
                        while ((b = stream.ReadByte()) >= 0 && b != ETX)
                            frame.Add((byte)b);
                        if (b < 0) return;
                        frame.Add(ETX);
                        int lrc = stream.ReadByte();
                        if (lrc < 0) return;
                        var bytes = frame.ToArray();
                        string payload = Encoding.ASCII.GetString(bytes, 1, bytes.Length - 2);
                        if (lrc != Lrc(bytes, bytes.Length) || payload.Length < 10 || payload.Substring(0, 8) != _terminalId)
                        {
                            stream.Write(NakFrame, 0, NakFrame.Length);
                            continue;
                        }
                        lock (this)
                            Process(stream, payload.Substring(8, 2), payload.Substring(10));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                }
            }
        }

        private void Send(NetworkStream s, byte[] data)
        {
            s.Write(data, 0, data.Length);
            s.Flush();
        }

        private void Answer(NetworkStream s, string payload)
        {
            Thread.Sleep(ProcessingMs);
            Send(s, Frame(payload));
        }

        private bool WaitAck(NetworkStream s)
        {
            int b = s.ReadByte();
            if (b != ACK) return false;
            s.ReadByte();
            s.ReadByte();
            return true;
        }

        private string Head(string op) => _terminalId + op;

        private static string Fixed(string text, int width) => (text ?? "").Length >= width ? text.Substring(0, width) : text.PadRight(width);

        private static string Amount(long cents) => (cents / 100).ToString(CultureInfo.InvariantCulture) + "," + (Math.Abs(cents) % 100).ToString("D2");

        private string Refused(string op, string message) => Head(op) + "01" + Fixed(message, 24);

        /// <summary>Result layout shared by the outcome frames: PAN 13-31, auth 32-37, date 41-47,
        /// pre-auth code 49-57, STAN 60-65, amount 75-82.</summary>
        private string Outcome(string op, Tx tx, string code = "00")
        {
            var sb = new StringBuilder(Head(op) + code);                // 1..12 (STX is byte 0)
            sb.Append(Fixed(tx.Pan, 19));                               // 13..31
            sb.Append(((tx.Stan.GetHashCode() & 0x7fffffff) % 1000000).ToString("D6")); // 32..37 auth code
            sb.Append("EUR");                                           // 38..40
            sb.Append(tx.Time.DayOfYear.ToString("D3") + tx.Time.ToString("HHmm")); // 41..47
            sb.Append('0');                                             // 48
            sb.Append(Fixed(tx.PreauthCode ?? "000000000", 9));         // 49..57
            sb.Append("00");                                            // 58..59
            sb.Append(tx.Stan);                                         // 60..65
            sb.Append(Fixed("00000001", 9));                            // 66..74 acquirer
            sb.Append(tx.Cents.ToString("D8"));                         // 75..82
            return sb.ToString();
        }

        private void SendReceipt(NetworkStream s, List<string> lines)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                bool last = i == lines.Count - 1;
                string text = lines[i] + (last ? "}}}" + (char)ESC : "}");
                Send(s, Frame(Head("0L") + text));
                if (!last && !WaitAck(s))
                    return;
            }
        }

        private List<string> ReceiptOf(string title, Tx tx, string outcome)
        {
            var lines = new List<string>
            {
                "POS STAND-IN",
                "TERMINALE " + _terminalId,
                title,
                tx.Time.ToString("dd/MM/yy HH:mm", CultureInfo.InvariantCulture),
                "PAN " + tx.Pan.Trim(),
                "STAN " + tx.Stan,
            };
            if (tx.PreauthCode != null)
                lines.Add("PREAUT. " + tx.PreauthCode);
            lines.Add("IMPORTO EUR " + Amount(tx.Cents));
            lines.Add(outcome);
            return lines;
        }

        private Tx NewTx(string kind, long cents)
        {
            _stan = _stan % 999999 + 1;
            return new Tx { Kind = kind, Stan = _stan.ToString("D6"), Pan = "************" + (4000 + _stan % 6000).ToString("D4"), Cents = cents, Time = DateTime.Now };
        }

        private static long ParseCents(string digits) => long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out long v) ? v : -1;

        private void Process(NetworkStream s, string op, string data)
        {
            switch (op)
            {
                case "0s": // status
                    Send(s, AckFrame);
                    Answer(s, Head(op) + Fixed("ECHOS STAND-IN 1.00", 20) + State);
                    return;

                case "0E": // print on ECR on/off
                    PrintEcr = data.StartsWith("1");
                    Send(s, AckFrame);
                    return;

                case "0R": // reprint request (print on ECR)
                    Send(s, AckFrame);
                    return;

                case "0P": // payment
                case "0X": // payment, extended answer
                case "0p": // pre-authorisation
                {
                    Send(s, AckFrame);
                    // cassa(8) gt(1) "00" card(1) type(n) amount(8) text(128) "00000000"
                    if (data.Length < 8 + 1 + 2 + 1 + 1 + 8 + 128 + 8)
                    {
                        Answer(s, Refused(op, "MESSAGGIO ERRATO"));
                        return;
                    }
                    long cents = ParseCents(data.Substring(data.Length - 8 - 128 - 8, 8));
                    if (cents <= 0)
                    {
                        Answer(s, Refused(op, "IMPORTO NON VALIDO"));
                        return;
                    }
                    if (!Approve)
                    {
                        Answer(s, Refused(op, "TRANSAZIONE RIFIUTATA"));
                        return;
                    }
                    var tx = NewTx(op == "0p" ? "P" : "H", cents);
                    if (op == "0p")
                        tx.PreauthCode = (100000000 + _stan * 7919 % 900000000).ToString("D9");
                    Answer(s, Outcome(op, tx));
                    if (!WaitAck(s))
                        return;
                    tx.Receipt = ReceiptOf(op == "0p" ? "PREAUTORIZZAZIONE" : "PAGAMENTO", tx, "TRANSAZIONE ESEGUITA");
                    _done.Add(tx);
                    _last = tx;
                    _lastReceipt = tx.Receipt;
                    if (op != "0p")
                        _total += cents;
                    SendReceipt(s, tx.Receipt);
                    return;
                }

                case "0i": // increase of a pre-authorisation
                case "0c": // close of a pre-authorisation
                {
                    Send(s, AckFrame);
                    // cassa(8) gt(1) "0000" amount(8) text(128) code(n) "00000000"
                    if (data.Length < 8 + 1 + 4 + 8 + 128 + 1 + 8)
                    {
                        Answer(s, Refused(op, "MESSAGGIO ERRATO"));
                        return;
                    }
                    long cents = ParseCents(data.Substring(13, 8));
                    string code = data.Substring(13 + 8 + 128, data.Length - (13 + 8 + 128) - 8);
                    var pre = _done.FirstOrDefault(t => t.Kind == "P" && t.PreauthCode == code && !t.Closed);
                    if (pre == null)
                    {
                        Answer(s, Refused(op, "PREAUTORIZZ. INESISTENTE"));
                        return;
                    }
                    if (cents <= 0)
                    {
                        Answer(s, Refused(op, "IMPORTO NON VALIDO"));
                        return;
                    }
                    var tx = NewTx(op == "0i" ? "X" : "c", cents);
                    tx.Pan = pre.Pan;
                    tx.PreauthCode = code;
                    if (op == "0i")
                        pre.Cents += cents;
                    else
                    {
                        pre.Closed = true;
                        _total += cents;
                    }
                    tx.Receipt = ReceiptOf(op == "0i" ? "INCREMENTO PREAUT." : "CHIUSURA PREAUT.", tx, "TRANSAZIONE ESEGUITA");
                    _done.Add(tx);
                    _last = tx;
                    _lastReceipt = tx.Receipt;
                    Answer(s, Outcome(op, tx));
                    WaitAck(s);
                    return;
                }

                case "0S": // reversal of a payment by STAN
                {
                    Send(s, AckFrame);
                    // cassa(8) stan(n) gt(1) "0"
                    string stan = data.Length > 10 ? data.Substring(8, data.Length - 10) : "";
                    var paid = _done.FirstOrDefault(t => t.Kind == "H" && t.Stan == stan && !t.Reversed);
                    if (paid == null)
                    {
                        Answer(s, Refused(op, "STAN NON TROVATO"));
                        return;
                    }
                    paid.Reversed = true;
                    _total -= paid.Cents;
                    var tx = NewTx("S", paid.Cents);
                    tx.Pan = paid.Pan;
                    tx.Receipt = ReceiptOf("STORNO STAN " + stan, tx, "STORNO ESEGUITO");
                    _done.Add(tx);
                    _last = tx;
                    _lastReceipt = tx.Receipt;
                    Answer(s, Outcome(op, tx));
                    WaitAck(s);
                    return;
                }

                case "0H": // card verification
                    Send(s, AckFrame);
                    if (!Approve)
                    {
                        Answer(s, Refused(op, "CARTA NON VALIDA"));
                        return;
                    }
                    Answer(s, Outcome(op, NewTx("V", 0)));
                    WaitAck(s);
                    return;

                case "0C": // daily close: terminal and host totals, then reset
                    Send(s, AckFrame);
                    Answer(s, Head(op) + "00" + _total.ToString("D16") + _total.ToString("D16"));
                    WaitAck(s);
                    _total = 0;
                    return;

                case "0T": // totals so far
                    Send(s, AckFrame);
                    Answer(s, Head(op) + "00" + _total.ToString("D16"));
                    WaitAck(s);
                    return;

                case "0u": // outcome of the last transaction: '!' at 9, code at 10-12
                    if (_last == null)
                    {
                        Answer(s, _terminalId + "!01:" + Fixed("NESSUNA TRANSAZIONE", 24));
                        return;
                    }
                    string report = Outcome("!!", _last);
                    Answer(s, _terminalId + "!!1" + _last.Kind + report.Substring(12));
                    return;

                case "0G": // print the last receipt again
                    SendReceipt(s, _lastReceipt ?? new List<string> { "NESSUNO SCONTRINO" });
                    return;

                default:
                    Send(s, NakFrame);
                    return;
            }
        }
    }
}
