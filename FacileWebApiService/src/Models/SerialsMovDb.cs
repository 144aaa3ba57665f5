/*
 * Maps rows of the admin.serimov table, each recording one serial number carried by a stock
 * movement, and reads, writes and deletes them over ODBC. Search loads a row by smv_row_id, Blank
 * prepares a new row with the next free id, and Write checks the stored row before any change
 * other than an insert. MoveSerial turns the matching serial entries of a SerialParam into
 * inserted rows copied from a MovimentiDb movement, and creates the admin.serials row when it is
 * missing. UnMoveSerial deletes those rows by year and movement code, and ReadSerialMov reads them
 * back as SerialEdit entries. Search and ReadSerialMov open their own connection when given a null
 * command; the other methods need a live command.
 */
using System;
using System.Data.Odbc;
using System.Collections.Generic;
using System.Web.Http;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    [FacileWebApi("Movimento numeri serie - matricole")]
    public class SerialsMovDb
    {
        /// <summary>
        /// Row key. Blank assigns it as the current table maximum plus one, and every single-row
        /// lookup, update and delete filters on it.
        /// </summary>
        [FacileWebApiFlags(KeyOrder = 1)]
        public int smv_row_id { get; set; }

        [FacileWebApiFlags(Mode = 2)]
        public DateTime? smv_data { get; set; }

        [FacileWebApiFlags(Mode = 6)]
        public int smv_dep { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public string smv_codice { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public string smv_serial { get; set; }


        [FacileWebApiFlags(Mode = 6)]
        public int smv_anno { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public int smv_cod_mov { get; set; }

        [FacileWebApiFlags(Mode = 6)]
        public int smv_cod_doc { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public int smv_age { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public int smv_cau { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public int smv_rel { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public int smv_cli_for { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public string smv_n_doc { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public string smv_n_fat { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public DateTime? smv_d_doc { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public DateTime? smv_d_fat { get; set; }
        [FacileWebApiFlags(Mode = 6), IncreaseMoveCrc]
        public short smv_tipo_ven { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public short smv_tab_ope { get; set; }
        public int smv_cod_ope { get; set; }
        public int smv_dst { get; set; }
        public int smv_tipo { get; set; }
        public short smv_tip_doc { get; set; }
        public int smv_num_car { get; set; }

        [FacileWebApiFlags(Mode = 6)]
        public int smv_row { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public int smv_iva { get; set; }
        [FacileWebApiFlags(Mode = 6)]
        public int smv_pag { get; set; }
        public TimeSpan smv_time { get; set; }
        public int smv_sez { get; set; }

        [FacileWebApiFlags(Mode = 4)]
        public string smv_user { get; set; }

        [FacileWebApiFlags(Mode = 3)]
        public DateTime? smv_created_at { get; set; }
        /// <summary>
        /// Write compares this value with the stored row to detect a concurrent change, so a caller
        /// must keep the value that was read from the database.
        /// </summary>
        [FacileWebApiFlags(Mode = 7), FacileWebApiSearch]
        public DateTime? smv_last_update { get; set; }

        #region Metodi

        /// <summary>
        /// A local copy of this is passed because C# does not allow this to be passed by ref in a
        /// class.
        /// </summary>
        public SerialsMovDb()
        {
            var self = this;
            DbUtils.Initialize(ref self, false);
        }

        #endregion

        #region Metodi Di Classe

        public static string GetTableName()
        {
            return "admin.serimov";
        }

        public static string GetTableDescription()
        {
            return "Movimento numeri serie - matricole";
        }

        #endregion

        #region Metodi Statici

        /// <summary>
        /// Returns true for codice 0 without querying; otherwise returns whether any row matched.
        /// smv may be null to only test whether the row exists.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref SerialsMovDb smv, bool writeLock = false)
        {
            // The target is reset first, so on a miss or on codice 0 it holds initialized defaults
            // rather than stale values.
            if (smv != null)
            {
                DbUtils.Initialize(ref smv, false);
            }
            if (codice == 0)
            {
                return true;
            }

            // With no command, a connection is opened from connection string 0 and the method
            // recurses on a new command; the using block disposes the connection afterwards.
            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    var cmd1 = new OdbcCommand { Connection = conn };
                    var b1 = Search(ref cmd1, codice, ref smv, writeLock);
                    conn.Close();
                    return b1;
                }
            }

            var cmdText = @"SELECT * FROM admin.serimov WHERE smv_row_id = ?";
            if (writeLock)
            {
                cmdText += DbUtils.GetSearchLockString();
            }

            cmd.CommandText = DbUtils.QueryAdapt(cmdText, 1L, 0L);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            var dr = cmd.ExecuteReader();
            // HasRows is taken before reading, so the result still holds when smv is null and the
            // loop never reads.
            var b = dr.HasRows;
            // If several rows matched, each read overwrites smv and the last one wins.
            while (smv != null && dr.Read())
            {
                DbUtils.SqlRead(ref dr, ref smv, null, false);
            }

            dr.Close();

            return b;
        }
        /// <summary>
        /// Needs an open command. The id starts at 1 and adds the table maximum, e.g. MAX 41 gives
        /// 42; on an empty table COALESCE yields 0, giving 1. The year defaults to dit_anno from
        /// DbUtils.GetImpoOptions().
        /// </summary>
        public static void Blank(ref OdbcCommand cmd, ref SerialsMovDb smv, int row)
        {
            DbUtils.Initialize(ref smv, false);
            smv.smv_row_id = 1;
            smv.smv_anno = DbUtils.GetImpoOptions().dit_anno;
            smv.smv_row = row;

            cmd.CommandText = DbUtils.QueryAdapt(@"SELECT COALESCE(MAX(smv_row_id),0) "
                                                 + @"FROM admin.serimov", 0L, 0L);
            cmd.Parameters.Clear();
            smv.smv_row_id += (int)Convert.ToInt64(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Strings are trimmed before anything else. For update, rewrite and delete, the stored row
        /// is read with a lock first.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref SerialsMovDb smv, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref smv);
            if (msg != DbMessage.DB_INSERT)
            {
                //// Verifica Cancellato
                var smvr = new SerialsMovDb();
                // A missing row raises the deleted error. A differing smv_last_update raises the
                // modified error, so a stale copy cannot overwrite a newer row.
                if (!Search(ref cmd, smv.smv_row_id, ref smvr, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                //// Verifica Modificato
                if (smvr.smv_last_update != smv.smv_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref smv, "admin.serimov", null, null);
                    cmd.ExecuteNonQuery();
                    // After the insert, smv is re-read from the database so it matches the row as
                    // stored.
                    Reload(ref cmd, ref smv, joined);
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // UPDATE and REWRITE share one path. The key parameter is added after
                    // SqlCommand has filled the other parameters, because ODBC binds ? markers by
                    // position and the WHERE marker comes last.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref smv, "admin.serimov",
                                                         @"WHERE smv_row_id = ?", null);
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = smv.smv_row_id;
                    cmd.ExecuteNonQuery();
                    break;
                case DbMessage.DB_DELETE:
                    cmd.CommandText = DbUtils.QueryAdapt(@"DELETE FROM admin.serimov WHERE smv_row_id = ?", 0L, 0L);
                    // Clears the parameter that the checking Search left on the shared command.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = smv.smv_row_id;
                    cmd.ExecuteNonQuery();
                    break;
                // Any other message value fails here, after the row check has already run.
                default:
                    throw new ArgumentOutOfRangeException(nameof(msg), msg, null);
            }
        }

        /// <summary>
        /// Overwrites smv with the stored row found by smv_row_id, and raises the deleted error if
        /// that row no longer exists.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref SerialsMovDb smv, bool joined)
        {
            if (!Search(ref cmd, smv.smv_row_id, ref smv))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

        }

        #endregion

        #region Funzioni specifiche

        /// <summary>
        /// Does nothing when sep is null, when gest is 0 or when arr_ser is null. Only entries
        /// matching the movement's deposit and article, and the sheet and row of sep, are stored;
        /// e.g. with sep.row 3, an entry with row 2 is skipped.
        /// </summary>
        public static void MoveSerial(ref OdbcCommand cmd, ref MovimentiDb mov, ref SerialParam sep)
        {
            if (sep == null) return;
            if (sep.gest == 0) return;
            if (sep.arr_ser == null) return;
            foreach (var se in sep.arr_ser)
            {
                var exec = mov.mov_dep == se.dep;
                if (mov.mov_codice != se.cod_art) exec = false;
                if (sep.sheet != se.sheet) exec = false;
                if (sep.row != se.row) exec = false;
                if (!exec) continue;

                var sm = new SerialsMovDb();
                var ser = (SerialsDb)null;
                // The serial master row is inserted directly when no row exists for this article
                // and serial.
                if (!SerialsDb.Search(ref cmd, se.cod_art, se.cod_ser, ref ser, false))
                {
                    ser = new SerialsDb { ser_cod_art = se.cod_art, ser_serial = se.cod_ser };
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ser, "admin.serials", null, null);
                    cmd.ExecuteNonQuery();
                }

                // Blank runs once per entry, after the previous insert, so successive entries get
                // increasing ids such as 42 and 43.
                Blank(ref cmd, ref sm, se.row);
                sm.smv_serial = se.cod_ser;

                sm.smv_anno = mov.mov_anno;
                sm.smv_data = mov.mov_data;
                sm.smv_dep = mov.mov_dep;
                sm.smv_codice = mov.mov_codice;
                // The year and mov_serial stored here are the pair that UnMoveSerial and
                // ReadSerialMov filter on.
                sm.smv_cod_mov = mov.mov_serial;

                sm.smv_cod_doc = mov.mov_cod_doc;
                sm.smv_age = mov.mov_age;
                sm.smv_cau = mov.mov_cau;
                sm.smv_rel = mov.mov_rel;
                sm.smv_cli_for = mov.mov_cli_for;
                sm.smv_n_doc = mov.mov_n_doc;
                sm.smv_n_fat = mov.mov_n_fat;
                sm.smv_d_doc = mov.mov_d_doc;
                sm.smv_d_fat = mov.mov_d_fat;
                sm.smv_tipo_ven = mov.mov_tipo_ven;
                sm.smv_tab_ope = mov.mov_tab_ope;
                sm.smv_cod_ope = mov.mov_cod_ope;
                sm.smv_dst = mov.mov_dst;
                sm.smv_tipo = mov.mov_tipo;
                sm.smv_tip_doc = mov.mov_tip_doc;
                sm.smv_num_car = mov.mov_num_car;
                sm.smv_iva = mov.mov_iva;
                sm.smv_pag = mov.mov_pag;
                sm.smv_time = mov.mov_time;
                sm.smv_sez = mov.mov_sez;
                // Inserted directly rather than through Write, so no Reload follows and sm is not
                // refreshed.
                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sm, "admin.serimov", null, null);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Removes every row for the movement's year and code, whatever its deposit or article. The
        /// text is run without QueryAdapt.
        /// </summary>
        public static void UnMoveSerial(ref OdbcCommand cmd, ref MovimentiDb mov)
        {
            cmd.CommandText = @"DELETE FROM admin.serimov WHERE smv_anno = ? AND smv_cod_mov = ?";
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@anno", OdbcType.Int).Value = mov.mov_anno;
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = mov.mov_serial;
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Appends to arrSer without clearing it, so arrSer must already exist. A null command
        /// opens its own connection, as in Search.
        /// </summary>
        public static void ReadSerialMov(ref OdbcCommand cmd, ref MovimentiDb mov, ref List<SerialEdit> arrSer, int sheet = 0, int row = 0)
        {
            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    var cmd1 = new OdbcCommand { Connection = conn };
                    ReadSerialMov(ref cmd1, ref mov, ref arrSer, sheet, row);
                    conn.Close();
                }
                return;
            }

            const string cmdText = @"
			SELECT*
			FROM admin.serimov
			WHERE smv_anno = ? AND smv_cod_mov = ? AND smv_dep = ? AND smv_codice = ?
			";
            cmd.CommandText = DbUtils.QueryAdapt(cmdText, 0L, 0L);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("anno", OdbcType.Int).Value = mov.mov_anno;
            cmd.Parameters.Add("serial", OdbcType.Int).Value = mov.mov_serial;
            cmd.Parameters.Add("dep", OdbcType.Int).Value = mov.mov_dep;
            // A null article code is sent as an empty string, so the parameter is never null.
            cmd.Parameters.Add("codice", OdbcType.VarChar).Value = mov.mov_codice ?? string.Empty;
            var dr = cmd.ExecuteReader();
            while (dr.Read())
            {
                var smv = new SerialsMovDb();
                var se = new SerialEdit();
                DbUtils.SqlRead(ref dr, ref smv, null, false);
                // The sheet and row come from the arguments, not from the table, so every entry
                // read in one call gets the same pair.
                se.sheet = sheet;
                se.row = row;
                se.dep = smv.smv_dep;
                se.cod_art = smv.smv_codice;
                se.cod_ser = smv.smv_serial;
                arrSer.Add(se);
            }

            dr.Close();
        }
        #endregion
    }
}
