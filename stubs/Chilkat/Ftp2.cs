// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.Ftp2, the members this project
// calls, over System.Net.FtpWebRequest (AuthTls/Ssl: FTP over TLS). The session is the login
// data and the current remote folder; each call is its own FTP request.
using System;
using System.IO;
using System.Net;

namespace Chilkat
{
    public class Ftp2
    {
        private string _dir = "";
        private bool _binary = true;
        private bool _connected;

        public string Hostname { get; set; } = "";
        public int Port { get; set; } = 21;
        public string Username { get; set; } = "anonymous";
        public string Password { get; set; } = "";
        public bool AuthTls { get; set; }
        public bool Ssl { get; set; }
        public bool Passive { get; set; } = true;
        /// <summary>Seconds.</summary>
        public int ConnectTimeout { get; set; } = 30;
        /// <summary>Seconds.</summary>
        public int ReadTimeout { get; set; } = 60;
        public int HeartbeatMs { get; set; }
        public bool KeepSessionLog { get; set; }
        public bool VerboseLogging { get; set; }
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";

        private bool Done(bool ok, string error = "")
        {
            LastMethodSuccess = ok;
            LastErrorText = ok ? "" : error;
            return ok;
        }

        private Uri At(string name)
        {
            string path = (_dir.Length > 0 ? _dir + "/" : "") + (name ?? "");
            return new Uri("ftp://" + Hostname + ":" + Port + "/" + path.TrimStart('/'));
        }

        private FtpWebRequest Request(Uri uri, string method)
        {
            var req = (FtpWebRequest)WebRequest.Create(uri);
            req.Method = method;
            req.Credentials = new NetworkCredential(Username, Password);
            req.EnableSsl = AuthTls || Ssl;
            req.UsePassive = Passive;
            req.UseBinary = _binary;
            req.KeepAlive = false;
            req.Timeout = Math.Max(1, ConnectTimeout) * 1000;
            req.ReadWriteTimeout = Math.Max(1, ReadTimeout) * 1000;
            return req;
        }

        private bool Run(Uri uri, string method, Action<FtpWebRequest> body = null)
        {
            try
            {
                var req = Request(uri, method);
                body?.Invoke(req);
                using (var resp = (FtpWebResponse)req.GetResponse())
                using (var s = resp.GetResponseStream())
                    s?.CopyTo(Stream.Null);
                return Done(true);
            }
            catch (Exception ex)
            {
                return Done(false, ex.Message);
            }
        }

        /// <summary>Logs in and lists the root folder.</summary>
        public bool Connect()
        {
            _dir = "";
            if (string.IsNullOrWhiteSpace(Hostname))
                return _connected = Done(false, "No hostname.");
            _connected = Run(At(""), WebRequestMethods.Ftp.ListDirectory);
            return _connected;
        }

        /// <summary>Enters a folder (relative to the current one) after checking that it exists.</summary>
        public bool ChangeRemoteDir(string relativeDirPath)
        {
            if (!_connected)
                return Done(false, "Not connected.");
            string old = _dir;
            _dir = (_dir.Length > 0 ? _dir + "/" : "") + relativeDirPath.Trim('/');
            if (Run(At(""), WebRequestMethods.Ftp.ListDirectory))
                return true;
            _dir = old;
            return false;
        }

        public bool CreateRemoteDir(string dir)
        {
            return _connected ? Run(At(dir), WebRequestMethods.Ftp.MakeDirectory) : Done(false, "Not connected.");
        }

        public bool SetTypeBinary()
        {
            _binary = true;
            return Done(_connected, "Not connected.");
        }

        public bool PutFile(string localFilePath, string remoteFilePath)
        {
            if (!_connected)
                return Done(false, "Not connected.");
            return Run(At(remoteFilePath), WebRequestMethods.Ftp.UploadFile, req =>
            {
                using (var src = File.OpenRead(localFilePath))
                using (var dst = req.GetRequestStream())
                    src.CopyTo(dst);
            });
        }

        public bool DeleteRemoteFile(string remoteFilePath)
        {
            return _connected ? Run(At(remoteFilePath), WebRequestMethods.Ftp.DeleteFile) : Done(false, "Not connected.");
        }

        public bool Disconnect()
        {
            _connected = false;
            _dir = "";
            return Done(true);
        }
    }
}
