// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.Mht (HTML to a MIME message),
// Chilkat.Email and Chilkat.MailMan (SMTP), the members this project calls, with .NET:
// the MIME text is built and read here, the mail is sent by System.Net.Mail.SmtpClient to
// MailMan.SmtpHost:SmtpPort.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Text.RegularExpressions;

namespace Chilkat
{
    internal class MimePart
    {
        internal string ContentType = "text/plain; charset=utf-8";
        internal string ContentId;
        internal string FileName;
        internal byte[] Data = new byte[0];
    }

    public class Mht
    {
        public bool EmbedImages { get; set; } = true;
        public bool UseCids { get; set; } = true;
        public string LastErrorText { get; private set; } = "";

        private static readonly Regex ImgSrc = new Regex("(<img\\b[^>]*?\\bsrc\\s*=\\s*[\"'])([^\"']+)([\"'])", RegexOptions.IgnoreCase);

        /// <summary>
        /// A MIME message (EML) of the HTML. With EmbedImages and UseCids, each image whose src is
        /// a local file is carried as a related part and referred to by cid:.
        /// </summary>
        public string HtmlToEML(string html)
        {
            html = html ?? "";
            var parts = new List<MimePart>();
            // Nothing is embedded unless both flags are true. With UseCids false, Chilkat still
            // embeds the images and refers to them by Content-Location.
            if (EmbedImages && UseCids)
            {
                html = ImgSrc.Replace(html, m =>
                {
                    string src = m.Groups[2].Value;
                    string path = src.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(src).LocalPath : src;
                    // Images given by http or other non-file URLs keep their link unchanged here,
                    // whereas Chilkat Mht downloads and embeds them.
                    if (src.Contains("://") && !src.StartsWith("file://", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                        return m.Value;
                    var part = new MimePart
                    {
                        ContentType = MimeTypes.Of(path),
                        ContentId = Guid.NewGuid().ToString("N") + "@mht",
                        FileName = Path.GetFileName(path),
                        Data = File.ReadAllBytes(path),
                    };
                    parts.Add(part);
                    return m.Groups[1].Value + "cid:" + part.ContentId + m.Groups[3].Value;
                });
            }
            var sb = new StringBuilder();
            sb.Append("MIME-Version: 1.0\r\n");
            string htmlPart = "Content-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Mime.Base64Lines(Encoding.UTF8.GetBytes(html));
            if (parts.Count == 0)
            {
                sb.Append(htmlPart);
                return sb.ToString();
            }
            string boundary = "----=_Related_" + Guid.NewGuid().ToString("N");
            sb.Append("Content-Type: multipart/related; type=\"text/html\"; boundary=\"" + boundary + "\"\r\n\r\n");
            sb.Append("--" + boundary + "\r\n" + htmlPart);
            foreach (var p in parts)
            {
                sb.Append("--" + boundary + "\r\n");
                sb.Append("Content-Type: " + p.ContentType + "; name=\"" + p.FileName + "\"\r\n");
                sb.Append("Content-Transfer-Encoding: base64\r\n");
                sb.Append("Content-ID: <" + p.ContentId + ">\r\n");
                sb.Append("Content-Disposition: inline; filename=\"" + p.FileName + "\"\r\n\r\n");
                sb.Append(Mime.Base64Lines(p.Data));
            }
            sb.Append("--" + boundary + "--\r\n");
            return sb.ToString();
        }
    }

    internal static class MimeTypes
    {
        internal static string Of(string fileName)
        {
            switch (Path.GetExtension(fileName ?? "").ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".svg": return "image/svg+xml";
                case ".pdf": return "application/pdf";
                case ".xml": return "application/xml";
                case ".txt": return "text/plain";
                case ".htm":
                case ".html": return "text/html";
                case ".zip": return "application/zip";
                case ".json": return "application/json";
                case ".csv": return "text/csv";
                default: return "application/octet-stream";
            }
        }
    }

    internal static class Mime
    {
        internal static string Base64Lines(byte[] data)
        {
            string b = Convert.ToBase64String(data);
            var sb = new StringBuilder();
            for (int i = 0; i < b.Length; i += 76)
                sb.Append(b.Substring(i, Math.Min(76, b.Length - i))).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>Splits an entity into its headers (unfolded) and its body.</summary>
        internal static void Split(string entity, out Dictionary<string, string> headers, out string body)
        {
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            entity = entity.Replace("\r\n", "\n");
            int end = entity.IndexOf("\n\n", StringComparison.Ordinal);
            string head = end < 0 ? entity : entity.Substring(0, end);
            body = end < 0 ? "" : entity.Substring(end + 2);
            string last = null;
            foreach (string line in head.Split('\n'))
            {
                if (line.Length == 0)
                    continue;
                if ((line[0] == ' ' || line[0] == '\t') && last != null)
                {
                    headers[last] += " " + line.Trim();
                    continue;
                }
                int c = line.IndexOf(':');
                if (c <= 0)
                    continue;
                last = line.Substring(0, c).Trim();
                headers[last] = line.Substring(c + 1).Trim();
            }
        }

        internal static string Param(string header, string name)
        {
            var m = Regex.Match(header ?? "", name + "\\s*=\\s*(\"([^\"]*)\"|([^;\\s]*))", RegexOptions.IgnoreCase);
            return m.Success ? (m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[3].Value) : null;
        }

        internal static byte[] Decode(string body, string transferEncoding)
        {
            switch ((transferEncoding ?? "").Trim().ToLowerInvariant())
            {
                case "base64":
                    return Convert.FromBase64String(Regex.Replace(body, "\\s", ""));
                case "quoted-printable":
                    var bytes = new List<byte>();
                    string s = body.Replace("=\n", "");
                    for (int i = 0; i < s.Length; i++)
                    {
                        if (s[i] == '=' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2]))
                        {
                            bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16));
                            i += 2;
                        }
                        else
                            bytes.AddRange(Encoding.UTF8.GetBytes(s[i].ToString()));
                    }
                    return bytes.ToArray();
                default:
                    return Encoding.UTF8.GetBytes(body);
            }
        }
    }

    public class Email
    {
        internal string BodyText = "";
        internal bool BodyIsHtml;
        internal readonly List<MimePart> Related = new List<MimePart>();
        internal readonly List<MimePart> Attachments = new List<MimePart>();
        internal readonly List<MailAddress> To = new List<MailAddress>();
        internal readonly List<MailAddress> CC = new List<MailAddress>();
        internal readonly List<MailAddress> Bcc = new List<MailAddress>();
        internal readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

        public string Subject { get; set; } = "";
        public string From { get; set; } = "";
        public string LastErrorText { get; private set; } = "";
        public bool LastMethodSuccess { get; private set; }

        /// <summary>The plain-text body (setting it replaces the body).</summary>
        public string Body
        {
            get => BodyText;
            set
            {
                BodyText = value ?? "";
                BodyIsHtml = false;
            }
        }

        private bool Done(bool ok, string error = "")
        {
            LastMethodSuccess = ok;
            LastErrorText = ok ? "" : error;
            return ok;
        }

        /// <summary>
        /// Loads the message from MIME text: subject, sender, the text or HTML body, related parts
        /// and attachments.
        /// </summary>
        public bool SetFromMimeText(string mimeText)
        {
            try
            {
                Related.Clear();
                Attachments.Clear();
                BodyText = "";
                BodyIsHtml = false;
                Mime.Split(mimeText ?? "", out var headers, out string body);
                // Subject and From are kept exactly as the header text stands. Encoded words are
                // not decoded, and To, CC and every other header are not loaded into the message.
                // Chilkat decodes these and fills in the recipients.
                if (headers.TryGetValue("Subject", out string subject)) Subject = subject;
                if (headers.TryGetValue("From", out string from)) From = from;
                Load(headers, body);
                return Done(true);
            }
            catch (Exception ex)
            {
                return Done(false, ex.Message);
            }
        }

        private void Load(Dictionary<string, string> headers, string body)
        {
            headers.TryGetValue("Content-Type", out string ct);
            ct = string.IsNullOrWhiteSpace(ct) ? "text/plain; charset=utf-8" : ct;
            if (ct.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                string boundary = Mime.Param(ct, "boundary");
                foreach (string raw in body.Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
                {
                    if (raw.StartsWith("--"))
                        break;
                    Mime.Split(raw.TrimStart('\r', '\n'), out var ph, out string pb);
                    Load(ph, pb);
                }
                return;
            }
            headers.TryGetValue("Content-Transfer-Encoding", out string cte);
            byte[] data = Mime.Decode(body, cte);
            headers.TryGetValue("Content-Disposition", out string cd);
            headers.TryGetValue("Content-ID", out string cid);
            bool isText = ct.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase) || ct.StartsWith("text/html", StringComparison.OrdinalIgnoreCase);
            if (isText && cid == null && (cd == null || !cd.StartsWith("attachment", StringComparison.OrdinalIgnoreCase)) && (BodyText.Length == 0 || ct.StartsWith("text/html", StringComparison.OrdinalIgnoreCase)))
            {
                // Text bodies are always decoded as UTF-8, and the charset parameter is ignored.
                // Chilkat converts from the charset the part declares.
                BodyText = Encoding.UTF8.GetString(data);
                BodyIsHtml = ct.StartsWith("text/html", StringComparison.OrdinalIgnoreCase);
                return;
            }
            var part = new MimePart
            {
                ContentType = ct.Split(';')[0].Trim(),
                ContentId = cid?.Trim('<', '>', ' '),
                FileName = Mime.Param(cd, "filename") ?? Mime.Param(ct, "name"),
                Data = data,
            };
            (part.ContentId != null ? Related : Attachments).Add(part);
        }

        private bool Add(List<MailAddress> list, string friendlyName, string emailAddress)
        {
            try
            {
                list.Add(new MailAddress(emailAddress, friendlyName));
                return Done(true);
            }
            catch (Exception ex)
            {
                return Done(false, "Invalid address " + emailAddress + ": " + ex.Message);
            }
        }

        public bool AddTo(string friendlyName, string emailAddress) => Add(To, friendlyName, emailAddress);
        public bool AddCC(string friendlyName, string emailAddress) => Add(CC, friendlyName, emailAddress);
        public bool AddBcc(string friendlyName, string emailAddress) => Add(Bcc, friendlyName, emailAddress);

        /// <summary>Attachment whose content type follows from the file name.</summary>
        public bool AddDataAttachment(string fileName, byte[] content)
        {
            return AddDataAttachment2(fileName, content, MimeTypes.Of(fileName));
        }

        public bool AddDataAttachment2(string fileName, byte[] content, string contentType)
        {
            Attachments.Add(new MimePart { FileName = fileName, Data = content ?? new byte[0], ContentType = contentType });
            return Done(true);
        }

        public void AddHeaderField(string fieldName, string fieldValue)
        {
            Headers.Add(new KeyValuePair<string, string>(fieldName, fieldValue));
        }
    }

    public class MailMan
    {
        public string SmtpHost { get; set; } = "";
        public int SmtpPort { get; set; } = 25;
        public string SmtpUsername { get; set; } = "";
        public string SmtpPassword { get; set; } = "";
        public bool SmtpSsl { get; set; }
        public string LastErrorText { get; private set; } = "";

        public bool SendEmail(Email email)
        {
            try
            {
                using (var msg = new MailMessage())
                {
                    msg.From = new MailAddress(email.From);
                    email.To.ForEach(msg.To.Add);
                    email.CC.ForEach(msg.CC.Add);
                    email.Bcc.ForEach(msg.Bcc.Add);
                    msg.Subject = email.Subject;
                    msg.SubjectEncoding = msg.BodyEncoding = Encoding.UTF8;
                    foreach (var h in email.Headers)
                        msg.Headers.Add(h.Key, h.Value);
                    if (email.BodyIsHtml && email.Related.Count > 0)
                    {
                        var view = AlternateView.CreateAlternateViewFromString(email.BodyText, Encoding.UTF8, MediaTypeNames.Text.Html);
                        foreach (var p in email.Related)
                            view.LinkedResources.Add(new LinkedResource(new MemoryStream(p.Data), p.ContentType) { ContentId = p.ContentId });
                        msg.AlternateViews.Add(view);
                    }
                    else
                    {
                        msg.Body = email.BodyText;
                        msg.IsBodyHtml = email.BodyIsHtml;
                    }
                    foreach (var a in email.Attachments)
                        msg.Attachments.Add(new System.Net.Mail.Attachment(new MemoryStream(a.Data), a.FileName ?? "attachment", a.ContentType));
                    using (var client = new SmtpClient(SmtpHost, SmtpPort))
                    {
                        // SmtpClient.EnableSsl only upgrades a plain connection with STARTTLS.
                        // Chilkat's SmtpSsl opens an implicit TLS connection, as on port 465, and
                        // SmtpClient offers no such connection.
                        client.EnableSsl = SmtpSsl;
                        client.DeliveryMethod = SmtpDeliveryMethod.Network;
                        if (!string.IsNullOrEmpty(SmtpUsername))
                            client.Credentials = new NetworkCredential(SmtpUsername, SmtpPassword);
                        client.Send(msg);
                    }
                }
                LastErrorText = "";
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message + (ex.InnerException != null ? " " + ex.InnerException.Message : "");
                return false;
            }
        }
    }
}
