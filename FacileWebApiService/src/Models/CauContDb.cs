/*
 * Maps rows of the admin.caucont1 table to CauContDb objects and back over ODBC. Search reads one
 * row by cac_codice, can ask for a row lock, and in joined mode fills the twenty sot_desc slots by
 * calling SotconDb.Search with each slot's cac_mas, cac_con and cac_sot values. Write sends every
 * change through one OdbcCommand. For update, delete, clear and rewrite it first re-reads the row
 * with a lock and compares cac_last_update. For insert and update it then checks the description,
 * the section and all twenty slot references, and finally it runs the SQL chosen by the DbMessage.
 * The sot_desc properties are kept out of the column mapping through the shared ExcludeFields
 * list, and every nested lookup reuses the caller's command, so its text and parameters are
 * replaced at each step.
 */
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FacileWebApiService.Models {
    // ==================================================================================================
    // ==================================================================================================
    public class CauContDb {


        /// <summary>
        /// Key of the row: Search and every UPDATE and DELETE filter on it. An INSERT that hits a
        /// duplicate key raises it by one until the insert succeeds, so after Write the object
        /// holds the code that was actually stored.
        /// </summary>
        public int    cac_codice { get; set; }           // NUMBER(6)
        /// <summary>
        /// Required: Write rejects INSERT and UPDATE when this is null, empty or only whitespace
        /// after the Trim pass has run.
        /// </summary>
        public string cac_desc { get; set; }             // VARCHAR2(60)
        public int    cac_reg { get; set; }              // NUMBER(1)
        public short  cac_cli_for { get; set; }          // NUMBER(1)
        public int    cac_libera { get; set; }           // NUMBER(1)
        public int    cac_iva { get; set; }              // NUMBER(1)
        public int    cac_riv { get; set; }              // NUMBER(1)
        /// <summary>
        /// Twenty indexed slots, 00 to 19. The cac_mas, cac_con and cac_sot values with the same
        /// suffix form one triple. Write checks cac_mas alone through MastriDb, the cac_mas/cac_con
        /// pair through ContiDb and the full triple through SotconDb. A joined Search uses the
        /// triple to fetch the matching sot_desc and skips any slot whose cac_mas is 0.
        /// </summary>
        public int    cac_mas_00 { get; set; }           // NUMBER(3)
        public int    cac_mas_01 { get; set; }           // NUMBER(3)
        public int    cac_mas_02 { get; set; }           // NUMBER(3)
        public int    cac_mas_03 { get; set; }           // NUMBER(3)
        public int    cac_mas_04 { get; set; }           // NUMBER(3)
        public int    cac_mas_05 { get; set; }           // NUMBER(3)
        public int    cac_mas_06 { get; set; }           // NUMBER(3)
        public int    cac_mas_07 { get; set; }           // NUMBER(3)
        public int    cac_mas_08 { get; set; }           // NUMBER(3)
        public int    cac_mas_09 { get; set; }           // NUMBER(3)
        public int    cac_mas_10 { get; set; }           // NUMBER(3)
        public int    cac_mas_11 { get; set; }           // NUMBER(3)
        public int    cac_mas_12 { get; set; }           // NUMBER(3)
        public int    cac_mas_13 { get; set; }           // NUMBER(3)
        public int    cac_mas_14 { get; set; }           // NUMBER(3)
        public int    cac_mas_15 { get; set; }           // NUMBER(3)
        public int    cac_mas_16 { get; set; }           // NUMBER(3)
        public int    cac_mas_17 { get; set; }           // NUMBER(3)
        public int    cac_mas_18 { get; set; }           // NUMBER(3)
        public int    cac_mas_19 { get; set; }           // NUMBER(3)
        /// <summary>
        /// Second member of each slot triple, always read together with the cac_mas of the same
        /// suffix.
        /// </summary>
        public int    cac_con_00 { get; set; }           // NUMBER(3)
        public int    cac_con_01 { get; set; }           // NUMBER(3)
        public int    cac_con_02 { get; set; }           // NUMBER(3)
        public int    cac_con_03 { get; set; }           // NUMBER(3)
        public int    cac_con_04 { get; set; }           // NUMBER(3)
        public int    cac_con_05 { get; set; }           // NUMBER(3)
        public int    cac_con_06 { get; set; }           // NUMBER(3)
        public int    cac_con_07 { get; set; }           // NUMBER(3)
        public int    cac_con_08 { get; set; }           // NUMBER(3)
        public int    cac_con_09 { get; set; }           // NUMBER(3)
        public int    cac_con_10 { get; set; }           // NUMBER(3)
        public int    cac_con_11 { get; set; }           // NUMBER(3)
        public int    cac_con_12 { get; set; }           // NUMBER(3)
        public int    cac_con_13 { get; set; }           // NUMBER(3)
        public int    cac_con_14 { get; set; }           // NUMBER(3)
        public int    cac_con_15 { get; set; }           // NUMBER(3)
        public int    cac_con_16 { get; set; }           // NUMBER(3)
        public int    cac_con_17 { get; set; }           // NUMBER(3)
        public int    cac_con_18 { get; set; }           // NUMBER(3)
        public int    cac_con_19 { get; set; }           // NUMBER(3)
        /// <summary>
        /// Third member of each slot triple; with cac_mas and cac_con of the same suffix it forms
        /// the SotconDb lookup key.
        /// </summary>
        public int    cac_sot_00 { get; set; }           // NUMBER(3)
        public int    cac_sot_01 { get; set; }           // NUMBER(3)
        public int    cac_sot_02 { get; set; }           // NUMBER(3)
        public int    cac_sot_03 { get; set; }           // NUMBER(3)
        public int    cac_sot_04 { get; set; }           // NUMBER(3)
        public int    cac_sot_05 { get; set; }           // NUMBER(3)
        public int    cac_sot_06 { get; set; }           // NUMBER(3)
        public int    cac_sot_07 { get; set; }           // NUMBER(3)
        public int    cac_sot_08 { get; set; }           // NUMBER(3)
        public int    cac_sot_09 { get; set; }           // NUMBER(3)
        public int    cac_sot_10 { get; set; }           // NUMBER(3)
        public int    cac_sot_11 { get; set; }           // NUMBER(3)
        public int    cac_sot_12 { get; set; }           // NUMBER(3)
        public int    cac_sot_13 { get; set; }           // NUMBER(3)
        public int    cac_sot_14 { get; set; }           // NUMBER(3)
        public int    cac_sot_15 { get; set; }           // NUMBER(3)
        public int    cac_sot_16 { get; set; }           // NUMBER(3)
        public int    cac_sot_17 { get; set; }           // NUMBER(3)
        public int    cac_sot_18 { get; set; }           // NUMBER(3)
        public int    cac_sot_19 { get; set; }           // NUMBER(3)
        /// <summary>
        /// cac_imp has one value per slot suffix 00 to 19, like cac_tipo and cac_perc further down.
        /// Write stores these values as given and never checks them.
        /// </summary>
        public int    cac_imp_00 { get; set; }           // NUMBER(1)
        public int    cac_imp_01 { get; set; }           // NUMBER(1)
        public int    cac_imp_02 { get; set; }           // NUMBER(1)
        public int    cac_imp_03 { get; set; }           // NUMBER(1)
        public int    cac_imp_04 { get; set; }           // NUMBER(1)
        public int    cac_imp_05 { get; set; }           // NUMBER(1)
        public int    cac_imp_06 { get; set; }           // NUMBER(1)
        public int    cac_imp_07 { get; set; }           // NUMBER(1)
        public int    cac_imp_08 { get; set; }           // NUMBER(1)
        public int    cac_imp_09 { get; set; }           // NUMBER(1)
        public int    cac_imp_10 { get; set; }           // NUMBER(1)
        public int    cac_imp_11 { get; set; }           // NUMBER(1)
        public int    cac_imp_12 { get; set; }           // NUMBER(1)
        public int    cac_imp_13 { get; set; }           // NUMBER(1)
        public int    cac_imp_14 { get; set; }           // NUMBER(1)
        public int    cac_imp_15 { get; set; }           // NUMBER(1)
        public int    cac_imp_16 { get; set; }           // NUMBER(1)
        public int    cac_imp_17 { get; set; }           // NUMBER(1)
        public int    cac_imp_18 { get; set; }           // NUMBER(1)
        public int    cac_imp_19 { get; set; }           // NUMBER(1)
        public int    cac_tipo_00 { get; set; }          // NUMBER(1)
        public int    cac_tipo_01 { get; set; }          // NUMBER(1)
        public int    cac_tipo_02 { get; set; }          // NUMBER(1)
        public int    cac_tipo_03 { get; set; }          // NUMBER(1)
        public int    cac_tipo_04 { get; set; }          // NUMBER(1)
        public int    cac_tipo_05 { get; set; }          // NUMBER(1)
        public int    cac_tipo_06 { get; set; }          // NUMBER(1)
        public int    cac_tipo_07 { get; set; }          // NUMBER(1)
        public int    cac_tipo_08 { get; set; }          // NUMBER(1)
        public int    cac_tipo_09 { get; set; }          // NUMBER(1)
        public int    cac_tipo_10 { get; set; }          // NUMBER(1)
        public int    cac_tipo_11 { get; set; }          // NUMBER(1)
        public int    cac_tipo_12 { get; set; }          // NUMBER(1)
        public int    cac_tipo_13 { get; set; }          // NUMBER(1)
        public int    cac_tipo_14 { get; set; }          // NUMBER(1)
        public int    cac_tipo_15 { get; set; }          // NUMBER(1)
        public int    cac_tipo_16 { get; set; }          // NUMBER(1)
        public int    cac_tipo_17 { get; set; }          // NUMBER(1)
        public int    cac_tipo_18 { get; set; }          // NUMBER(1)
        public int    cac_tipo_19 { get; set; }          // NUMBER(1)
        public int    cac_aggancio_unused { get; set; }  // NUMBER(1)
        public short  cac_ccosto { get; set; }           // NUMBER(1)
        public short  cac_commessa { get; set; }         // NUMBER(1)
        public short  cac_dettaglio { get; set; }        // NUMBER(1)
        public string cac_user { get; set; }             // VARCHAR(10)
        /// <summary>
        /// Concurrency token: Write refuses update, delete, clear and rewrite when the value held
        /// by the caller differs from the one just read back from the database.
        /// </summary>
        public DateTime? cac_last_update { get; set; }     // DATE(8)
        /// <summary>
        /// Must exist in SezioniDb for INSERT and UPDATE; otherwise Write throws the Sezione error
        /// carrying the code.
        /// </summary>
        public int    cac_sez { get; set; }              // NUMBER(2)
        public int    cac_iva_cassa_185_08 { get; set; } // NUMBER(1)
        public int    cac_nota_variazione { get; set; }  // NUMBER(1)
        public int    cac_iva_cassa_83_12 { get; set; }  // NUMBER(1)
        public int    cac_pag_fat_sospese { get; set; }  // NUMBER(1)
        public bool   cac_allegati { get; set; }         // NUMBER(1)
        public bool   cac_split_payment { get; set; }    // NUMBER(1)
        public float  cac_perc_00 { get; set; }          // NUMBER(1)
        public float  cac_perc_01 { get; set; }          // NUMBER(1)
        public float  cac_perc_02 { get; set; }          // NUMBER(1)
        public float  cac_perc_03 { get; set; }          // NUMBER(1)
        public float  cac_perc_04 { get; set; }          // NUMBER(1)
        public float  cac_perc_05 { get; set; }          // NUMBER(1)
        public float  cac_perc_06 { get; set; }          // NUMBER(1)
        public float  cac_perc_07 { get; set; }          // NUMBER(1)
        public float  cac_perc_08 { get; set; }          // NUMBER(1)
        public float  cac_perc_09 { get; set; }          // NUMBER(1)
        public float  cac_perc_10 { get; set; }          // NUMBER(1)
        public float  cac_perc_11 { get; set; }          // NUMBER(1)
        public float  cac_perc_12 { get; set; }          // NUMBER(1)
        public float  cac_perc_13 { get; set; }          // NUMBER(1)
        public float  cac_perc_14 { get; set; }          // NUMBER(1)
        public float  cac_perc_15 { get; set; }          // NUMBER(1)
        public float  cac_perc_16 { get; set; }          // NUMBER(1)
        public float  cac_perc_17 { get; set; }          // NUMBER(1)
        public float  cac_perc_18 { get; set; }          // NUMBER(1)
        public float  cac_perc_19 { get; set; }          // NUMBER(1)
        public string cac_aggancio_trasf { get; set; }   // VARCHAR(3)
        public short  cac_tipo_documento { get; set; }   // NUMBER(1)

        /// <summary>
        /// These are not columns of admin.caucont1. They are the names in ExcludeFields, which is
        /// passed to SqlRead and SqlCommand, and only a joined Search fills them, slot by slot,
        /// from sot_desc1 of the matching SotconDb row.
        /// </summary>
        public string sot_desc_00 { get; set; }
        public string sot_desc_01 { get; set; }
        public string sot_desc_02 { get; set; }
        public string sot_desc_03 { get; set; }
        public string sot_desc_04 { get; set; }
        public string sot_desc_05 { get; set; }
        public string sot_desc_06 { get; set; }
        public string sot_desc_07 { get; set; }
        public string sot_desc_08 { get; set; }
        public string sot_desc_09 { get; set; }
        public string sot_desc_10 { get; set; }
        public string sot_desc_11 { get; set; }
        public string sot_desc_12 { get; set; }
        public string sot_desc_13 { get; set; }
        public string sot_desc_14 { get; set; }
        public string sot_desc_15 { get; set; }
        public string sot_desc_16 { get; set; }
        public string sot_desc_17 { get; set; }
        public string sot_desc_18 { get; set; }
        public string sot_desc_19 { get; set; }

        // ----------
        private static readonly List<string> ExcludeFields = new() {
                                                           "sot_desc_00",
                                                           "sot_desc_01",
                                                           "sot_desc_02",
                                                           "sot_desc_03",
                                                           "sot_desc_04",
                                                           "sot_desc_05",
                                                           "sot_desc_06",
                                                           "sot_desc_07",
                                                           "sot_desc_08",
                                                           "sot_desc_09",
                                                           "sot_desc_10",
                                                           "sot_desc_11",
                                                           "sot_desc_12",
                                                           "sot_desc_13",
                                                           "sot_desc_14",
                                                           "sot_desc_15",
                                                           "sot_desc_16",
                                                           "sot_desc_17",
                                                           "sot_desc_18",
                                                           "sot_desc_19",
                                                       };

        /// <summary>
        /// Passes a local copy of the reference to DbUtils.Initialize, because this cannot be
        /// passed by ref inside a class. Both refer to the same object, so the new instance has
        /// been through Initialize before the caller gets it.
        /// </summary>
        public CauContDb() {
            CauContDb cac = this;
            DbUtils.Initialize(ref cac);
        }

        /// <summary>
        /// Returns the static ExcludeFields list itself, not a copy. Callers therefore share the
        /// exact set of names Search and Write exclude, and any change made to the returned list
        /// changes what those methods exclude too.
        /// </summary>
        public static List<string> GetJoinExcludeFields() {
            return ExcludeFields;
        }

        // ==========================================================================================
        public static bool Search(ref OdbcCommand cmd, int codice, ref CauContDb cac, bool joined = false, bool writeLock = false) {
            // Looks up one row by codice, copies it into cac and returns whether the row exists.
            // cac may be null to test existence only. joined also fills the sot_desc slots, and
            // writeLock adds the lock clause. cac is reset with Initialize before anything else,
            // so a lookup that finds nothing leaves initialised values rather than stale ones.
            if (cac != null) DbUtils.Initialize(ref cac);
            // Code 0 counts as found without any query, so the caller gets the freshly initialised
            // record. For Write, this means a cac_codice of 0 never raises the deleted-row error.
            if (codice == 0) return true;
            // With no command supplied, a private connection is opened and the method recurses
            // once with a command bound to it. Otherwise the caller's command, its connection and
            // anything already set on it are reused.
            if (cmd == null) {
                using OdbcConnection conn = new(DbUtils.GetConnectionString());
                // The connection must be open before the recursive call, because that call runs
                // its query at once on lcmd.
                conn.Open();
                OdbcCommand lcmd = new() {
                    Connection = conn
                };
                // The recursive call takes the else branch because lcmd is now non-null. Its
                // result becomes this call's result.
                var lret = Search(ref lcmd, codice, ref cac, joined, writeLock);
                // The explicit Close runs only on success. If the inner call throws, the using
                // declaration still disposes the connection when the block is left.
                conn.Close();
                return lret;
            }
            else {
                bool found = false;
                string sql;
                sql  = "SELECT * ";
                // SELECT * returns every column of the row. SqlRead is handed ExcludeFields, so
                // the sot_desc properties, which have no column here, are left out of the mapping.
                sql += "FROM admin.caucont1 ";
                sql += "WHERE cac_codice = ?";
                // The lock suffix is never added in joined mode, so a joined read takes no lock
                // even when writeLock is true.
                if (writeLock && !joined) {
                    sql += DbUtils.GetSearchLockString();
                }
                cmd.CommandText = DbUtils.QueryAdapt(sql);
                // Clear is needed because cmd may still carry parameters from an earlier statement
                // on the same command. ODBC binds parameters by position, so the single ? must
                // receive codice alone.
                cmd.Parameters.Clear();
                // Bound as OdbcType.Int, matching the int type of cac_codice.
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                OdbcDataReader reader = cmd.ExecuteReader();
                // The loop reads every returned row, so if more than one came back, the last one
                // read is the one left in cac. found becomes true even when cac is null, which is
                // what gives the existence-only mode.
                while (reader.Read()) {
                    if (cac != null) DbUtils.SqlRead(ref reader, ref cac, ExcludeFields);
                    found = true;
                }
                // The reader is closed before the joined lookups below, which reuse the same cmd
                // and connection for their own queries.
                reader.Close();
                // The joined lookups run only for a row that was found and a non-null target. One
                // SotconDb instance is reused for every slot, and its sot_desc1 is copied into
                // that slot's sot_desc after each call.
                if (found && joined && cac is not null) {
                    SotconDb sot = new();
                    // A slot with cac_mas 0 is skipped and keeps the sot_desc value Initialize
                    // gave it. Example: with cac_mas_00 = 5 and cac_mas_01 = 0, slot 00 triggers a
                    // SotconDb lookup and slot 01 does not.
                    if (cac.cac_mas_00 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_00, cac.cac_con_00, cac.cac_sot_00, ref sot);
                        cac.sot_desc_00 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_01 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_01, cac.cac_con_01, cac.cac_sot_01, ref sot);
                        cac.sot_desc_01 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_02 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_02, cac.cac_con_02, cac.cac_sot_02, ref sot);
                        cac.sot_desc_02 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_03 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_03, cac.cac_con_03, cac.cac_sot_03, ref sot);
                        cac.sot_desc_03 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_04 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_04, cac.cac_con_04, cac.cac_sot_04, ref sot);
                        cac.sot_desc_04 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_05 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_05, cac.cac_con_05, cac.cac_sot_05, ref sot);
                        cac.sot_desc_05 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_06 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_06, cac.cac_con_06, cac.cac_sot_06, ref sot);
                        cac.sot_desc_06 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_07 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_07, cac.cac_con_07, cac.cac_sot_07, ref sot);
                        cac.sot_desc_07 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_08 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_08, cac.cac_con_08, cac.cac_sot_08, ref sot);
                        cac.sot_desc_08 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_09 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_09, cac.cac_con_09, cac.cac_sot_09, ref sot);
                        cac.sot_desc_09 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_10 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_10, cac.cac_con_10, cac.cac_sot_10, ref sot);
                        cac.sot_desc_10 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_11 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_11, cac.cac_con_11, cac.cac_sot_11, ref sot);
                        cac.sot_desc_11 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_12 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_12, cac.cac_con_12, cac.cac_sot_12, ref sot);
                        cac.sot_desc_12 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_13 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_13, cac.cac_con_13, cac.cac_sot_13, ref sot);
                        cac.sot_desc_13 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_14 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_14, cac.cac_con_14, cac.cac_sot_14, ref sot);
                        cac.sot_desc_14 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_15 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_15, cac.cac_con_15, cac.cac_sot_15, ref sot);
                        cac.sot_desc_15 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_16 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_16, cac.cac_con_16, cac.cac_sot_16, ref sot);
                        cac.sot_desc_16 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_17 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_17, cac.cac_con_17, cac.cac_sot_17, ref sot);
                        cac.sot_desc_17 = sot.sot_desc1;
                    }
                    if (cac.cac_mas_18 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_18, cac.cac_con_18, cac.cac_sot_18, ref sot);
                        cac.sot_desc_18 = sot.sot_desc1;
                    }
                    // Last of the twenty slots. Every slot from 00 to 19 is handled the same way,
                    // in ascending order.
                    if (cac.cac_mas_19 != 0) {
                        SotconDb.Search(ref cmd, cac.cac_mas_19, cac.cac_con_19, cac.cac_sot_19, ref sot);
                        cac.sot_desc_19 = sot.sot_desc1;
                    }


                }
                // Returns false when no row matched. cac then still holds the values set by the
                // Initialize call at the top.
                return found;
            }
        }
        // ==========================================================================================
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CauContDb cac, ref Object obj, bool joined = false) {
            // Applies one DbMessage to admin.caucont1 through cmd, which must already be open and
            // non-null, since the statements in the switch use it directly. Trim and ToUpper run
            // first on cac, so the concurrency check, the validation and the generated SQL all see
            // the values those passes produce. Failures surface as RsaException or as a rethrown
            // OdbcException.
            DbUtils.Trim(ref cac);
            DbUtils.ToUpper(ref cac);
            // controllo di avvenuta modifica
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE) {
                // A fresh object is the read target, so the caller's values, including its
                // cac_last_update, are kept for the comparison that follows.
                var wrkcac = new CauContDb();
                // joined is false and writeLock is true, because Search adds the lock clause only
                // for a non-joined read.
                var found = Search(ref cmd, cac.cac_codice, ref wrkcac, false, true);
                if (!found) {
                    // A row that no longer exists is reported as deleted, rather than letting an
                    // UPDATE or DELETE run that would match nothing.
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }
                // The values are nullable DateTime: two nulls compare equal, while a null against
                // a date compares unequal and throws.
                if (wrkcac.cac_last_update != cac.cac_last_update) {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }
            // controlli
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE) {
                #region LOGICHE DI CONTROLLO
                // Validation runs for INSERT and UPDATE only; REWRITE, DELETE, CLEAR and BULK_INS
                // skip it. The description must contain at least one non-whitespace character.
                if (string.IsNullOrWhiteSpace(cac.cac_desc)) {
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({cac.cac_codice}) : desc", RsaException.CampoObbligatorioErr);
                }
                SezioniDb? sez = null;
                // SezioniDb.Search gets cmd and so runs on the same connection, replacing cmd's
                // text and parameters. Every later statement sets both again before it runs.
                if (!SezioniDb.Search(ref cmd, cac.cac_sez, ref sez, false)) {
                    throw new RsaException(RsaException.SezioneMsg + $" ({cac.cac_codice})", RsaException.SezioneErr);
                }

                int ind = 0;
                MastriDb? mas = null;
                // First pass: all twenty cac_mas slots go to MastriDb.Search in slot order,
                // including slots whose value is 0. For an empty slot, the outcome is whatever
                // MastriDb.Search returns for 0. The first failure throws, and no later slot is
                // checked.
                if (!MastriDb.Search(ref cmd, cac.cac_mas_00, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_01, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_02, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_03, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_04, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_05, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_06, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_07, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_08, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_09, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_10, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_11, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_12, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_13, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_14, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_15, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_16, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_17, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_18, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                if (!MastriDb.Search(ref cmd, cac.cac_mas_19, ref mas, false)) {
                    throw new RsaException(RsaException.MastroMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.MastroErr);
                }
                ind = 0;
                ContiDb? con = null;
                // Second pass: each cac_mas/cac_con pair goes through ContiDb, again in slot
                // order. It starts only after every cac_mas value has passed, so a MastroErr in
                // any slot always wins over a ContoErr.
                if (!ContiDb.Search(ref cmd, cac.cac_mas_00, cac.cac_con_00, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_01, cac.cac_con_01, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_02, cac.cac_con_02, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_03, cac.cac_con_03, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_04, cac.cac_con_04, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_05, cac.cac_con_05, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_06, cac.cac_con_06, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_07, cac.cac_con_07, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_08, cac.cac_con_08, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_09, cac.cac_con_09, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_10, cac.cac_con_10, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_11, cac.cac_con_11, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_12, cac.cac_con_12, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_13, cac.cac_con_13, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_14, cac.cac_con_14, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_15, cac.cac_con_15, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_16, cac.cac_con_16, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_17, cac.cac_con_17, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_18, cac.cac_con_18, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }
                if (!ContiDb.Search(ref cmd, cac.cac_mas_19, cac.cac_con_19, ref con, false, false)) {
                    throw new RsaException(RsaException.ContoMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.ContoErr);
                }

                // controllo sottoconti
                ind = 0;
                SotconDb? sot = null;
                // Third pass: each slot's full triple goes through SotconDb. A SotconErr is raised
                // only after every mastro and conto check has passed.
                if (!SotconDb.Search(ref cmd, cac.cac_mas_00, cac.cac_con_00, cac.cac_sot_00, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_01, cac.cac_con_01, cac.cac_sot_01, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_02, cac.cac_con_02, cac.cac_sot_02, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_03, cac.cac_con_03, cac.cac_sot_03, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_04, cac.cac_con_04, cac.cac_sot_04, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_05, cac.cac_con_05, cac.cac_sot_05, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_06, cac.cac_con_06, cac.cac_sot_06, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_07, cac.cac_con_07, cac.cac_sot_07, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_08, cac.cac_con_08, cac.cac_sot_08, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_09, cac.cac_con_09, cac.cac_sot_09, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_10, cac.cac_con_10, cac.cac_sot_10, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_11, cac.cac_con_11, cac.cac_sot_11, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_12, cac.cac_con_12, cac.cac_sot_12, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_13, cac.cac_con_13, cac.cac_sot_13, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_14, cac.cac_con_14, cac.cac_sot_14, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_15, cac.cac_con_15, cac.cac_sot_15, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_16, cac.cac_con_16, cac.cac_sot_16, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_17, cac.cac_con_17, cac.cac_sot_17, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_18, cac.cac_con_18, cac.cac_sot_18, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                if (!SotconDb.Search(ref cmd, cac.cac_mas_19, cac.cac_con_19, cac.cac_sot_19, ref sot, false, false)) {
                    throw new RsaException(RsaException.SotconMsg + $" ({cac.cac_codice}) [{++ind}]", RsaException.SotconErr);
                }
                #endregion
            }

            // A msg value with no case below leaves the method after the checks above without
            // writing anything.
            switch (msg) {
                case DbMessage.DB_INSERT: // inserimento
                    // The insert retries with the next code on every duplicate-key error. It stops
                    // at the first success or at the first other error, which is rethrown.
                    // Example: cac_codice 10, with codes 10 and 11 already stored, ends as 12, and
                    // the caller's object shows 12.
                    for (; ; ) {
                        try {
                            // The statement is rebuilt on each attempt, so the incremented
                            // cac_codice is part of the next INSERT.
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref cac, "admin.caucont1", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException e) {
                            if (DbUtils.IsDupKeyErr(e)) {
                                cac.cac_codice++;
                                continue;
                            }
                            else {
                                throw;
                            }
                        }
                        // This break leaves the retry loop only once ExecuteNonQuery has returned
                        // without throwing. The break after the loop then leaves the switch.
                        break;
                    }
                    break;
                // Bulk import works as an upsert without the concurrency and validation checks. It
                // tries an insert first, and on a duplicate key it updates the existing row with
                // the same code instead of choosing a new code.
                case DbMessage.DB_BULK_INS: // bulk import
                    try {
                        // The SQL is built with DB_INSERT, so the first attempt is the same
                        // statement a normal insert would run.
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref cac, "admin.caucont1", null, ExcludeFields);
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e) {
                        if (DbUtils.IsDupKeyErr(e)) {
                            try { // update
                                // The key value is added after SqlCommand returns, so it comes
                                // last in cmd's parameter list. That matches the trailing ? of the
                                // WHERE clause under ODBC's positional binding.
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cac, "admin.caucont1", "WHERE cac_codice = ?", ExcludeFields);
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = cac.cac_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e2) {
                                // A duplicate-key error on the update itself becomes DuplicateErr
                                // with the code. Any other error is rethrown unchanged.
                                if (DbUtils.IsDupKeyErr(e2)) {
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({cac.cac_codice})", RsaException.DuplicateErr);
                                }
                                else {
                                    throw;
                                }
                            }
                        }
                        else {
                            throw;
                        }
                    }
                    break;
                // UPDATE and REWRITE run the same statement. They differ only earlier in Write:
                // REWRITE gets the concurrency check but not the validation passes.
                case DbMessage.DB_UPDATE: // aggiornamento
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref cac, "admin.caucont1", "WHERE cac_codice = ?", ExcludeFields);
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = cac.cac_codice;
                    // No affected-row count is read, since the locked re-read above has already
                    // confirmed the row exists.
                    cmd.ExecuteNonQuery();

                    break;
                // Deletion is refused while any of four tables still refers to the code:
                // admin.pnota1 by pno_cau, admin.fatture2 by fat_con, admin.fornito1 by for_cac
                // and admin.clienti1 by cli_cac. They are checked in that order, and the first
                // count above zero throws CancelErr with no delete issued.
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR: // cancellazione
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.pnota1 WHERE pno_cau = ?");
                    // Each count query clears the parameters left by the previous statement before
                    // binding the code again to its single ?.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cac.cac_codice;
                    // Convert.ToInt64 accepts whichever numeric type the driver returns for
                    // COUNT(*), so the comparison works whatever type that is.
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_con = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cac.cac_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fornito1 WHERE for_cac = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cac.cac_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.clienti1 WHERE cli_cac = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cac.cac_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    // Reached only when all four counts were zero. The delete runs on the same
                    // cmd, and so on the same connection, straight after the checks.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.caucont1 WHERE cac_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = cac.cac_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
    }

}
