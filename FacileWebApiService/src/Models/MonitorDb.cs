/*
 * Maps one row of admin.monitor, keyed by client, point of sale, till and operation codes, onto a
 * mutable record and reads or writes it through ODBC. Search fills the record from the four-part
 * key, opening its own connection when given no command. For update, rewrite, delete and clear,
 * Write first rereads the stored row under lock and rejects the write if mon_last_update differs.
 * Insert and update also require a non-blank mon_desc and an existing client. Bulk insert skips
 * both checks and turns a duplicate key into an update of the existing row.
 */
using System;
using System.Data.Common;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using System.Text.Json;

namespace FacileWebApiService.Models
{
    public class MonitorDb
    {
        public int mon_cli { get; set; }
        public int mon_cod_pv { get; set; }
        public int mon_cassa { get; set; }
        public int mon_operation { get; set; }
        public DateTime? mon_last_checkpoint { get; set; }
        public int mon_read_rec { get; set; }
        public int mon_write_rec { get; set; }
        public int mon_read_err { get; set; }
        public int mon_write_err { get; set; }
        public string mon_desc { get; set; }
        public string mon_user { get; set; }
        public DateTime? mon_last_update { get; set; }
        public int mon_http_read_err { get; set; }
        public int mon_http_write_err { get; set; }
        public int mon_data_err { get; set; }
        public string mon_des_pv { get; set; }
        /// <summary>
        /// On the bulk-insert path this flag is copied from the stored row before the fallback
        /// update, so an incoming record does not change it there.
        /// </summary>
        public bool mon_locked { get; set; }

        public MonitorDb()
        {
            // this cannot be passed by ref in a class, so a local reference goes to
            // DbUtils.Initialize, which sets up the same object.
            MonitorDb mon = this;
            DbUtils.Initialize(ref mon);
        }
        public static string GetTableDescription()
        {
            return "Monitor";
        }

        public static bool Search(ref OdbcCommand cmd, int codCli, int codPv, int codCas, int codOpe, ref MonitorDb mon, bool writeLock = false)
        {
            // Resetting first keeps a failed lookup from leaving old values. A null record skips
            // the read loop, so the call only checks existence.
            if (mon != null)
                DbUtils.Initialize(ref mon);
            // Without a command, a connection is opened just for this lookup and the call recurses
            // on a command bound to it. The using declaration disposes the connection on return.
            if (cmd is null)
            {
                using OdbcConnection con = new OdbcConnection(DbUtils.GetConnectionString());
                con.Open();
                OdbcCommand newCmd = new OdbcCommand { Connection = con };
                bool ret = Search(ref newCmd, codCli, codPv, codCas, codOpe, ref mon, writeLock);
                con.Close();
                return ret;
            }
            string sql = "SELECT * FROM admin.monitor WHERE mon_cli = ? AND mon_cod_pv = ? AND mon_cassa = ? AND mon_operation = ?";
            if (writeLock)
                sql += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(sql);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codcli", OdbcType.Int).Value = codCli;
            cmd.Parameters.Add("@codpv", OdbcType.Int).Value = codPv;
            cmd.Parameters.Add("@codcas", OdbcType.Int).Value = codCas;
            cmd.Parameters.Add("@codope", OdbcType.Int).Value = codOpe;
            OdbcDataReader cur = cmd.ExecuteReader();
            // Existence is taken from HasRows before reading, so it holds even when mon is null.
            // With several rows, each would overwrite the record in turn.
            bool exist = cur.HasRows;
            while (mon != null && cur.Read())
                DbUtils.SqlRead(ref cur, ref mon);
            cur.Close();
            return exist;
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref MonitorDb mon, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref mon);

