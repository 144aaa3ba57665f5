/*
 * Holds one serial-number record, keyed by article code plus serial, with lookup and write logic
 * for the admin.serials table. Search fetches a record by both key parts. Write first uses Search
 * for an optimistic concurrency check on update-like messages, then validates the keys, then
 * dispatches on the DbMessage to insert, upsert, update or a guarded delete. Before deleting,
 * Write counts references in several related tables and refuses if any remain, then removes the
 * admin.serdesc rows before the serial itself. SerialParam and SerialEdit are plain carriers for
 * serial edits tied to a sheet and row.
 */
using System;
using FacileWebApiService.Helpers;
using System.Data.Odbc;

using FacileWebApiService.Extensions;


namespace FacileWebApiService.Models
{
    public class SerialsDb
    {
        public int ser_row_id_unused { get; set; }
        public string ser_cod_art { get; set; }
        public string ser_serial { get; set; }
        public string ser_user { get; set; }
        public DateTime? ser_created_at { get; set; }
        public DateTime? ser_last_update { get; set; }
        public bool ser_disattivata { get; set; }

        /// <summary>
        /// The instance is copied into a local so it can be passed by ref; DbUtils.Initialize then
        /// sets the defaults.
        /// </summary>
        public SerialsDb()
        {
            var self = this;
            DbUtils.Initialize(ref self);
        }

        public static string GetTableDescription()
        {
            return "Numeri di serie - matricole";
        }

