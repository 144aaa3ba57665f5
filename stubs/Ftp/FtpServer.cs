// Stand-in for the FTP preservation store the service uploads to (the company's
// dit_digithub_server:dit_digithub_port, reached by the Chilkat Ftp2 stand-in over FtpWebRequest):
// a plain FTP server on 127.0.0.1 (on a free port when given 0) that asks for the account it was
// given and keeps folders and uploaded files in memory. Commands: USER, PASS, OPTS, SYST, FEAT,
// PWD, CWD, CDUP, MKD, TYPE, PASV, EPSV, PORT, STOR, NLST, LIST, DELE, NOOP, QUIT (no TLS).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns.Ftp
{
    /// <summary>
    /// Accepts connections on a background thread and serves each session on its own thread-pool
    /// task, so sessions run side by side over one shared folder set and file map. Login, current
    /// folder and the pending passive listener or PORT address belong to each session alone. Paths
    /// go through Norm, which turns backslashes into slashes, drops '.' and lets '..' remove a
    /// segment but never climb above root: "a/../b" sent while in /x resolves to /x/b. Each
    /// transfer uses up the PASV, EPSV or PORT that came before it.
    /// </summary>
    public class FtpServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _user, _password;
        private readonly object _lock = new object();
        private readonly HashSet<string> _dirs = new HashSet<string> { "/" };
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private volatile bool _running;

        /// <summary>The port listened on (known after Start).</summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <param name="dirs">Folders the store already has (absolute paths, parents included).</param>
        public FtpServer(int port, string user, string password, params string[] dirs)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _user = user;
            _password = password;
            foreach (string d in dirs)
                for (string p = Norm(d); p != "/"; p = Parent(p))
                    _dirs.Add(p);
        }

        /// <summary>The uploaded files by absolute path.</summary>
        public Dictionary<string, byte[]> Files
        {
            get { lock (_lock) return new Dictionary<string, byte[]>(_files); }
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

        private static string Norm(string path)
        {
            var parts = new List<string>();
            foreach (string p in (path ?? "").Replace('\\', '/').Split('/'))
            {
                if (p == "" || p == ".") continue;
                if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else parts.Add(p);
            }
            return "/" + string.Join("/", parts);
        }

        private static string Parent(string path)
        {
            int i = path.LastIndexOf('/');
            return i <= 0 ? "/" : path.Substring(0, i);
        }

        private static string Resolve(string cwd, string arg)
        {
            return Norm(arg.StartsWith("/") ? arg : cwd + "/" + arg);
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
            {
                string user = null, cwd = "/";
                bool auth = false;
                TcpListener pasv = null;
                IPEndPoint port = null;
                writer.WriteLine("220 127.0.0.1 FTP stand-in");
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string verb = line.Split(' ')[0].ToUpperInvariant();
                        string arg = line.Length > verb.Length ? line.Substring(verb.Length + 1) : "";
                        if (!auth && verb != "USER" && verb != "PASS" && verb != "QUIT" && verb != "FEAT" && verb != "SYST")
                        {
                            writer.WriteLine("530 Not logged in");
                            continue;
                        }
                        switch (verb)
                        {
                            case "USER":
                                user = arg;
                                auth = false;
                                writer.WriteLine("331 Password required");
                                break;
                            case "PASS":
                                auth = user == _user && arg == _password;
                                writer.WriteLine(auth ? "230 Logged in" : "530 Login incorrect");
                                break;
                            case "SYST":
                                writer.WriteLine("215 UNIX Type: L8");
                                break;
                            case "FEAT":
                                writer.WriteLine("211-Features:");
                                writer.WriteLine(" EPSV");
                                writer.WriteLine(" UTF8");
                                writer.WriteLine("211 End");
                                break;
                            // OPTS gets 200 whatever it asks, so OPTS UTF8 ON succeeds, though
                            // nothing changes: commands and names are always read and written as
                            // UTF-8.
                            case "OPTS":
                                writer.WriteLine("200 OK");
                                break;
                            case "NOOP":
                                writer.WriteLine("200 OK");
                                break;
                            case "PWD":
                                writer.WriteLine("257 \"" + cwd + "\" is the current directory");
                                break;
                            case "CWD":
                            case "CDUP":
                            {
                                string d = verb == "CDUP" ? Parent(cwd) : Resolve(cwd, arg);
                                bool ok;
                                lock (_lock) ok = _dirs.Contains(d);
                                if (ok) cwd = d;
                                writer.WriteLine(ok ? "250 Directory changed" : "550 No such directory");
                                break;
                            }
                            case "MKD":
                            {
                                string d = Resolve(cwd, arg);
                                bool ok;
                                lock (_lock) ok = _dirs.Contains(Parent(d)) && !_dirs.Contains(d) && !_files.ContainsKey(d) && _dirs.Add(d);
                                writer.WriteLine(ok ? "257 \"" + d + "\" created" : "550 Cannot create directory");
                                break;
                            }
                            // TYPE gets 200 for any argument and changes nothing, so data always
                            // moves as raw bytes, as in image type, even when a client asks for
                            // ASCII.
                            case "TYPE":
                                writer.WriteLine("200 Type set");
                                break;
                            case "PASV":
                            case "EPSV":
                                pasv?.Stop();
                                port = null;
                                pasv = new TcpListener(IPAddress.Loopback, 0);
                                pasv.Start();
                                int p = ((IPEndPoint)pasv.LocalEndpoint).Port;
                                writer.WriteLine(verb == "PASV"
                                    ? "227 Entering Passive Mode (127,0,0,1," + (p >> 8) + "," + (p & 255) + ")"
                                    : "229 Entering Extended Passive Mode (|||" + p + "|)");
                                break;
                            case "PORT":
                            {
                                string[] n = arg.Split(',');
                                pasv?.Stop();
                                pasv = null;
                                port = new IPEndPoint(IPAddress.Parse(string.Join(".", n.Take(4))), int.Parse(n[4]) * 256 + int.Parse(n[5]));
                                writer.WriteLine("200 PORT OK");
                                break;
                            }
                            case "STOR":
                            case "NLST":
                            case "LIST":
                            {
                                string path = Resolve(cwd, verb == "LIST" || verb == "NLST" ? (arg.StartsWith("-") ? "" : arg) : arg);
                                string[] names = null;
                                lock (_lock)
                                {
                                    if (verb != "STOR" && _dirs.Contains(path))
                                        names = _dirs.Where(d => d != "/" && Parent(d) == path).Concat(_files.Keys.Where(f => Parent(f) == path))
                                            .Select(f => f.Substring(f.LastIndexOf('/') + 1)).ToArray();
                                    else if (verb != "STOR" && _files.ContainsKey(path))
                                        names = new[] { path.Substring(path.LastIndexOf('/') + 1) };
                                }
                                bool ok = verb == "STOR" ? _dirs.Contains(Parent(path)) && !_dirs.Contains(path) : names != null;
                                if (!ok)
                                {
                                    writer.WriteLine("550 No such file or directory");
                                    break;
                                }
                                if (pasv == null && port == null)
                                {
                                    writer.WriteLine("425 Use PASV or PORT first");
                                    break;
                                }
                                writer.WriteLine("150 Opening data connection");
                                TcpClient data;
                                if (pasv != null)
                                {
                                    data = pasv.AcceptTcpClient();
                                    pasv.Stop();
                                    pasv = null;
                                }
                                else
                                {
                                    data = new TcpClient();
                                    data.Connect(port);
                                    port = null;
                                }
                                using (data)
                                using (var ds = data.GetStream())
                                {
                                    if (verb == "STOR")
                                    {
                                        var ms = new MemoryStream();
                                        ds.CopyTo(ms);
                                        lock (_lock) _files[path] = ms.ToArray();
                                    }
                                    else
                                    {
                                        // LIST writes bare names one per line, exactly as NLST
                                        // does, without the size, date and permission columns FTP
                                        // servers commonly give it.
                                        byte[] b = Encoding.UTF8.GetBytes(string.Concat(names.Select(x => x + "\r\n")));
                                        ds.Write(b, 0, b.Length);
                                    }
                                }
                                writer.WriteLine("226 Transfer complete");
                                break;
                            }
                            case "DELE":
                            {
                                bool ok;
                                lock (_lock) ok = _files.Remove(Resolve(cwd, arg));
                                writer.WriteLine(ok ? "250 Deleted" : "550 No such file");
                                break;
                            }
                            case "QUIT":
                                writer.WriteLine("221 Bye");
                                return;
                            // RETR, RMD, RNFR and every other verb not handled above get 502 here,
                            // so uploads can be listed and deleted but not downloaded over FTP;
                            // Files is how they are read back.
                            default:
                                writer.WriteLine("502 Command not implemented");
                                break;
                        }
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
                finally { pasv?.Stop(); }
            }
        }
    }
}
