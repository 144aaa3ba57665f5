// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.Http and Chilkat.HttpResponse, the
// members this project calls, over System.Net.HttpWebRequest (synchronous, like Chilkat).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Chilkat
{
    public class HttpResponse : IDisposable
    {
        public int StatusCode { get; internal set; }
        public string BodyStr { get; internal set; } = "";

        public void Dispose()
        {
        }
    }

    public class Http : IDisposable
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CookieContainer _cookies = new CookieContainer();

        public string AuthToken { get; set; } = "";
        public bool BasicAuth { get; set; }
        public string Login { get; set; } = "";
        public string Password { get; set; } = "";
        public string CookieDir { get; set; } = "";
        public bool SaveCookies { get; set; }
        public bool SendCookies { get; set; }
        /// <summary>Seconds.</summary>
        public int ReadTimeout { get; set; } = 30;
        public int LastStatus { get; private set; }
        public bool LastMethodSuccess { get; private set; }
        public string LastErrorText { get; private set; } = "";

        public void SetRequestHeader(string headerFieldName, string headerFieldValue)
        {
            _headers[headerFieldName] = headerFieldValue;
        }

        private HttpResponse Send(string method, string url, string contentType, string body)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Timeout = req.ReadWriteTimeout = Math.Max(1, ReadTimeout) * 1000;
                // Cookies are kept only in this object's memory and CookieDir is never read, and
                // SaveCookies alone also makes stored cookies go out with requests. Chilkat uses
                // CookieDir as a directory in which saved cookies persist to files, and sends
                // stored cookies only when SendCookies is set.
                if (SendCookies || SaveCookies)
                    req.CookieContainer = _cookies;
                foreach (var h in _headers)
                {
                    if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        contentType = h.Value;
                    else if (string.Equals(h.Key, "Accept", StringComparison.OrdinalIgnoreCase))
                        req.Accept = h.Value;
                    else if (string.Equals(h.Key, "User-Agent", StringComparison.OrdinalIgnoreCase))
                        req.UserAgent = h.Value;
                    else if (string.Equals(h.Key, "Connection", StringComparison.OrdinalIgnoreCase))
                        req.KeepAlive = h.Value.IndexOf("close", StringComparison.OrdinalIgnoreCase) < 0;
                    else
                        req.Headers[h.Key] = h.Value;
                }
                if (!string.IsNullOrEmpty(AuthToken))
                    req.Headers[HttpRequestHeader.Authorization] = "Bearer " + AuthToken;
                else if (BasicAuth && !string.IsNullOrEmpty(Login))
                    req.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Login + ":" + Password));
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentType = contentType;
                    req.ContentLength = data.Length;
                    using (var s = req.GetRequestStream())
                        s.Write(data, 0, data.Length);
                }
                HttpWebResponse resp;
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException wex) when (wex.Response is HttpWebResponse r)
                {
                    resp = r;
                }
                using (resp)
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var result = new HttpResponse { StatusCode = (int)resp.StatusCode, BodyStr = sr.ReadToEnd() };
                    LastStatus = result.StatusCode;
                    LastMethodSuccess = true;
                    LastErrorText = "";
                    return result;
                }
            }
            catch (Exception ex)
            {
                LastStatus = 0;
                LastMethodSuccess = false;
                LastErrorText = ex.Message;
                return null;
            }
        }

        /// <summary>POSTs the JSON text; null when no response came back.</summary>
        public HttpResponse PostJson(string url, string jsonText)
        {
            return Send("POST", url, "application/json", jsonText ?? "");
        }

        /// <summary>GETs the URL and returns the body; null (and LastMethodSuccess false) on a
        /// failure or a status of 400 and above.</summary>
        public string QuickGetStr(string url)
        {
            var r = Send("GET", url, null, null);
            if (r == null)
                return null;
            if (r.StatusCode >= 400)
            {
                LastMethodSuccess = false;
                LastErrorText = "HTTP status " + r.StatusCode + ": " + r.BodyStr;
                return null;
            }
            return r.BodyStr;
        }

        public void Dispose()
        {
        }
    }
}
