/*
 * Maps rows of the admin.varlis1 table and provides lookup, net-price calculation and write
 * operations for them. Search finds one row by article code, code and date, opening its own ODBC
 * connection when no command is supplied. Write validates the request first: it checks the stored
 * row and its last-update stamp for changes, and the article and price-list entries for inserts.
 * It then computes the net price and runs the matching INSERT, UPDATE or DELETE. After inserts and
 * updates it re-reads the row into the caller's object.
 */
using System;
using System.Data.Odbc;
using Serilog.Context;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class VarlisDb
    {
        // Database table columns...
        public short vli_flag { get; set; }
        public int vli_codice { get; set; }
        public string vli_art { get; set; }
        public string vli_artexp { get; set; }
        public double vli_prezzo { get; set; }
        public float vli_sco1 { get; set; }
        public float vli_sco2 { get; set; }
        public float vli_sco3 { get; set; }
        public float vli_sco4 { get; set; }
        public float vli_sco5 { get; set; }
        public float vli_sco6 { get; set; }
        public float vli_sco7 { get; set; }
        public float vli_pr1 { get; set; }
        public float vli_pr2 { get; set; }
        public float vli_pr3 { get; set; }
        public float vli_pr4 { get; set; }
        public DateTime vli_data { get; set; }
        public DateTime? vli_data_var { get; set; }
        public DateTime? vli_last_update { get; set; }
        public string vli_user { get; set; }
        public int vli_web_id { get; set; }
        public double vli_netto { get; set; } = 0.0;
        public double vli_old_prezzo { get; set; } = 0.0;
        public double vli_old_netto { get; set; } = 0.0;
        public bool vli_stbat { get; set; } = false;
        public float vli_qta_from_0 { get; set; } = 0;
        public float vli_qta_from_1 { get; set; } = 0;
        public float vli_qta_from_2 { get; set; } = 0;
        public float vli_qta_from_3 { get; set; } = 0;
        public float vli_qta_from_4 { get; set; } = 0;
        public float vli_qta_from_5 { get; set; } = 0;
        public float vli_qta_to_0 { get; set; } = 0;
        public float vli_qta_to_1 { get; set; } = 0;
        public float vli_qta_to_2 { get; set; } = 0;
        public float vli_qta_to_3 { get; set; } = 0;
        public float vli_qta_to_4 { get; set; } = 0;
        public float vli_qta_to_5 { get; set; } = 0;
        public float vli_qta_sco_0 { get; set; } = 0;
        public float vli_qta_sco_1 { get; set; } = 0;
        public float vli_qta_sco_2 { get; set; } = 0;
        public float vli_qta_sco_3 { get; set; } = 0;
        public float vli_qta_sco_4 { get; set; } = 0;
        public float vli_qta_sco_5 { get; set; } = 0;
        public float vli_cpr_pr1 { get; set; } = 0;
        public float vli_cpr_pr2 { get; set; } = 0;
        public float vli_cpr_pr3 { get; set; } = 0;
        public float vli_cpr_pr4 { get; set; } = 0;
        public DateTime? vli_last_web_update { get; set; }
        public string vli_unused { get; set; }

        /// <summary>
        /// The instance is copied to a local because `this` cannot be passed by ref inside a class.
        /// </summary>
        public VarlisDb()
        {
            VarlisDb self = this;
            DbUtils.Initialize(ref self);
        }

        public static string GetTableDescription()
        {
            return "Variazioni Listini";
        }
        /// <summary>
        /// Returns whether a row matches; when vli is non-null it is reset first and then filled
        /// from the match. An empty key (codice 0 and blank codArt) returns true without querying.
        /// With writeLock the row is selected with the lock clause, as Write does before changing
        /// it.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, string codArt, int codice, DateTime data, ref VarlisDb vli, bool writeLock = false)
        {
            bool found;

            // Initialize output parameters...
            if (vli != null)
                DbUtils.Initialize(ref vli);

            // Validate input parameters...
            if (codice == 0 && string.IsNullOrWhiteSpace(codArt))
                return true;

            // Does the caller want us to open our own connection/cmd...
            if (cmd == null)
            {
                // When no command is given, a private connection is opened, the search recurses
                // with a command bound to it, and the using block disposes the connection
                // afterwards.
                var connStr = DbUtils.GetConnectionString(0);

                using (OdbcConnection conn = new OdbcConnection(connStr))
                {
                    // Open the database connection...
                    conn.Open();

                    // Create a new SQL command on our connection...
                    OdbcCommand loc_cmd = new OdbcCommand()
                    {
                        Connection = conn
                    };

                    found = VarlisDb.Search(ref loc_cmd, codArt, codice, data, ref vli, writeLock);
                    conn.Close();
                    return found;
                }
            }

            // Enforce the max codArt len...
            codArt = codArt.Trim();
            // Article codes are capped at 15 characters, so a 20-character code is searched by its
            // first 15.
            codArt = (codArt.Length > 15) ? codArt.Substring(0, 15) : codArt;

            // Construct the SQL command to perform the desired search...
            var sqlstr = "SELECT * FROM admin.varlis1 WHERE vli_art = " + codArt.SqlQuote() + " AND vli_codice = ? AND vli_data = ?";
            if (writeLock)
                sqlstr += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sqlstr, 1);

            // Execute the search...
            cmd.Parameters.Clear();
            // ODBC parameters are positional: codice must be added before data to match the order
            // of the two ? in the query.
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            cmd.Parameters.Add("@data", OdbcType.Date).Value = data;
            var rdr = cmd.ExecuteReader();
            // The result comes from HasRows, so it is correct even when vli is null and no row is
            // read.
            found = rdr.HasRows;
            // Every returned row is read into the same object, so with several matches the last
            // one wins.
            while (vli != null && rdr.Read())
            {
                // Fetch the next rec (should be the only one) into the result object...
                DbUtils.SqlRead(ref rdr, ref vli);
            }
            rdr.Close();

            return found;
        }
        /// <summary>
        /// Applies the seven discounts in cascade, each on what remains after the previous ones,
        /// rounding every step to 5 decimals away from zero. For example, prezzo 100 with sco1 10
        /// and sco2 5 gives 10, then 4.5 on the remaining 90, so netto is 85.5. The result is
        /// stored in vli_netto as well as returned.
        /// </summary>
        public static double LisPrezzoNetto(ref VarlisDb vli)
        {
            // scontistica
            int decim = 5;
            double sco1 = Math.Round(vli.vli_prezzo * (vli.vli_sco1 / 100d), decim, MidpointRounding.AwayFromZero);
            double sco2 = Math.Round((vli.vli_prezzo - sco1) * (vli.vli_sco2 / 100d), decim, MidpointRounding.AwayFromZero);
            double sco3 = Math.Round((vli.vli_prezzo - sco1 - sco2) * (vli.vli_sco3 / 100d), decim, MidpointRounding.AwayFromZero);
            double sco4 = Math.Round((vli.vli_prezzo - sco1 - sco2 - sco3) * (vli.vli_sco4 / 100d), decim, MidpointRounding.AwayFromZero);
            double sco5 = Math.Round((vli.vli_prezzo - sco1 - sco2 - sco3 - sco4) * (vli.vli_sco5 / 100d), decim, MidpointRounding.AwayFromZero);
            double sco6 = Math.Round((vli.vli_prezzo - sco1 - sco2 - sco3 - sco4 - sco5) * (vli.vli_sco6 / 100d), decim, MidpointRounding.AwayFromZero);
            double sco7 = Math.Round((vli.vli_prezzo - sco1 - sco2 - sco3 - sco4 - sco5 - sco6) * (vli.vli_sco7 / 100d), decim, MidpointRounding.AwayFromZero);
            vli.vli_netto = Math.Round(vli.vli_prezzo - sco1 - sco2 - sco3 - sco4 - sco5 - sco6 - sco7, decim, MidpointRounding.AwayFromZero);

            return vli.vli_netto;
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref VarlisDb vli, ref object obj, bool joined = false)
        {
            // Initialize results...
            ArtAnagDb aaDb = new ArtAnagDb();
            // Receives the currently stored row, whose stamp and old prices are compared or copied
            // below.
            VarlisDb testVli = new VarlisDb();

            // Trim all the text fields for good measure...
            DbUtils.Trim(ref vli);

            // Validate deletes and updates...
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                // Changes and deletions require the row to exist; it is read with a write lock so
                // it cannot change between this check and the SQL below.
                if (!Search(ref cmd, vli.vli_art, vli.vli_codice, vli.vli_data, ref testVli, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                // Optimistic concurrency: the caller's copy must carry the same last-update stamp
                // it read, otherwise someone else changed the row.
                if (testVli.vli_last_update != vli.vli_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // Validate inserts and updates...
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_RICREA)
            {
                TabelleDb tabDb = null;
                // The article must exist in the article master before a price variation can
                // reference it.
                if (!ArtAnagDb.Search(ref cmd, vli.vli_art, ref aaDb))
                    throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                // The code must also exist as a price-list entry (TAB_LIS) in the tables file.
                if (!TabelleDb.Search(ref cmd, (short)TabTipo.TAB_LIS, vli.vli_codice, ref tabDb))
                    throw new RsaException(RsaException.ListiniMsg, RsaException.ListiniErr);
            }

            // Compute Netto after all possible exceptions...
            LisPrezzoNetto(ref vli);

            // Construct the SQL string for the requested operation...
            switch (msg)
            {
                // Messages without a case here return after validation and the netto computation,
                // issuing no SQL.
                default: return;

                case DbMessage.DB_INSERT:
                    try
                    {   // Construct the INSERT SQL string...
                        // The netto computed above is part of vli, so it is written with the row.
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref vli, "admin.varlis1");

                        // Complete the insertion process...
                        cmd.ExecuteNonQuery();

                        // Verify...
                        if (!Search(ref cmd, vli.vli_art, vli.vli_codice, vli.vli_data, ref vli))
                            throw new RsaException(RsaException.DeletedMsg, RsaException.DepositoErr);
                    }
                    catch (OdbcException ex)
                    {   // Check specifically for duplicate key insert error...
                        // Only duplicate-key errors are translated; the RsaException from the
                        // verification above is not an OdbcException and passes through unchanged.
                        if (DbUtils.IsDupKeyErr(ex))
                            throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                        else throw;
                    }
                    break;

                // Unlike DB_UPDATE, the old price and old net values are written exactly as the
                // caller supplied them.
                case DbMessage.DB_REWRITE:
                    // Construct the UPDATE SQL string...
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref vli, "admin.varlis1", "WHERE vli_art = " + vli.vli_art.SqlQuote() + " AND vli_codice = ? AND vli_data = ?");

                    // Complete the update process...
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vli.vli_codice;
                    // The key parameters are appended without clearing, after any parameters
                    // already on cmd, so they fill the two ? at the end of the WHERE clause.
                    cmd.Parameters.Add("@data", OdbcType.Date).Value = vli.vli_data;
                    // The new values are written first, then read back into vli by the Search
                    // below.
                    cmd.ExecuteNonQuery();

                    // Verify the final result matches the request...
                    if (!Search(ref cmd, vli.vli_art, vli.vli_codice, vli.vli_data, ref vli))
                        throw new RsaException(RsaException.DeletedMsg, RsaException.DepositoErr);
                    break;

                case DbMessage.DB_UPDATE:
                    // Construct the UPDATE SQL string...
                    vli.vli_old_prezzo = testVli.vli_old_prezzo;
                    // The stored old price and old net values are carried over, so the caller
                    // cannot change them through an ordinary update.
                    vli.vli_old_netto = testVli.vli_old_netto;
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref vli, "admin.varlis1", "WHERE vli_art = " + vli.vli_art.SqlQuote() + " AND vli_codice = ? AND vli_data = ?");

                    // Complete the update process...
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vli.vli_codice;
                    // As with DB_REWRITE, codice and data fill the WHERE placeholders in that
                    // order after the SET values.
                    cmd.Parameters.Add("@data", OdbcType.Date).Value = vli.vli_data;
                    // The update is followed by a re-read, so vli returns with the values the
                    // database now holds.
                    cmd.ExecuteNonQuery();

                    // Verify the final result matches the request...
                    if (!Search(ref cmd, vli.vli_art, vli.vli_codice, vli.vli_data, ref vli))
                        throw new RsaException(RsaException.DeletedMsg, RsaException.DepositoErr);
                    break;

                case DbMessage.DB_DELETE:
                // DB_CLEAR follows the same path as DB_DELETE; both passed the existence and stamp
                // checks above.
                case DbMessage.DB_CLEAR:
                    // Construct the DELETE SQL string...
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.varlis1 WHERE vli_codice = ? AND vli_art = " + vli.vli_art.SqlQuote() + " AND vli_data = ?");

                    // Complete the delete process...
                    cmd.Parameters.Clear();
                    // Parameters left by the validating Search are cleared first. Here codice
                    // comes before data because vli_codice is the first placeholder in this
                    // DELETE.
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vli.vli_codice;
                    cmd.Parameters.Add("@data", OdbcType.Date).Value = vli.vli_data;
                    // The row is not re-read after the delete, so vli keeps the values it was sent
                    // with.
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
    }
}
