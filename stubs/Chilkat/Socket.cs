// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.Socket, a TCP client over
// System.Net.Sockets.TcpClient (TLS through SslStream when asked).
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace Chilkat
{
    /// <summary>
    /// Wraps one TcpClient connection, upgraded to TLS when asked, whose stream the send and
    /// receive calls use after Connect.
    /// </summary>
    public class Socket
    {
        private TcpClient _client;
        private Stream _stream;

        public int MaxReadIdleMs { get; set; }
        public int MaxSendIdleMs { get; set; }
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";

        private bool Done(bool ok, string error = "")
        {
            LastMethodSuccess = ok;
            LastErrorText = ok ? "" : error;
            return ok;
        }

        public bool Connect(string hostname, int port, bool ssl, int maxWaitMs)
        {
            try
            {
                _client = new TcpClient();
                if (!_client.ConnectAsync(hostname, port).Wait(maxWaitMs > 0 ? maxWaitMs : -1))
                    return Done(false, "Connect: timed out.");
                _stream = _client.GetStream();
                if (ssl)
                {
                    var tls = new SslStream(_stream);
                    tls.AuthenticateAsClient(hostname);
                    _stream = tls;
                }
                return Done(true);
            }
            catch (Exception ex)
            {
                return Done(false, ex.GetBaseException().Message);
            }
        }

        public bool SendString(string stringToSend)
        {
            try
            {
                _client.SendTimeout = MaxSendIdleMs;
                // Always UTF-8 here; Chilkat encodes strings by its StringCharset property.
                byte[] data = Encoding.UTF8.GetBytes(stringToSend ?? "");
                _stream.Write(data, 0, data.Length);
                _stream.Flush();
                return Done(true);
            }
            catch (Exception ex)
            {
                return Done(false, ex.Message);
            }
        }

        /// <summary>Whatever text has arrived, waiting up to MaxReadIdleMs for the first bytes.</summary>
        public string ReceiveString()
        {
            try
            {
                _client.ReceiveTimeout = MaxReadIdleMs;
                var buffer = new byte[8192];
                int n = _stream.Read(buffer, 0, buffer.Length);
                if (n <= 0)
                {
                    Done(false, "ReceiveString: connection closed.");
                    return null;
                }
                Done(true);
                // Likewise decoded as UTF-8 whatever StringCharset would say.
                return Encoding.UTF8.GetString(buffer, 0, n);
            }
            catch (Exception ex)
            {
                Done(false, ex.Message);
                return null;
            }
        }

        public bool Close(int maxWaitMs)
        {
            _stream?.Dispose();
            _client?.Close();
            _stream = null;
            _client = null;
            return Done(true);
        }
    }
}
