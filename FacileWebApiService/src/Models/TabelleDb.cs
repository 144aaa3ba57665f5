/*
 * Reads and writes rows of admin.tabelle over ODBC, each keyed by a list kind and a code. Search,
 * Check and Blank take a command by ref; when it is null they open their own connection, call
 * themselves once with a new command on it, and close it, so callers inside a transaction pass
 * their command and standalone callers pass null. Write checks tab_last_update against the stored
 * row for updates, rewrites and deletes, and requires a description for inserts and updates.
 * Inserts and updates then reload the row, so the caller holds the stamp the next Write will
 * compare. GetTableName maps kind numbers to names through a static dictionary.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Row of admin.tabelle: the small coded lists (operators, colours, price lists, activity
    /// kinds, ... see TabTipo), keyed by the list kind tab_tipo and the code tab_codice.
    /// </summary>
    public class TabelleDb
    {
        public short tab_tipo { get; set; }
        public int tab_codice { get; set; }
        public string tab_desc { get; set; }
        public DateTime? tab_last_update { get; set; }

        public TabelleDb()
        {
            // The initializer takes its argument by ref and a class cannot pass this by ref, so a
            // local copy of the reference is used.
            TabelleDb tab = this;
            DbUtils.Initialize(ref tab);
        }

        /// <summary>
        /// Names of the list kinds, as TabTipo describes them.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, string> TableNames = new System.Collections.Generic.Dictionary<int, string>
        {
            { 1, "GRUPPI MERCEOLOGICI" },
            { 2, "TIPI ATTIVITA'" },
            { 3, "NATURE TRANSAZIONI" },
            { 4, "TIPI CLIENTI" },
            { 5, "COLORI" },
            { 6, "FONDI" },
            { 7, "FAMIGLIE IMBALLAGGI" },
            { 8, "SETTORI" },
            { 9, "TOMBOLE" },
            { 10, "COMMISSIONI OPERATORE" },
            { 11, "LISTINI" },
            { 12, "GRUPPI" },
            { 13, "SOTTOGRUPPI" },
            { 14, "CODICI GIROCONTO" },
            { 15, "TABELLA RUBRICHE" },
            { 16, "ORIGINI PRODOTTI" },
            { 17, "CATEGORIE SCONTO" },
            { 18, "CATEGORIE CONTABILI" },
            { 19, "TABELLA STATI" },
            { 20, "BANCHE" },
            { 21, "RIF. OPERAZ.BANCA" },
            { 22, "FISSO MOVIMENTI" },
            { 23, "AUTORIZZAZIONI" },
            { 24, "CEDENTI" },
            { 25, "LIBERO FORMATO" },
            { 26, "CESSIONARI" },
            { 27, "MODALITA' DI PAGAMENTO" },
            { 28, "CATEGORIA CLIENTE" },
            { 29, "MARCHE" },
            { 30, "PIL" },
            { 31, "MEZZI" },
            { 32, "RIF. UFFICI FINANZ." },
            { 33, "TRIBUTI (DITTA)" },
            { 34, "PERCENTUALI PROVVIGIONE" },
            { 35, "TABELLA TESTI" },
            { 36, "PARAMETRI DIFFERIMENTI 730" },
            { 37, "TABELLA DOCUMENTI" },
            { 38, "TABELLA FIRMATARI" },
            { 39, "TAB APPLICAZIONE DOCS." },
            { 40, "TAB TIPI PROMOZIONI" },
            { 41, "TAB. RIFIORENTE" },
            { 42, "TAB. TIPI SERVIZI UTILE" },
            { 43, "TAB. TIPI TICKET" },
            { 44, "TAB. STAMPANTI TICKET" },
            { 45, "LAVORAZIONI APPLICATE" },
            { 46, "TAB TIPI CODICI TAGLIA" },
            { 47, "TAB SOTTOCATEGORIE CLI" },
            { 48, "TAB MOTIVAZ. LIST.SPEC." },
            { 49, "TAB GIORNI ULTIM.ACQUISTO" },
            { 50, "TAB TIPI ECCEZ.CONTROL" },
            { 51, "TAB. CATEGORIE CONTATTO" },
            { 52, "STAMPANTI COMANDE AMMINISTRATIVE" },
            { 53, "TAB COLORI-2 (x video & cart)" },
            { 54, "TAB STAMPTICKET-2 (x video)" },
            { 55, "TAB STATI DIFFERIBILI - x Promozioni" },
            { 56, "TAB CANALI TELEMARKETING" },
            { 57, "TAB MOTIVAZ.INVIO PACCH. PROMO" },
            { 58, "TAB TERMINALI MAGIC TAG" },
            { 59, "TAB MIX/MODELLI DI STAMPA" },
            { 60, "TAB CONFIG. GRAFICHE STAMPE" },
            { 61, "TAB NOTIFICHE SU PANNELLO SOTTOCASSA" },
        };

        /// <summary>
        /// Name of the list kind tipo in the given TabDesFormato: the full description, or for
        /// DES_TAB_SHORT its abbreviation (the TabTipo member without TAB_); "" for an unknown kind.
        /// </summary>
        public static string GetTableName(short tipo, int formato)
        {
            // Unknown kinds return "" here, so the enum lookup below is reached only for kinds
            // listed in the dictionary.
            if (!TableNames.TryGetValue(tipo, out string name))
                return "";
            if (formato == (int)TabDesFormato.DES_TAB_SHORT)
                return Enum.GetName(typeof(TabTipo), tipo).Substring(4);
            return name;
        }

        public static string GetTableDescription()
        {
            return "Tabelle";
        }

        /// <summary>
        /// Reads the row of kind tipo and code codice into tab (which may be null to test existence
        /// only). Code 0 means "none" and counts as found without a query.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, short tipo, int codice, ref TabelleDb tab, bool writeLock = false)
        {
            // The reset comes before any early return, so code 0 or a missing row leaves tab with
            // initialized values rather than data from an earlier read.
            if (tab != null) DbUtils.Initialize(ref tab);
            // Code 0 returns true without a query, whatever the kind.
            if (codice == 0) return true;

            if (cmd == null)
            {
                // The using block disposes the connection even if the nested search throws.
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var cm = new OdbcCommand { Connection = conn };
                    bool found = Search(ref cm, tipo, codice, ref tab, writeLock);
                    conn.Close();
                    return found;
                }
            }

            string sqlCmd = "SELECT * FROM admin.tabelle WHERE tab_tipo = ? AND tab_codice = ?";
            // With writeLock the search lock clause is appended, so the row is read under lock;
            // Write relies on this for its concurrency check.
            if (writeLock) sqlCmd += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sqlCmd, 1);
            // The command is reused across statements, and ODBC binds ? placeholders by position,
            // so leftover parameters would shift the values.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            OdbcDataReader dr = cmd.ExecuteReader();
            // HasRows is taken before the loop, so the result holds even when tab is null and no
            // row is read.
            bool result = dr.HasRows;
            // If several rows matched, the last one read would fill tab.
            while (tab != null && dr.Read())
            {
                DbUtils.SqlRead(ref dr, ref tab);
            }
            dr.Close();
            return result;
        }

        /// <summary>
        /// Tells whether the row of kind tipo and code codice exists, holding the lock type asked
        /// for; code 0 counts as present.
        /// </summary>
        public static bool Check(ref OdbcCommand cmd, short tipo, int codice, LockType type)
        {
            if (codice == 0) return true;

            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var cm = new OdbcCommand { Connection = conn };
                    bool found = Check(ref cm, tipo, codice, type);
                    conn.Close();
                    return found;
                }
            }

            // Only tab_codice is selected because only existence matters; the lock clause for the
            // given LockType is appended to the query.
            cmd.CommandText = DbUtils.QueryAdapt("SELECT tab_codice FROM admin.tabelle WHERE tab_tipo = ? AND tab_codice = ?" + DbUtils.GetLockString(type), 1);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            OdbcDataReader dr = cmd.ExecuteReader();
            bool result = dr.HasRows;
            // The reader is closed before returning so the same command can run the next
            // statement.
            dr.Close();
            return result;
        }

        /// <summary>
        /// Prepares an empty row of kind tipo with the next free code of that kind (1 when the kind
        /// has no rows yet).
        /// </summary>
        public static void Blank(ref OdbcCommand cmd, short tipo, ref TabelleDb tab)
        {
            // The row is reset even on the null-command path; the nested call resets it again
            // before filling it.
            DbUtils.Initialize(ref tab);

            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var cm = new OdbcCommand { Connection = conn };
                    Blank(ref cm, tipo, ref tab);
                    conn.Close();
                    return;
                }
            }

            tab.tab_tipo = tipo;
            // COALESCE turns an empty kind into 0, so the code becomes 1; with codes 3 and 7
            // stored it becomes 8. The code is not reserved, so another session can take it first,
            // and the insert loop in Write handles that case.
            cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(tab_codice),0) FROM admin.tabelle WHERE tab_tipo = ?");
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
            tab.tab_codice = 1 + Convert.ToInt32(cmd.ExecuteScalar());
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref TabelleDb tab, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref tab);

            // Optimistic concurrency: the stored row is read under lock and must carry the
            // caller's last-update stamp.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var old = new TabelleDb();
                // The stored row is read with writeLock, so it stays locked for the write that
                // follows the check.
                if (!Search(ref cmd, tab.tab_tipo, tab.tab_codice, ref old, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                // Nullable comparison: two nulls are equal, and null against a value is a
                // mismatch.
                if (old.tab_last_update != tab.tab_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                // DB_REWRITE is not in this list, so a rewrite skips the description check.
                if (string.IsNullOrWhiteSpace(tab.tab_desc))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + string.Format(" ({0} - {1}) : desc", tab.tab_tipo, tab.tab_codice), RsaException.CampoObbligatorioErr);
            }

            // The two placeholders are bound tipo then codice, after SqlCommand has added the
            // values for the SET list.
            const string where = "WHERE tab_tipo = ? AND tab_codice = ?";
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // A taken code moves the row to the next one of the same kind.
                    while (true)
                    {
                        try
                        {
                            // The statement is rebuilt from tab on each pass, so a bumped code is
                            // the one inserted.
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tab, "admin.tabelle");
                            cmd.ExecuteNonQuery();
                            // The reload fetches values the database fills in, such as
                            // tab_last_update, which a later update must send back.
                            Reload(ref cmd, ref tab);
                        }
                        catch (OdbcException ex)
                        {
                            if (DbUtils.IsDupKeyErr(ex))
                            {
                                // If Blank gave 8 and another session stored 8 first, the retry
                                // uses 9. The loop ends only on success or on a non-duplicate
                                // error.
                                tab.tab_codice++;
                                continue;
                            }
                            throw;
                        }
                        break;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // DB_REWRITE is built as a plain update by key, the same as DB_UPDATE.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tab, "admin.tabelle", where);
                    cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tab.tab_tipo;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = tab.tab_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref tab);
                    break;
                case DbMessage.DB_BULK_INS:
                    // Insert, or overwrite the row with the same key.
                    try
                    {
                        // A bulk insert keeps the given code, does not reload, and on a duplicate
                        // key overwrites the stored row instead of moving to the next code.
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tab, "admin.tabelle");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (!DbUtils.IsDupKeyErr(ex)) throw;
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tab, "admin.tabelle", where);
                            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tab.tab_tipo;
                            cmd.Parameters.Add("@codice", OdbcType.Int).Value = tab.tab_codice;
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException ex1)
                        {
                            // A duplicate-key error on the update is reported as a duplicate with
                            // kind and code, for example " (5 - 12)".
                            if (DbUtils.IsDupKeyErr(ex1))
                                throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0} - {1})", tab.tab_tipo, tab.tab_codice), RsaException.DuplicateErr);
                            throw;
                        }
                    }
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Delete and clear both remove the single row with this kind and code.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.tabelle " + where);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tab.tab_tipo;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = tab.tab_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Refreshes tab with the stored row; a missing row is reported as deleted.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref TabelleDb tab)
        {
            // The key is read from tab as the call's arguments, before Search resets tab, so the
            // reset does not lose it.
            if (!Search(ref cmd, tab.tab_tipo, tab.tab_codice, ref tab))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
