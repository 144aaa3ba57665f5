/*
 * Defines the shapes of an outgoing email (recipients, base64 attachments, priority) and a static
 * Send that builds and delivers it with the Chilkat library. Send first checks the SMTP settings
 * from DbUtils.GetStartupOptions and the to list. On the first gap it throws RsaException with the
 * matching message and code. It then unlocks Chilkat, turns the HTML body into MIME, adds
 * recipients, attachments and an X-Priority header, and hands the message to an SMTP MailMan. Any
 * Chilkat call that returns false stops the send with RsaException carrying that object's
 * LastErrorText.
 */
using System;
using System.Collections.Generic;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class Recipients
    {
        public string friendly_name { get; set; } = "";
        public string email_adress { get; set; } = "";
    }
    public class Attachment
    {
        public string file_name { get; set; } = "";
        public string file_data { get; set; } = "";
        public string content_type { get; set; } = "";
    }
    public class EmailMessages
    {
        public List<Recipients>? to { get; set; } = null;
        public List<Recipients>? cc { get; set; } = null;
        public List<Recipients>? bcc { get; set; } = null;
        public List<Attachment>? attachments { get; set; } = null;
        public string subject { get; set; } = "";
        public string message { get; set; } = "";
        public string from { get; set; } = "";
        public string reply_to { get; set; } = "";
        public MailPriority priority { get; set; } = MailPriority.MAIL_PRIORITY_NORMAL;


        /// <summary>
        /// The checks run in a fixed order (server, user, password, port, to list), so only the
        /// first missing setting is reported. An empty to list passes the null check and is not
        /// rejected here.
        /// </summary>
        public static void Send(EmailMessages msg)
        {
            if (String.IsNullOrEmpty(DbUtils.GetStartupOptions().SmtpServer))
                throw new RsaException(RsaException.SmtpServerInvalidMsg, RsaException.SmtpServerInvalidErr);
            if (String.IsNullOrEmpty(DbUtils.GetStartupOptions().SmtpUser))
                throw new RsaException(RsaException.SmtpUserInvalidMsg, RsaException.SmtpUserInvalidErr);
            if (String.IsNullOrEmpty(DbUtils.GetStartupOptions().SmtpPassword))
                throw new RsaException(RsaException.SmtpPasswordInvalidMsg, RsaException.SmtpPasswordInvalidErr);
            if (DbUtils.GetStartupOptions().SmtpPort == 0)
                throw new RsaException(RsaException.SmtpPortInvalidMsg, RsaException.SmtpPortInvalidErr);
            if (msg.to == null)
                throw new RsaException(RsaException.ToListInvalidMsg, RsaException.ToListInvalidErr);
            Chilkat.Global glob = new Chilkat.Global();
            // The bundle must unlock before any other Chilkat object is used. If it does not, Send
            // throws before creating the MailMan, Mht or Email.
            bool sr = glob.UnlockBundle(DbUtils.GetChilkatUnlock());
            if (sr != true)
                throw new RsaException(RsaException.ChilkatInvalidMsg, RsaException.ChilkatInvalidErr);
            Chilkat.MailMan mm = new Chilkat.MailMan();
            Chilkat.Mht mht = new Chilkat.Mht();
            Chilkat.Email email = new Chilkat.Email();
            // UseCids and EmbedImages are set before HtmlToEML so that images in the HTML become
            // MIME parts of the EML text instead of staying as external references.
            mht.UseCids = true;
            mht.EmbedImages = true;
            string s1 = mht.HtmlToEML(msg.message);
            // The EML from the HTML body is loaded first, and subject, sender and recipients are
            // set on top of it afterwards.
            sr = email.SetFromMimeText(s1);
            if (sr != true)
                throw new RsaException($"{RsaException.SendMailMsg} {email.LastErrorText}", RsaException.SendMailErr);
            email.Subject = msg.subject.Trim();
            email.From = msg.from;
            // Each name and address is trimmed, so neither field may be null. The defaults are
            // empty strings.
            foreach (var item in msg.to)
            {
                sr = email.AddTo(item.friendly_name.Trim(), item.email_adress.Trim());
                if (sr != true)
                    throw new RsaException($"{RsaException.SendMailMsg} {email.LastErrorText}", RsaException.SendMailErr);
            }
            if (msg.cc != null)
            {
                foreach (var item in msg.cc)
                {
                    sr = email.AddCC(item.friendly_name.Trim(), item.email_adress.Trim());
                    if (sr != true)
                        throw new RsaException($"{RsaException.SendMailMsg} {email.LastErrorText}", RsaException.SendMailErr);
                }
            }
            if (msg.bcc != null)
            {
                foreach (var item in msg.bcc)
                {
                    sr = email.AddBcc(item.friendly_name.Trim(), item.email_adress.Trim());
                    if (sr != true)
                        throw new RsaException($"{RsaException.SendMailMsg} {email.LastErrorText}", RsaException.SendMailErr);
                }
            }
            if (msg.attachments != null)
            {
                foreach (var item in msg.attachments)
                {
                    // An attachment whose name or data is blank or whitespace is skipped silently.
                    // file_data must be valid base64, or Convert.FromBase64String throws
                    // FormatException.
                    if (!String.IsNullOrWhiteSpace(item.file_name) && !String.IsNullOrWhiteSpace(item.file_data))
                    {
                        // A blank content_type uses the overload without a type. Otherwise the
                        // given type is passed to AddDataAttachment2.
                        if (String.IsNullOrWhiteSpace(item.content_type))
                        {
                            sr = email.AddDataAttachment(item.file_name, Convert.FromBase64String(item.file_data));
                            if (sr != true)
                                throw new RsaException($"{RsaException.SendMailMsg} {email.LastErrorText}", RsaException.SendMailErr);
                        }
                        else
                        {
                            sr = email.AddDataAttachment2(item.file_name, Convert.FromBase64String(item.file_data), item.content_type);
                            if (sr != true)
                                throw new RsaException($"{RsaException.SendMailMsg} {email.LastErrorText}", RsaException.SendMailErr);
                        }
                    }
                }
            }
            // X-Priority values: normal is 3, low is 4 and high is 1. Any other enum value falls
            // back to 3.
            switch (msg.priority)
            {
                case MailPriority.MAIL_PRIORITY_NORMAL: email.AddHeaderField("X-Priority", "3"); break;
                case MailPriority.MAIL_PRIORITY_LOW: email.AddHeaderField("X-Priority", "4"); break;
                case MailPriority.MAIL_PRIORITY_HIGH: email.AddHeaderField("X-Priority", "1"); break;
                default: email.AddHeaderField("X-Priority", "3"); break;
            }
            var msgs = DbUtils.GetStartupOptions();
            // Host, user and password are trimmed before use, while port and SSL flag are copied
            // as they are.
            mm.SmtpHost = DbUtils.GetStartupOptions().SmtpServer.Trim();
            mm.SmtpUsername = DbUtils.GetStartupOptions().SmtpUser.Trim();
            mm.SmtpPassword = DbUtils.GetStartupOptions().SmtpPassword.Trim();
            mm.SmtpPort = DbUtils.GetStartupOptions().SmtpPort;
            mm.SmtpSsl = DbUtils.GetStartupOptions().SmtpSsl;
            // Delivery failure surfaces MailMan's LastErrorText, not the Email's.
            if (mm.SendEmail(email) != true)
                throw new RsaException($"{RsaException.SendMailMsg} {mm.LastErrorText}", RsaException.SendMailErr);
        }
    }
}
