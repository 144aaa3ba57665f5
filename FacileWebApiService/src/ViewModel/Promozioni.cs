/*
 * Saves a promotion, made of a header and optional rows, through one shared ODBC command. Write
 * first trims every field. For update, rewrite and delete it then checks that the header and each
 * coded row still exist and still carry the caller's last_update stamp, and throws RsaException if
 * not. After that it writes the header, reloads it and writes the rows, numbering new rows from
 * the current maximum prm_codice. A bulk insert first deletes any header with the same code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Web;
using FacileWebApiService.Models;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.ViewModel
{
    public class Promozioni
    {
        public PromoTesDb header;
        /// <summary>
        /// rows is null by default, and Write treats null rows as a header-only save and skips
        /// every row step.
        /// </summary>
        public List<PromoRowDb> rows;
        public Promozioni()
        {
            header = new PromoTesDb(); ;
            rows = null;
        }
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref Promozioni val, ref object obj, bool joined = false)
        {
            // trimmo tutti i campi 
            DbUtils.Trim(ref val.header);
            if (val.rows!= null)
                foreach (var item in val.rows)
                {
                    var row = item;
                    DbUtils.Trim(ref row);
                }
            // All checks run before any write, so a stale header or row aborts the call before the
            // header changes.
            switch (msg)
            {
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                case DbMessage.DB_DELETE:
                    // check testata
                    PromoTesDb existheader = new PromoTesDb();
                    // The header is looked up by prt_codice. A missing header raises the deleted
                    // error, and a differing prt_last_update raises the modified error.
                    if (!PromoTesDb.Search(ref cmd, val.header.prt_codice, ref existheader, false, false))
                        throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 33, "C:\\Sources\\FacileWepApiServices\\FacileWebApiService\\ViewModel\\Promozioni.cs", "Write");
                    if (existheader.prt_last_update != val.header.prt_last_update)
                        throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 34, "C:\\Sources\\FacileWepApiServices\\FacileWebApiService\\ViewModel\\Promozioni.cs", "Write");
                    if (val.rows != null)
                        // check righe
                        foreach (var item in val.rows)
                        {
                            var row = item;
                            // Rows with prm_codice 0 are new and have no stored copy to compare
                            // against, so only rows with a code are checked.
                            if (row.prm_codice != 0)
                            {
                                PromoRowDb exist = new PromoRowDb();
                                if (!PromoRowDb.Search(ref cmd, row.prm_codice, ref exist, false, false))
                                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr, 43, "C:\\Sources\\FacileWepApiServices\\FacileWebApiService\\ViewModel\\Promozioni.cs", "Write");
                                if (exist.prm_last_update != row.prm_last_update)
                                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr, 44, "C:\\Sources\\FacileWepApiServices\\FacileWebApiService\\ViewModel\\Promozioni.cs", "Write");
                            }
                        }
                    break;
            }
            if (msg == DbMessage.DB_BULK_INS)
            {
                // compatibilità backward: rimuoviamo prima eventuali dati esistenti
                PromoTesDb existheader = new PromoTesDb();
                // An existing header with the same prt_codice is deleted before the insert below,
                // so the record is replaced rather than duplicated.
                if (PromoTesDb.Search(ref cmd, val.header.prt_codice, ref existheader, false, false))
                {
                    // cancelliamo la testata
                    PromoTesDb.Write(ref cmd, DbMessage.DB_DELETE, ref existheader, ref obj, joined);
                }
            }
            switch (msg)
            {
                // A bulk insert writes only the header; val.rows is not written in this branch.
                case DbMessage.DB_BULK_INS:
                    PromoTesDb.Write(ref cmd, msg, ref val.header, ref obj, joined);
                    break;
                case DbMessage.DB_DELETE:
                    // delete
                    // 1-testata
                    PromoTesDb.Write(ref cmd, msg, ref val.header, ref obj, joined);
                    // 2-righe == trigger delete
                    break;
                case DbMessage.DB_INSERT:
                    // 1-testata
                    PromoTesDb.Write(ref cmd, msg, ref val.header, ref obj, joined);
                    // 2-reload
                    PromoTesDb.Reload(ref cmd, ref val.header, joined);
                    if (val.rows != null)
                    {
                        // stabilisco qual'è l'ultimo codice occupato
                        int codice_prm = 1;
                        // COALESCE turns an empty table into 0, so numbering starts at 1; with MAX
                        // 41, codice_prm becomes 42.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(prm_codice),0) AS codice FROM admin.promorow",0,0);
                        // cmd is shared with the earlier Search and Write calls, so leftover
                        // parameters are cleared before this parameterless query.
                        cmd.Parameters.Clear();
                        OdbcDataReader MyReader1 = cmd.ExecuteReader();
                        // The aggregate returns a single row, so the loop adds the maximum once.
                        while (MyReader1.Read())
                        {
                            codice_prm += MyReader1.GetInt32(MyReader1.GetOrdinal("codice"));
                        }
                        // The reader is closed before cmd is reused for the row writes.
                        MyReader1.Close();
                        // 3-righe
                        foreach (var item in val.rows)
                        {
                            var row = item;
                            // Every row gets a fresh consecutive code, whatever the caller sent;
                            // with MAX 41, three rows become 42, 43 and 44.
                            row.prm_codice = codice_prm;
                            PromoRowDb.Write(ref cmd, msg, ref row, ref obj, joined);
                            codice_prm++;
                        }
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // 1-testata
                    PromoTesDb.Write(ref cmd, msg, ref val.header, ref obj, joined);
                    // 2-reload
                    PromoTesDb.Reload(ref cmd, ref val.header, joined);
                    if (val.rows != null)
                    {
                        // stabilisco i codici pasati a zero come codici settabili
                        int codice_prm = 1;
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(prm_codice),0) AS codice FROM admin.promorow",0,0);
                        cmd.Parameters.Clear();
                        OdbcDataReader MyReader1 = cmd.ExecuteReader();
                        while (MyReader1.Read())
                        {
                            codice_prm += MyReader1.GetInt32(MyReader1.GetOrdinal("codice"));
                        }
                        MyReader1.Close();
                        // 3-righe
                        foreach (var item in val.rows)
                        {
                            var row = item;
                            // Rows coded 0 are inserted with new codes that continue from MAX+1.
                            // Rows with a code were already checked above and are written with the
                            // caller's message.
                            if (row.prm_codice == 0)
                            {
                                row.prm_codice = codice_prm;
                                PromoRowDb.Write(ref cmd, DbMessage.DB_INSERT, ref row, ref obj, joined);
                                codice_prm++;
                            }
                            else
                                PromoRowDb.Write(ref cmd, msg, ref row, ref obj, joined);
                        }
                    }
                    break;
            }
        }
    }
}