            if (msg is DbMessage.DB_UPDATE or DbMessage.DB_DELETE or
                      DbMessage.DB_CLEAR or DbMessage.DB_REWRITE)
            {
                //Check data ultima modifica
                MonitorDb curMon = new MonitorDb();
                // The stored row is read with writeLock set, so the lock clause is appended.
                // Example: the caller read mon_last_update T1 and another writer saved T2, so the
                // comparison fails and ModifiedErr is thrown. A vanished row gives DeletedErr
                // instead.
                if (!Search(ref cmd, mon.mon_cli, mon.mon_cod_pv, mon.mon_cassa, mon.mon_operation, ref curMon, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (curMon.mon_last_update != mon.mon_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            if (msg is DbMessage.DB_INSERT or DbMessage.DB_UPDATE)
            {
                // The message carries the four key values so the offending record can be located.
                if (string.IsNullOrWhiteSpace(mon.mon_desc))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({mon.mon_cli} - {mon.mon_cod_pv} - {mon.mon_cassa} - {mon.mon_operation}) : desc", RsaException.CampoObbligatorioErr);

                //Validation CliCodice
                ClientiDb clienti = null;
                // The client is looked up with a null record, so only the returned result is used.
                // A missing client raises ClientiErr with the client code.
                if (!ClientiDb.Search(ref cmd, mon.mon_cli, ref clienti))
                    throw new RsaException(RsaException.ClientiMsg + $" ({mon.mon_cli})", RsaException.ClientiErr);
            }
            switch (msg)
            {
                default:
                    // Bulk insert lands in the default branch because it has no case of its own.
                    // It was not in either message list above, so it passed neither the
                    // concurrency check nor the description and client validation.
                    if (msg == DbMessage.DB_BULK_INS)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand<MonitorDb>(ref cmd, DbMessage.DB_INSERT, ref mon, "admin.monitor");
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException ex)
                        {
                            // On a duplicate key, the existing row is updated instead. Example:
                            // the stored row has mon_locked true and the incoming record has
                            // false; Search copies true across, so the update keeps the stored
                            // flag.
                            if (DbUtils.IsDupKeyErr(ex))
                            {
                                try
                                {
                                    MonitorDb curMon = new MonitorDb();
                                    if (Search(ref cmd, mon.mon_cli, mon.mon_cod_pv, mon.mon_cassa, mon.mon_operation, ref curMon))
                                        mon.mon_locked = curMon.mon_locked;
                                    // The key values follow SqlCommand's parameters because ODBC
                                    // binds ? markers by position and the WHERE markers come last.
                                    cmd.CommandText = DbUtils.SqlCommand<MonitorDb>(ref cmd, DbMessage.DB_UPDATE, ref mon,
                                  "admin.monitor", "WHERE mon_cli = ? AND mon_cod_pv = ? AND mon_cassa = ? AND mon_operation = ?");
                                    cmd.Parameters.Add("@codcli", OdbcType.Int).Value = mon.mon_cli;
                                    cmd.Parameters.Add("@codpv", OdbcType.Int).Value = mon.mon_cod_pv;
                                    cmd.Parameters.Add("@codcas", OdbcType.Int).Value = mon.mon_cassa;
                                    cmd.Parameters.Add("@codope", OdbcType.Int).Value = mon.mon_operation;
                                    cmd.ExecuteNonQuery();
                                    // This break leaves the switch directly and skips the outer
                                    // rethrow, so a successful fallback update ends the write
                                    // without a reload.
                                    break;
                                }
                                catch (OdbcException exc)
                                {
                                    // A duplicate key on the fallback update becomes DuplicateErr
                                    // carrying the key and description. Other errors propagate
                                    // unchanged, as do non-duplicate errors from the first insert.
                                    if (DbUtils.IsDupKeyErr(exc))
                                        throw new RsaException(RsaException.DuplicateMsg +
                                            $" ({mon.mon_cli} - {mon.mon_cod_pv} - {mon.mon_cassa} - {mon.mon_operation} - {mon.mon_desc})", RsaException.DuplicateErr);
                                    throw;
                                }
                            }
                            throw;
                        }
                    }
                    break;
                case DbMessage.DB_INSERT:
                    // Unlike bulk insert, this path catches no exception, so a duplicate key
                    // surfaces as the ODBC exception itself.
                    cmd.CommandText = DbUtils.SqlCommand<MonitorDb>(ref cmd, DbMessage.DB_INSERT, ref mon, "admin.monitor");
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref mon, joined);
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Rewrite runs the same UPDATE as update, and Reload then refreshes the record
                    // with the stored values.
                    cmd.CommandText = DbUtils.SqlCommand<MonitorDb>(ref cmd, DbMessage.DB_UPDATE, ref mon,
                                      "admin.monitor", "WHERE mon_cli = ? AND mon_cod_pv = ? AND mon_cassa = ? AND mon_operation = ?");
                    cmd.Parameters.Add("@codcli", OdbcType.Int).Value = mon.mon_cli;
                    cmd.Parameters.Add("@codpv", OdbcType.Int).Value = mon.mon_cod_pv;
                    cmd.Parameters.Add("@codcas", OdbcType.Int).Value = mon.mon_cassa;
                    cmd.Parameters.Add("@codope", OdbcType.Int).Value = mon.mon_operation;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref mon, joined);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.monitor" +
                      " WHERE mon_cli = ? AND mon_cod_pv = ? AND mon_cassa = ? AND mon_operation = ?");
                    // Delete builds its own statement, so the parameters are cleared before the
                    // four key values are bound in marker order.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codcli", OdbcType.Int).Value = mon.mon_cli;
                    cmd.Parameters.Add("@codpv", OdbcType.Int).Value = mon.mon_cod_pv;
                    cmd.Parameters.Add("@codcas", OdbcType.Int).Value = mon.mon_cassa;
                    cmd.Parameters.Add("@codope", OdbcType.Int).Value = mon.mon_operation;
                    cmd.ExecuteNonQuery();
                    break;
            }

        }
        public static void Reload(ref OdbcCommand cmd, ref MonitorDb mon, bool joined)
        {
            // Refills the caller's record in place. A row that no longer exists raises DeletedErr.
            if (!Search(ref cmd, mon.mon_cli, mon.mon_cod_pv, mon.mon_cassa, mon.mon_operation, ref mon))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