        /// <summary>
        /// Returns true when at least one row matches both codice and serial; ser may be null to
        /// check existence only, and null keys are bound as empty strings so the query still runs.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, string codice, string serial, ref SerialsDb ser,
            bool writeLock = false)
        {
            string sqlCommand;

            // With no command, opens its own connection and recurses once; ser is reset only
            // inside that recursive call, because the Initialize step sits after this branch.
            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var comm = new OdbcCommand
                    {
                        Connection = conn
                    };

                    var res = Search(ref comm, codice, serial, ref ser, writeLock);

                    conn.Close();

                    return res;
                }
            }

            if (ser != null) DbUtils.Initialize(ref ser);

            sqlCommand = "SELECT * FROM admin.serials " +
                         "WHERE ser_cod_art = ? AND ser_serial = ?";

            if (writeLock) sqlCommand += DbUtils.GetSearchLockString();

            cmd.CommandText = DbUtils.QueryAdapt(sqlCommand);

            cmd.Parameters.Clear();

            cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = codice ?? string.Empty;
            cmd.Parameters.Add("@serial", OdbcType.VarChar).Value = serial ?? string.Empty;

            var reader = cmd.ExecuteReader();
            // HasRows is captured before reading, so the result is valid even when ser is null and
            // no row is copied.
            var res2 = reader.HasRows;
            while (ser != null && reader.Read())
            {
                DbUtils.SqlRead(ref reader, ref ser);
            }

            reader.Close();

            return res2;
        }

        /// <summary>
        /// Adds the two key values in positional order, article code then serial, to match the ?
        /// placeholders in the count and delete queries; callers clear Parameters first so these
        /// are the only two.
        /// </summary>
        private static void AddKeyParameters(OdbcCommand cmd, SerialsDb ser)
        {
            cmd.Parameters.Add("@cod_art", OdbcType.VarChar).Value = ser.ser_cod_art ?? string.Empty;
            cmd.Parameters.Add("@serial", OdbcType.VarChar).Value = ser.ser_serial ?? string.Empty;
        }

        /// <summary>
        /// Applies msg to admin.serials; the statements run directly on cmd, so it must already
        /// carry an open connection.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref SerialsDb ser, ref object obj,
            bool joined = false)
        {
            // Trimming comes first so the key checks, the concurrency lookup and the generated SQL
            // all see the same trimmed values.
            DbUtils.Trim(ref ser);

            // Optimistic concurrency check: the stored row is reloaded under a write lock. If it
            // is gone, DeletedErr is thrown; if its ser_last_update differs from the caller's
            // copy, ModifiedErr is thrown because someone saved it after the caller read it.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR ||
                msg == DbMessage.DB_REWRITE)
            {
                var cpy = new SerialsDb();
                if (!Search(ref cmd, ser.ser_cod_art, ser.ser_serial, ref cpy, true)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (cpy.ser_last_update != ser.ser_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // Only insert and update require both keys; BULK_INS and REWRITE skip this check.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                if (string.IsNullOrWhiteSpace(ser.ser_cod_art)) throw new RsaException(RsaException.CampoObbligatorioMsg + " : cod_art", RsaException.CampoObbligatorioErr);
                if (string.IsNullOrWhiteSpace(ser.ser_serial)) throw new RsaException(RsaException.CampoObbligatorioMsg + " : serial", RsaException.CampoObbligatorioErr);
            }

            switch (msg)
            {
                // Acts as an upsert. The insert is tried first, and a duplicate-key error falls
                // back to an update on the same key. A duplicate on that update becomes
                // DuplicateErr naming both keys, and any other ODBC error is rethrown unchanged.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText =
                            DbUtils.SqlCommand<SerialsDb>(ref cmd, DbMessage.DB_INSERT, ref ser, "admin.serials");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (DbUtils.IsDupKeyErr(ex))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand<SerialsDb>(ref cmd, DbMessage.DB_UPDATE, ref ser,
                                    "admin.serials",
                                    "WHERE ser_cod_art  = " + ser.ser_cod_art.SqlQuote() +
                                    " AND ser_serial = " + ser.ser_serial.SqlQuote());
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException ex2)
                            {
                                if (DbUtils.IsDupKeyErr(ex2))
                                    throw new RsaException(RsaException.DuplicateMsg + " (" + ser.ser_cod_art + " - " + ser.ser_serial + ")", RsaException.DuplicateErr);
                                throw;
                            }
                        }
                        else throw;
                    }

                    break;
                // A plain insert turns a duplicate key into DuplicateErr instead of falling back
                // to an update.
                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText =
                            DbUtils.SqlCommand<SerialsDb>(ref cmd, DbMessage.DB_INSERT, ref ser, "admin.serials");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex2)
                    {
                        if (DbUtils.IsDupKeyErr(ex2))
                            throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                        throw;
                    }

                    break;
                // REWRITE shares the update path; its WHERE clause is built from the key values
                // passed through SqlQuote rather than from bound parameters.
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand<SerialsDb>(ref cmd, DbMessage.DB_UPDATE, ref ser,
                        "admin.serials",
                        "WHERE ser_cod_art  = " + ser.ser_cod_art.SqlQuote() +
                        " AND ser_serial = " + ser.ser_serial.SqlQuote());
                    cmd.ExecuteNonQuery();
                    break;
                // Each count query checks one table that can reference this serial; a count above
                // zero aborts with CancelErr before anything is deleted.
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.serimov WHERE " +
                                                         "smv_codice = ?  AND smv_serial = ?",
                        0, 0);
                    cmd.Parameters.Clear();
                    AddKeyParameters(cmd, ser);
                    // Convert.ToInt64 accepts whichever numeric type the driver returns for
                    // COUNT(*).
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatseria WHERE " +
                                                         "sft_cod_art = ? AND sft_serial = ?", 0, 0);
                    cmd.Parameters.Clear();
                    AddKeyParameters(cmd, ser);
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    cmd.CommandText =
                        DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artattach WHERE " +
                            "ath_codart = ? AND ath_serial = ?", 0, 0);
                    cmd.Parameters.Clear();
                    AddKeyParameters(cmd, ser);
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    cmd.CommandText =
                        DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.invelett WHERE " +
                            "inv_codice = ? AND inv_matricola = ?", 0, 0);
                    cmd.Parameters.Clear();
                    AddKeyParameters(cmd, ser);
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    cmd.CommandText =
                        DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatrow2 WHERE " +
                                            "rig_art = ? AND rig_serial = ?", 0, 0);
                    cmd.Parameters.Clear();
                    AddKeyParameters(cmd, ser);
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    
                    // The admin.serdesc rows for this key are deleted before the admin.serials
                    // row, so no description row is left without its serial.
                    cmd.CommandText =
                        DbUtils.QueryAdapt("DELETE FROM admin.serdesc WHERE " +
                            "srd_cod_art = ? AND srd_serial = ?", 0, 0);
                    cmd.Parameters.Clear();
                    AddKeyParameters(cmd, ser);
                    cmd.ExecuteNonQuery();
                    
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.serials WHERE " +
                                                         "ser_cod_art = ? AND ser_serial = ?", 0, 0);
                    cmd.Parameters.Clear();
                    AddKeyParameters(cmd, ser);
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Returns true for every tipo except 6, 7, 9, 10 and 11; for example, 5 gives true and 9
        /// gives false.
        /// </summary>
        public static bool TestSerialsForDoc(short tipo)
        {
            var res = tipo != 6;

            if (tipo == 10) res = false;
            if (tipo == 11) res = false;
            if (tipo == 9) res = false;
            if (tipo == 7) res = false;

            return res;
        }
    }

    /// <summary>
    /// A per-row bundle of a quantity and the SerialEdit entries for one sheet row; the constructor
    /// sets defaults through DbUtils.Initialize in the same way as the record classes.
    /// </summary>
    public class SerialParam
    {
        public int sheet;
        public int row;
        public double qta;
        public short gest;
        public System.Collections.Generic.List<SerialEdit> arr_ser;

        public SerialParam()
        {
            var self = this;
            DbUtils.Initialize(ref self);
        }
    }
    
    /// <summary>
    /// One serial entry, identified by its sheet and row with dep, cod_art and cod_ser; public
    /// fields get their defaults from DbUtils.Initialize.
    /// </summary>
    public class SerialEdit
    {
        public int sheet;
        public int row;
        public int dep;
        public string cod_art;
        public string cod_ser;

        public SerialEdit()
        {
            var self = this;
            DbUtils.Initialize(ref self);
        }
    }
}
