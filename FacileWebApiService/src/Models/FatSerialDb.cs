/*
 * Maps rows of the admin.fatseria table, which ties serial codes to a document row by year, type,
 * number and insertion date and time, and holds the static queries that look up, number, insert,
 * read and delete them. Every static method reuses the caller's OdbcCommand and overwrites its
 * CommandText and parameters. Search and Blank also accept a null command and then open their own
 * connection. StoreSerialFat chains SerialsDb.Search, an insert into admin.serials for unknown
 * codes, Blank for the next row id and the admin.fatseria insert, once per serial.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;

using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class FatSerialDb
    {
        /// <summary>
        /// Lookup key for Search; Blank assigns it as the current table maximum plus one.
        /// </summary>
        public int sft_row_id { get; set; }
        public Int16 sft_tipo { get; set; }
        public int sft_n_doc { get; set; }
        public DateTime? sft_d_ins { get; set; }
        public TimeSpan? sft_t_ins { get; set; }
        public int sft_dep { get; set; }
        public string sft_cod_art { get; set; }
        public string sft_serial { get; set; }
        public string sft_user { get; set; }
        public DateTime? sft_created_at { get; set; }
        public DateTime? sft_last_update { get; set; }
        /// <summary>
        /// Matched by both delete overloads but not by the ReadSerialFat filter.
        /// </summary>
        public int sft_anno { get; set; }

        public FatSerialDb()
        {
            // A class instance cannot pass this by ref, so a local copy of the reference is handed
            // to DbUtils.Initialize.
            FatSerialDb self = this;
            DbUtils.Initialize(ref self);
        }

        public static string GetTableDescription()
        {
            return "Seriali Documenti";
        }

        /// <summary>
        /// Returns whether a row with sft_row_id equal to codice exists and, when sft is not null,
        /// loads it into sft; a codice of 0 returns true without any query.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref FatSerialDb sft, bool writeLock = false)
        {
            if (sft != null)
            {
                DbUtils.Initialize(ref sft);
            }
            if (codice == 0)
            {
                return true;
            }

            string stm;
            OdbcDataReader reader;
            bool esito;

            // Without a command, opens a connection of its own and recurses once with a fresh
            // command bound to it.
            if (cmd == null)
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cs = new OdbcCommand
                    {
                        Connection = cn
                    };

                    esito = Search(ref cs, codice, ref sft, writeLock);
                    cn.Close();
                }
            }
            else
            {
                stm = "SELECT * FROM admin.fatseria"
                    + " WHERE sft_row_id = ?";

                if (writeLock)
                {
                    stm += DbUtils.GetSearchLockString();
                }
                cmd.CommandText = DbUtils.QueryAdapt(stm, 1, 0);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

                reader = cmd.ExecuteReader();
                // The result reflects whether rows exist, even when sft is null and nothing is
                // read.
                esito = reader.HasRows;
                // Every matching row is read into the same object, so if several match, the last
                // one read wins.
                while (sft != null && reader.Read())
                {
                    DbUtils.SqlRead(ref reader, ref sft);
                }
                reader.Close();

                return esito;
            }
            return esito;
        }

        /// <summary>
        /// Sets sft_row_id to the highest existing row id plus one, for example 41 gives 42, and 1
        /// when the table is empty because COALESCE turns a missing maximum into 0.
        /// </summary>
        public static void Blank(ref OdbcCommand cmd, ref FatSerialDb sft)
        {
            if (cmd == null)
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cs = new OdbcCommand
                    {
                        Connection = cn
                    };
                    Blank(ref cs, ref sft);
                }
            }
            else
            {
                DbUtils.Initialize(ref sft);
                sft.sft_row_id = 1;

                cmd.CommandText = "SELECT COALESCE(MAX(sft_row_id),0)"
                    + " FROM admin.fatseria";
                cmd.Parameters.Clear();

                // The scalar goes through Int64 before the int cast, so the conversion accepts
                // either integer width from the driver.
                sft.sft_row_id += (int)Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Writes one admin.fatseria row per serial for the document row rig, drawing serials first
        /// from par.arr_ser and then from rig.serials; duplicate codes produce one row each.
        /// </summary>
        public static void StoreSerialFat(ref OdbcCommand cmd, FatRowDb rig, SerialParam par)
        {
            FatSerialDb sft;
            SerialsDb ser;

            if (par == null && rig.serials == null)
            {
                return;
            }

            if (par != null)
            {
                // A gest of 0 ends the method here, so rig.serials is skipped as well.
                if (par.gest == 0)
                {
                    return;
                }

                if (par.arr_ser != null)
                {
                    foreach (SerialEdit se in par.arr_ser)
                    {
                        // A SerialEdit applies only when depot, article, sheet and row all equal
                        // those of rig and par.
                        bool match = (rig.rig_dep == se.dep);
                        if (rig.rig_art != se.cod_art)
                        {
                            match = false;
                        }
                        if (par.sheet != se.sheet)
                        {
                            match = false;
                        }
                        if (par.row != se.row)
                        {
                            match = false;
                        }

                        if (match)
                        {
                            sft = new FatSerialDb();
                            ser = null;

                            // Registers the serial in admin.serials first when SerialsDb.Search
                            // does not find the article and code pair.
                            if (!SerialsDb.Search(ref cmd, se.cod_art, se.cod_ser, ref ser))
                            {
                                ser = new SerialsDb
                                {
                                    ser_cod_art = se.cod_art,
                                    ser_serial = se.cod_ser
                                };
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ser, "admin.serials");
                                cmd.ExecuteNonQuery();
                            }

                            // Blank must run after the previous insert has executed, or two rows
                            // would get the same MAX plus one id.
                            Blank(ref cmd, ref sft);

                            sft.sft_anno = rig.rig_anno;
                            sft.sft_tipo = rig.rig_tipo;
                            sft.sft_n_doc = rig.rig_n_doc;
                            sft.sft_d_ins = rig.rig_d_ins;
                            sft.sft_t_ins = rig.rig_t_ins;
                            sft.sft_dep = rig.rig_dep;
                            sft.sft_cod_art = rig.rig_art;
                            sft.sft_serial = se.cod_ser;

                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sft, "admin.fatseria");
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }

            if (rig.serials != null)
            {
                foreach (string cod_ser in rig.serials)
                {
                    // Null, empty or whitespace-only codes are skipped and create no rows.
                    if (!string.IsNullOrWhiteSpace(cod_ser))
                    {
                        ser = null;

                        if (!SerialsDb.Search(ref cmd, rig.rig_art, cod_ser, ref ser))
                        {
                            ser = new SerialsDb
                            {
                                ser_cod_art = rig.rig_art,
                                ser_serial = cod_ser
                            };
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ser, "admin.serials");
                            cmd.ExecuteNonQuery();
                        }

                        sft = new FatSerialDb();
                        Blank(ref cmd, ref sft);

                        sft.sft_anno = rig.rig_anno;
                        sft.sft_tipo = rig.rig_tipo;
                        sft.sft_n_doc = rig.rig_n_doc;
                        sft.sft_d_ins = rig.rig_d_ins;
                        sft.sft_t_ins = rig.rig_t_ins;
                        sft.sft_dep = rig.rig_dep;
                        sft.sft_cod_art = rig.rig_art;
                        sft.sft_serial = cod_ser;

                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sft, "admin.fatseria");
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Adds a SerialEdit to listSer for each fatseria row of the document row; listSer is
        /// created only when a row is found, so a null list stays null if none match.
        /// </summary>
        public static void ReadSerialFat(ref OdbcCommand cmd, FatRowDb rig, ref List<SerialEdit> listSer, int sheet = 0, int row = 0, bool writeLock = false)
        {
            cmd.CommandText = "SELECT * FROM admin.fatseria"
                    + " WHERE sft_tipo = ? AND sft_n_doc = ? AND sft_d_ins = ? AND sft_t_ins = ?";

            if (writeLock)
            {
                cmd.CommandText += DbUtils.GetLockString(LockType.LOCK_TYPE_NONE);
            }
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = rig.rig_tipo;
            cmd.Parameters.Add("@num", OdbcType.Int).Value = rig.rig_n_doc;
            cmd.Parameters.Add("@d_ins", OdbcType.DateTime).Value = rig.rig_d_ins;
            // ODBC binds the ? markers by position, so the Add order must follow the placeholders
            // in the WHERE clause.
            cmd.Parameters.Add("@t_ins", OdbcType.Time).Value = rig.rig_t_ins;

            OdbcDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                FatSerialDb sft = new FatSerialDb();
                DbUtils.SqlRead(ref reader, ref sft);

                if (listSer == null)
                {
                    listSer = new List<SerialEdit>();
                }

                SerialEdit ser = new SerialEdit();
                DbUtils.Initialize(ref ser);

                // FatSerialDb has no sheet or row column, so the caller's values are stamped on
                // each entry.
                ser.sheet = sheet;
                ser.row = row;
                ser.dep = sft.sft_dep;
                ser.cod_art = sft.sft_cod_art;
                ser.cod_ser = sft.sft_serial;
                listSer.Add(ser);
            }
            reader.Close();
        }

        /// <summary>
        /// Deletes every serial of a whole document by year, type and number.
        /// </summary>
        public static void RemoveSerialFat(ref OdbcCommand cmd, FattureDb fat)
        {
            cmd.CommandText = DbUtils.QueryAdapt(
                "DELETE FROM admin.fatseria"
                + " WHERE sft_anno = ? AND sft_tipo = ? AND sft_n_doc = ?"
                , 0, 0);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@anno", OdbcType.Int).Value = fat.fat_anno;
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
            cmd.Parameters.Add("@num", OdbcType.Int).Value = fat.fat_n_doc;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Narrower delete that also matches insertion date and time, removing only the serials of
        /// one document row.
        /// </summary>
        public static void RemoveSerialFat(ref OdbcCommand cmd, FatRowDb rig)
        {
            cmd.CommandText = DbUtils.QueryAdapt(
                "DELETE FROM admin.fatseria"
                + " WHERE sft_anno = ? AND sft_tipo = ? AND sft_n_doc = ? AND sft_d_ins = ? AND sft_t_ins = ?"
                , 0, 0);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@anno", OdbcType.Int).Value = rig.rig_anno;
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = rig.rig_tipo;
            cmd.Parameters.Add("@num", OdbcType.Int).Value = rig.rig_n_doc;
            cmd.Parameters.Add("@d_ins", OdbcType.DateTime).Value = rig.rig_d_ins;
            cmd.Parameters.Add("@t_ins", OdbcType.Time).Value = rig.rig_t_ins;
            cmd.ExecuteNonQuery();
        }
    }
}
