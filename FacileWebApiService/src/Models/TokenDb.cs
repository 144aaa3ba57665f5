/*
 * Stores token records in admin.token, which can be found either by the numeric tok_codice or by
 * the tok_token string. Write inserts, updates or deletes a record. Before any change it checks
 * tok_last_update against the locked stored row, and on a duplicate key it retries inserts with
 * the next code, up to ten attempts. A DB_INSERT also sends an HTML email to tok_email with a link
 * built from the caller's referer and the token, but only when an email template folder is
 * configured; DB_ADD inserts without sending mail. Reload copies the stored row back after inserts
 * and updates.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class TokenDb
    {
        public int tok_codice { get; set; }
        public int tok_usr { get; set; }
        public string tok_email { get; set; }
        public string tok_desc { get; set; }
        public string tok_token { get; set; }
        public DateTime? tok_created_at { get; set; }
        /// <summary>
        /// Unlike the creation time, this value is not nullable. Write compares it with the stored
        /// value to detect concurrent changes.
        /// </summary>
        public DateTime tok_last_update { get; set; }


        public TokenDb()
        {
            TokenDb tok = this;
            DbUtils.Initialize(ref tok, false);
        }


        private static readonly List<String> ExcludeFields = new List<String>
            {
            "tok_codice"                        // Sequential
            };


        #region Search ------------------------------------------------------------

        /// <summary>
        /// tok is reset first, then a code of 0 returns true without running a query. The result is
        /// set only by reading a row, so it is the same whether or not a tok object is passed.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, long codice, ref TokenDb tok, bool writeLock = false)
        {
            if (tok != null) DbUtils.Initialize(ref tok, false);
            if (codice == 0) return true;

            // The nested call returns inside the using block, so the temporary connection is
            // disposed on the way out.
            if (cmd is null)
            {
                using (OdbcConnection cnn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cnn.Open();
                    OdbcCommand cmdTmp = new OdbcCommand { Connection = cnn };
                    return Search(ref cmdTmp, codice, ref tok, writeLock);
                }
            }

            bool ret = false;
            string query = "SELECT * FROM admin.token WHERE tok_codice = ?";
            if (writeLock) query += DbUtils.GetSearchLockString();

            cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("codice", OdbcType.VarChar).Value = codice;

            OdbcDataReader dtr = cmd.ExecuteReader();
            while (dtr.Read())
            {
                if (tok != null) DbUtils.SqlRead(ref dtr, ref tok, null, false);
                ret = true;
            }
            dtr.Close();

            return ret;
        }

        /// <summary>
        /// Looks a record up by its token string. There is no shortcut for empty values, so every
        /// call queries the table.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, string token, ref TokenDb tok, bool writeLock = false)
        {
            if (tok != null) DbUtils.Initialize(ref tok, false);

            if (cmd is null)
            {
                using (OdbcConnection cnn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cnn.Open();
                    OdbcCommand cmdTmp = new OdbcCommand { Connection = cnn };
                    return Search(ref cmdTmp, token, ref tok, writeLock);
                }
            }

            bool ret = false;
            string query = "SELECT * FROM admin.token WHERE tok_token = ?";
            if (writeLock) query += DbUtils.GetSearchLockString();

            cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("codice", OdbcType.Text).Value = token;

            OdbcDataReader dtr = cmd.ExecuteReader();
            while (dtr.Read())
            {
                if (tok != null) DbUtils.SqlRead(ref dtr, ref tok, null, false);
                ret = true;
            }
            dtr.Close();

            return ret;
        }

        #endregion Search

        #region Write -------------------------------------------------------------

        /// <summary>
        /// referer is the base URL for the link in the email sent on DB_INSERT; joined is forwarded
        /// to Reload.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref TokenDb tok, ref string referer, bool joined = false)
        {
            DbUtils.Trim(ref tok);

            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                TokenDb tmp = new TokenDb();
                if (!Search(ref cmd, tok.tok_codice, ref tmp, true)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (tmp.tok_last_update != tok.tok_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // Counts failed insert attempts for the retry limit below. Each call runs only one
            // case, so the count starts at 0 for that case.
            int sec = 0;

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand<TokenDb>(ref cmd, DbMessage.DB_INSERT, ref tok, "admin.token");
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref tok, joined);
                            // Any exception while building or sending the email is caught and
                            // ignored. The inserted token stays in place, and the caller is not
                            // told about mail failures.
                            try
                            {
                                // Mail is sent only when EmailTemplate names a folder.
                                // email_signature.html is read from that folder, and its ~tag~
                                // marker is replaced by the message body.
                                if (!string.IsNullOrWhiteSpace(DbUtils.GetStartupOptions().EmailTemplate))
                                {
                                    String signature = System.IO.File.ReadAllText(DbUtils.GetStartupOptions().EmailTemplate.Trim() + "\\email_signature.html");
                                    // The link is the referer followed by /#/token-id/ and the
                                    // token. The link and the email address are HTML-encoded
                                    // before they go into the body.
                                    string refer = referer + "/#/token-id/" + tok.tok_token;
                                    Recipients recipients = new Recipients();
                                    recipients.email_adress = tok.tok_email.Trim().ToLower();
                                    recipients.friendly_name = tok.tok_desc;
                                    string body = @"
<h1>Puoi reimpostare la tua password</h1>
<table cellpadding='0' cellspacing='10' class='table__StyledTable - sc - 1avdl6r - 0 kAbRZI' style='vertical - align: -webkit - baseline - middle; font - size: medium; font - family: Arial;' >
	<tbody>
		<tr>
			<td style='width:40%;'>Utente</td>
			<td style='margin-left:10%;'><b> " + System.Net.WebUtility.HtmlEncode(tok.tok_email) + @" </b></td>
		</tr>
		<tr>
			<td height='15'></td>
		</tr>
	<tbody>
</table>
<h2><a href = '" + System.Net.WebUtility.HtmlEncode(refer) + @"'>Reimposta Password</a></h2>";
                                    signature = signature.Replace("~tag~", body);
                                    EmailMessages ems = new EmailMessages();
                                    ems.subject = "Reimposta password utente DocXplorer";
                                    ems.message = signature;
                                    ems.from = "Ufficio Assistenza <assistenza@mailer.example>";
                                    ems.to = new List<Recipients>();
                                    ems.to.Add(recipients);
                                    EmailMessages.Send(ems);
                                }
                            }
                            catch (Exception) { }
                        }
                        catch (OdbcException ex)
                        {
                            // Retry rule: on failures 1 to 9, a duplicate key moves tok_codice up
                            // by one and tries again; the tenth failure, or any other ODBC error,
                            // propagates. For example, if codes 5 to 14 are all taken, attempts
                            // run at 5 through 14 and then the error is raised.
                            ++sec;
                            if (DbUtils.IsDupKeyErr(ex) && sec < 10)
                            {
                                tok.tok_codice++;
                                continue;
                            }
                            else throw;
                        }
                        break;

                    }

                    break;

                // Same insert and retry as DB_INSERT, but without the email.
                case DbMessage.DB_ADD:
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand<TokenDb>(ref cmd, DbMessage.DB_INSERT, ref tok, "admin.token");
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref tok, joined);
                        }
                        catch (OdbcException ex)
                        {
                            ++sec;
                            if (DbUtils.IsDupKeyErr(ex) && sec < 10)
                            {
                                tok.tok_codice++;
                                continue;
                            }
                            else throw;
                        }
                        break;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // The key parameter follows whatever SqlCommand set on cmd, matching the final
                    // ? of the WHERE clause.
                    cmd.CommandText = DbUtils.SqlCommand<TokenDb>(ref cmd, DbMessage.DB_UPDATE, ref tok, "admin.token", "WHERE tok_codice = ?");
                    cmd.Parameters.Add("codice", OdbcType.BigInt).Value = tok.tok_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref tok, joined);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Delete and clear both remove the row by tok_codice.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.token WHERE tok_codice = ?", 0, 0);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("codice", OdbcType.BigInt).Value = tok.tok_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        #endregion Write

        #region Reload ------------------------------------------------------------

        /// <summary>
        /// Re-reads tok by its code and raises the deleted error if the row is gone. joined is
        /// passed as Search's writeLock argument, so a joined caller re-reads with the lock clause.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref TokenDb tok, bool joined)
        {
            if (!Search(ref cmd, tok.tok_codice, ref tok, joined)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }

        #endregion Reload

    }
}
