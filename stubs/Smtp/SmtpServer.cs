// Stand-in for the SMTP server the service mails through (Startup.SmtpServer:SmtpPort, reached by
// the Chilkat MailMan stand-in): a plain SMTP server on 127.0.0.1 (on a free port when given 0)
// that asks for the account it was given (AUTH LOGIN or PLAIN), takes the messages and keeps them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns.Smtp
{
    /// <summary>
    /// Serves SMTP on the loopback address with one task per connection, and keeps each message
    /// finished with DATA in Messages under a lock; MAIL is refused until AUTH with the given
    /// account succeeds.
    /// </summary>
    public class SmtpMessage
    {
        public string From { get; set; }
        public List<string> To { get; } = new List<string>();
        /// <summary>The message as sent after DATA (headers and MIME body).</summary>
        public string Data { get; set; }
    }

    public class SmtpServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _user, _password;
        private readonly object _lock = new object();
        private volatile bool _running;

        public List<SmtpMessage> Messages { get; } = new List<SmtpMessage>();

        /// <summary>The port listened on (known after Start).</summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public SmtpServer(int port, string user, string password)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _user = user;
            _password = password;
        }

        public void Start()
        {
            _listener.Start();
            _running = true;
            new Thread(() =>
            {
                while (_running)
                {
                    TcpClient client;
                    try { client = _listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    Task.Run(() => Serve(client));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _running = false;
            _listener.Stop();
        }

        private static string Decode64(string s)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim())); }
            catch (FormatException) { return null; }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
            {
                bool auth = false;
                SmtpMessage msg = null;
                writer.WriteLine("220 127.0.0.1 SMTP stand-in");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    string arg = line.Length > verb.Length ? line.Substring(verb.Length).Trim() : "";
                    switch (verb)
                    {
                        case "EHLO":
                            writer.WriteLine("250-127.0.0.1");
                            writer.WriteLine("250 AUTH LOGIN PLAIN");
                            break;
                        case "HELO":
                            writer.WriteLine("250 127.0.0.1");
                            break;
                        // Unlike a server following the SMTP AUTH extension, a repeated AUTH is
                        // not refused with 503 but checked again, so a failure clears an earlier
                        // success, and a client's * cancel line is treated as wrong credentials
                        // (535) rather than answered with 501.
                        case "AUTH":
                            string user, password;
                            if (arg.StartsWith("PLAIN", StringComparison.OrdinalIgnoreCase))
                            {
                                string plain = arg.Length > 5 ? arg.Substring(5).Trim() : null;
                                if (string.IsNullOrEmpty(plain))
                                {
                                    writer.WriteLine("334 ");
                                    plain = reader.ReadLine();
                                }
                                string[] parts = (Decode64(plain ?? "") ?? "").Split('\0');
                                user = parts.Length == 3 ? parts[1] : null;
                                password = parts.Length == 3 ? parts[2] : null;
                            }
                            else
                            {
                                string first = arg.Length > 5 ? arg.Substring(5).Trim() : null;
                                if (string.IsNullOrEmpty(first))
                                {
                                    writer.WriteLine("334 VXNlcm5hbWU6");
                                    first = reader.ReadLine();
                                }
                                user = Decode64(first ?? "");
                                writer.WriteLine("334 UGFzc3dvcmQ6");
                                password = Decode64(reader.ReadLine() ?? "");
                            }
                            auth = user == _user && password == _password;
                            writer.WriteLine(auth ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
                            break;
                        // No EHLO or HELO is needed first, and a MAIL during an open transaction
                        // starts a new message instead of being refused as a bad sequence.
                        case "MAIL":
                            if (!auth)
                            {
                                writer.WriteLine("530 5.7.0 Authentication required");
                                break;
                            }
                            msg = new SmtpMessage { From = arg.Substring(arg.IndexOf(':') + 1).Trim().Trim('<', '>') };
                            writer.WriteLine("250 OK");
                            break;
                        case "RCPT":
                            if (msg == null)
                            {
                                writer.WriteLine("503 5.5.1 MAIL first");
                                break;
                            }
                            msg.To.Add(arg.Substring(arg.IndexOf(':') + 1).Trim().Trim('<', '>'));
                            writer.WriteLine("250 OK");
                            break;
                        case "DATA":
                            if (msg == null || msg.To.Count == 0)
                            {
                                writer.WriteLine("503 5.5.1 RCPT first");
                                break;
                            }
                            writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                            var data = new StringBuilder();
                            while ((line = reader.ReadLine()) != null && line != ".")
                                data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                            msg.Data = data.ToString();
                            lock (_lock)
                                Messages.Add(msg);
                            msg = null;
                            writer.WriteLine("250 OK queued");
                            break;
                        case "RSET":
                            msg = null;
                            writer.WriteLine("250 OK");
                            break;
                        case "NOOP":
                            writer.WriteLine("250 OK");
                            break;
                        case "QUIT":
                            writer.WriteLine("221 Bye");
                            return;
                        default:
                            writer.WriteLine("502 5.5.2 Command not implemented");
                            break;
                    }
                }
            }
        }
    }
}
