/*
 * Holds one header record of admin.pnota1 together with its rows from admin.pnotaro2 and each
 * row's PNotaCcoDb entries, and offers static helpers that create, load and check such records
 * over ODBC. Blank prepares a new header with the next free code and twenty empty rows. Search
 * loads a header and, when joined, also fills row_list and every row's pco_list. Squadratura
 * recomputes the "D" and "A" sums from row_list. Blank, Search and Squadratura accept a null
 * command, in which case they open their own connection and call themselves again with a command
 * bound to it. GetProt and AnnoCompetenza derive a protocol number and a year without touching any
 * header instance.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Runtime.Remoting.Messaging;
using System.Web;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public partial class PNotaDb
    {
        /// <summary>
        /// Returns the static column list that Search passes to DbUtils.SqlRead on a plain,
        /// non-joined header read, so those properties are skipped when mapping a pnota1 row.
        /// Joined reads pass null instead.
        /// </summary>
        public static List<string> GetJoinExcludeFields()
        {
            return ExcludeFields;
        }

        /// <summary>
        /// Returns the shared select used for joined header reads. Search appends " WHERE
        /// pno_codice = ?" straight onto it, so the text must be able to take a WHERE clause at its
        /// end.
        /// </summary>
        public static string GetJoinQuery()
        {
            return JoinQuery;
        }

        /// <summary>
        /// Returns the static count statement. Nothing in this class runs it.
        /// </summary>
        public static string GetCountQuery()
        {
            return CountQuery;
        }

        /// <summary>
        /// Key of the header. Blank sets it to the current maximum in admin.pnota1 plus one, and
        /// rows and cco entries point back to it through row_codice and pco_codice.
        /// </summary>
        public int pno_codice { get; set; }
        public int pno_cau { get; set; }
        /// <summary>
        /// After Search reads a record, pno_desc is appended to this field and then emptied, so a
        /// loaded object carries the combined text here.
        /// </summary>
        public string pno_des_cau { get; set; }
        public int pno_reg { get; set; }
        public int pno_rel { get; set; }
        public int pno_cau_iva { get; set; }
        public int pno_cau_riv { get; set; }
        public int pno_sez { get; set; }
        /// <summary>
        /// GetProt computes the next candidate value for this field from the section counters of a
        /// given section, year and register.
        /// </summary>
        public int pno_prot { get; set; }
        public DateTime pno_data { get; set; }
        public string pno_old_doc { get; set; }
        public DateTime? pno_data_doc { get; set; }
        public int pno_cli_for { get; set; }
        public int pno_pag { get; set; }
        public DateTime? pno_data_pag { get; set; }
        /// <summary>
        /// From here each group repeats one name over seven numbered properties, _0 to _6.
        /// </summary>
        public int pno_iva_0 { get; set; }
        public int pno_iva_1 { get; set; }
        public int pno_iva_2 { get; set; }
        public int pno_iva_3 { get; set; }
        public int pno_iva_4 { get; set; }
        public int pno_iva_5 { get; set; }
        public int pno_iva_6 { get; set; }
        public int pno_tip_0 { get; set; }
        public int pno_tip_1 { get; set; }
        public int pno_tip_2 { get; set; }
        public int pno_tip_3 { get; set; }
        public int pno_tip_4 { get; set; }
        public int pno_tip_5 { get; set; }
        public int pno_tip_6 { get; set; }
        public double pno_impo_0 { get; set; }
        public double pno_impo_1 { get; set; }
        public double pno_impo_2 { get; set; }
        public double pno_impo_3 { get; set; }
        public double pno_impo_4 { get; set; }
        public double pno_impo_5 { get; set; }
        public double pno_impo_6 { get; set; }
        public double pno_aliq_0 { get; set; }
        public double pno_aliq_1 { get; set; }
        public double pno_aliq_2 { get; set; }
        public double pno_aliq_3 { get; set; }
        public double pno_aliq_4 { get; set; }
        public double pno_aliq_5 { get; set; }
        public double pno_aliq_6 { get; set; }
        public double pno_imposta_0 { get; set; }
        public double pno_imposta_1 { get; set; }
        public double pno_imposta_2 { get; set; }
        public double pno_imposta_3 { get; set; }
        public double pno_imposta_4 { get; set; }
        public double pno_imposta_5 { get; set; }
        public double pno_imposta_6 { get; set; }
        public double pno_ind_0 { get; set; }
        public double pno_ind_1 { get; set; }
        public double pno_ind_2 { get; set; }
        public double pno_ind_3 { get; set; }
        public double pno_ind_4 { get; set; }
        public double pno_ind_5 { get; set; }
        public double pno_ind_6 { get; set; }
        public double pno_impo_beni_rivendita_0 { get; set; }
        public double pno_impo_beni_rivendita_1 { get; set; }
        public double pno_impo_beni_rivendita_2 { get; set; }
        public double pno_impo_beni_rivendita_3 { get; set; }
        public double pno_impo_beni_rivendita_4 { get; set; }
        public double pno_impo_beni_rivendita_5 { get; set; }
        public double pno_impo_beni_rivendita_6 { get; set; }
        public double pno_impo_altri_acquisti_0 { get; set; }
        public double pno_impo_altri_acquisti_1 { get; set; }
        public double pno_impo_altri_acquisti_2 { get; set; }
        public double pno_impo_altri_acquisti_3 { get; set; }
        public double pno_impo_altri_acquisti_4 { get; set; }
        public double pno_impo_altri_acquisti_5 { get; set; }
        public double pno_impo_altri_acquisti_6 { get; set; }
        public double pno_impo_ricavi_fatture_0 { get; set; }
        public double pno_impo_ricavi_fatture_1 { get; set; }
        public double pno_impo_ricavi_fatture_2 { get; set; }
        public double pno_impo_ricavi_fatture_3 { get; set; }
        public double pno_impo_ricavi_fatture_4 { get; set; }
        public double pno_impo_ricavi_fatture_5 { get; set; }
        public double pno_impo_ricavi_fatture_6 { get; set; }
        public double pno_impo_corrispettivi_0 { get; set; }
        public double pno_impo_corrispettivi_1 { get; set; }
        public double pno_impo_corrispettivi_2 { get; set; }
        public double pno_impo_corrispettivi_3 { get; set; }
        public double pno_impo_corrispettivi_4 { get; set; }
        public double pno_impo_corrispettivi_5 { get; set; }
        public double pno_impo_corrispettivi_6 { get; set; }
        public double pno_impo_indetraibile_0 { get; set; }
        public double pno_impo_indetraibile_1 { get; set; }
        public double pno_impo_indetraibile_2 { get; set; }
        public double pno_impo_indetraibile_3 { get; set; }
        public double pno_impo_indetraibile_4 { get; set; }
        public double pno_impo_indetraibile_5 { get; set; }
        public double pno_impo_indetraibile_6 { get; set; }
        public double pno_impo_ventilato_0 { get; set; }
        public double pno_impo_ventilato_1 { get; set; }
        public double pno_impo_ventilato_2 { get; set; }
        public double pno_impo_ventilato_3 { get; set; }
        public double pno_impo_ventilato_4 { get; set; }
        public double pno_impo_ventilato_5 { get; set; }
        public double pno_impo_ventilato_6 { get; set; }
        public double pno_iva_beni_rivendita_0 { get; set; }
        public double pno_iva_beni_rivendita_1 { get; set; }
        public double pno_iva_beni_rivendita_2 { get; set; }
        public double pno_iva_beni_rivendita_3 { get; set; }
        public double pno_iva_beni_rivendita_4 { get; set; }
        public double pno_iva_beni_rivendita_5 { get; set; }
        public double pno_iva_beni_rivendita_6 { get; set; }
        public double pno_iva_altri_acquisti_0 { get; set; }
        public double pno_iva_altri_acquisti_1 { get; set; }
        public double pno_iva_altri_acquisti_2 { get; set; }
        public double pno_iva_altri_acquisti_3 { get; set; }
        public double pno_iva_altri_acquisti_4 { get; set; }
        public double pno_iva_altri_acquisti_5 { get; set; }
        public double pno_iva_altri_acquisti_6 { get; set; }
        public double pno_iva_ricavi_fatture_0 { get; set; }
        public double pno_iva_ricavi_fatture_1 { get; set; }
        public double pno_iva_ricavi_fatture_2 { get; set; }
        public double pno_iva_ricavi_fatture_3 { get; set; }
        public double pno_iva_ricavi_fatture_4 { get; set; }
        public double pno_iva_ricavi_fatture_5 { get; set; }
        public double pno_iva_ricavi_fatture_6 { get; set; }
        public double pno_iva_corrispettivi_0 { get; set; }
        public double pno_iva_corrispettivi_1 { get; set; }
        public double pno_iva_corrispettivi_2 { get; set; }
        public double pno_iva_corrispettivi_3 { get; set; }
        public double pno_iva_corrispettivi_4 { get; set; }
        public double pno_iva_corrispettivi_5 { get; set; }
        public double pno_iva_corrispettivi_6 { get; set; }
        public double pno_iva_indetraibile_0 { get; set; }
        public double pno_iva_indetraibile_1 { get; set; }
        public double pno_iva_indetraibile_2 { get; set; }
        public double pno_iva_indetraibile_3 { get; set; }
        public double pno_iva_indetraibile_4 { get; set; }
        public double pno_iva_indetraibile_5 { get; set; }
        public double pno_iva_indetraibile_6 { get; set; }
        public double pno_iva_ventilato_0 { get; set; }
        public double pno_iva_ventilato_1 { get; set; }
        public double pno_iva_ventilato_2 { get; set; }
        public double pno_iva_ventilato_3 { get; set; }
        public double pno_iva_ventilato_4 { get; set; }
        public double pno_iva_ventilato_5 { get; set; }
        public double pno_iva_ventilato_6 { get; set; }
        public double pno_tot_imp { get; set; }
        public double pno_tot_iva { get; set; }
        public double pno_tot_esente { get; set; }
        public double pno_tot_non_imp { get; set; }
        public double pno_tot_non_sog { get; set; }
        public double pno_tot_non_82 { get; set; }
        public double pno_tot_det { get; set; }
        public double pno_tot_ind { get; set; }
        public double pno_tot_doc { get; set; }
        public double pno_tot_arr { get; set; }
        /// <summary>
        /// Overwritten by Squadratura with pno_dare minus pno_avere, rounded to two decimals.
        /// </summary>
        public double pno_tot_squ { get; set; }
        public double pno_valuta { get; set; }
        public string pno_des_valuta { get; set; }
        public short pno_moneta { get; set; }
        public int pno_locked { get; set; }
        /// <summary>
        /// Squadratura resets pno_avere and pno_dare and sums them again from row_list, so values
        /// read from the database are replaced whenever it runs.
        /// </summary>
        public double pno_avere { get; set; }
        public double pno_dare { get; set; }
        /// <summary>
        /// Blank sets this to "C". AnnoCompetenza treats only "P" as the previous month; any other
        /// value, null included, means the month of the date.
        /// </summary>
        public string pno_mese_iva { get; set; }
        public short pno_operazione { get; set; }
        public int pno_saved { get; set; }
        public string pno_desc { get; set; }
        public string pno_old_paddoc { get; set; }
        public int pno_trasf { get; set; }
        public int pno_incpag { get; set; }
        public int pno_nosquad { get; set; }
        public short pno_tipo { get; set; }
        public int pno_verifica { get; set; }
        public int pno_hideiva { get; set; }
        public string pno_user { get; set; }
        public DateTime? pno_last_update { get; set; }
        public int pno_agr { get; set; }
        public string pno_num_doc_acc_free { get; set; }
        public DateTime? pno_data_doc_acc { get; set; }
        /// <summary>
        /// Blank sets this to 1 when the regime code from DbUtils.GetImpoOptions is exactly "MC" or
        /// "TC". Otherwise it keeps the value left by initialization.
        /// </summary>
        public int pno_sosp_iva { get; set; }
        public int pno_iva_cassa_185_08 { get; set; }
        public int pno_iva_cassa_83_12 { get; set; }
        public string pno_doc_free { get; set; }
        public string pno_paddoc_free { get; set; }
        public bool pno_doc_riepilogativo { get; set; }
        public bool pno_iva_non_esposta { get; set; }
        public bool pno_autofattura { get; set; }
        public bool pno_reverse_charge { get; set; }
        public short pno_noleggio_leasing { get; set; }
        public short pno_beni_servizi { get; set; }
        public bool pno_split_payment { get; set; }
        public double pno_iva_split_payment_0 { get; set; }
        public double pno_iva_split_payment_1 { get; set; }
        public double pno_iva_split_payment_2 { get; set; }
        public double pno_iva_split_payment_3 { get; set; }
        public double pno_iva_split_payment_4 { get; set; }
        public double pno_iva_split_payment_5 { get; set; }
        public double pno_iva_split_payment_6 { get; set; }
        public bool pno_esc_spesometro { get; set; }
        
        // CUSTOM - campi non in database
        public string pno_num_doc_acc { get; set; }
        public string pno_doc { get; set; }
        public string pno_paddoc { get; set; }
        public DateTime? pno_d_comp { get; set; }
        
        // CUSTOM - pnota1 joined
        public string cli_for { get; set; }
        
        // CUSTOM - pnota1 joined
        public string pag_desc { get; set; }

        public GenScadenze sca_data { get; set; }

        /// <summary>
        /// Null until filled. Blank appends twenty empty rows, Search loads the stored rows in
        /// row_idx order, and Squadratura sums row_importo over it.
        /// </summary>
        public List<PNotaRowDb> row_list { get; set; } 

        /// <summary>
        /// DbUtils.Initialize takes its argument by ref, and this cannot be passed by ref inside a
        /// class, so a local holding the same reference is passed instead.
        /// </summary>
        public PNotaDb()
        {
            var self = this;
            DbUtils.Initialize(ref self);
        }

        public static string GetTableDescription()
        {
            return "Testate Prima Nota";
        }

        /// <summary>
        /// Prepares pno, which must already be an instance, as a new header: next code, section 1,
        /// current date and time, mese_iva "C", the suspension flag from the regime, and twenty
        /// rows. It reads admin.pnota1 but writes nothing.
        /// </summary>
        public static void Blank(ref OdbcCommand cmd, ref PNotaDb pno)
        {
            // Without a command, a connection is opened for this call only and the method
            // re-enters with a command bound to it. The caller's cmd stays null, and the using
            // block disposes the connection.
            if(cmd == null)
            {
                

                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var cmd2 = new OdbcCommand(){Connection = conn};

                    Blank(ref cmd2, ref pno);
                    
                    conn.Close();
                }
            }
            else
            {

                // Starting at 1 and adding MAX(pno_codice) gives the next code. COALESCE turns an
                // empty table into 0, so the first header gets 1; with a highest code of 41 the
                // new one gets 42.
                pno.pno_codice = 1;

                // ricavo progressivo massimo
                cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(pno_codice),0) AS codice FROM admin.pnota1");
                // The command may carry parameters from an earlier query, so they are dropped.
                // This query takes none.
                cmd.Parameters.Clear();
                // ExecuteScalar returns an object whose numeric type depends on the driver, so it
                // goes through Convert.ToInt64 before being narrowed to int.
                pno.pno_codice += (int)Convert.ToInt64(cmd.ExecuteScalar());
                pno.pno_sez = 1;
                pno.pno_data = DateTime.Now;
                pno.pno_mese_iva = "C";

                // The comparison is ordinal and case-sensitive, so a lower-case "mc" does not
                // match. GetImpoOptions is called once for each check.
                if (string.CompareOrdinal(DbUtils.GetImpoOptions().dit_cod_regime, "MC") == 0)
                {
                    pno.pno_sosp_iva = 1;
                }

                if (string.CompareOrdinal(DbUtils.GetImpoOptions().dit_cod_regime, "TC") == 0)
                {
                    pno.pno_sosp_iva = 1;
                }

                // Live Impo 20 righe per ogni testata prima nota
                for (var i = 0; i < 20; i++)
                {

                    // Each row is tied to the header by the code just computed and numbered 0 to
                    // 19. It gets an empty pco_list so callers can add entries without a null
                    // check.
                    var row = new PNotaRowDb
                    {
                        row_codice = pno.pno_codice,
                        row_idx = i
                    };

                    if (row.pco_list == null)
                    {
                        row.pco_list = new List<PNotaCcoDb>();
                    }

                    // If pno already held rows, the twenty new ones are appended after them rather
                    // than replacing them.
                    if (pno.row_list == null)
                    {
                        pno.row_list = new List<PNotaRowDb>();
                    }

                    pno.row_list.Add(row);
                
                }


                //pno_sosp_iva - deriva da regime IVA impostazioni ditta
            }
        }


        //*******************************************
        // Restituisce il progressivo di testata per il
        // un certo tipo registro iva in una determinata sezione
        //********************************************
        public static int GetProt(ref OdbcCommand cmd, int sez, int anno, int reg)
        {
            // Reads the counters of section sez for year anno and returns the stored progressive
            // for register reg plus one. It only reads, so the counter is not advanced. It returns
            // 0 when sez or anno is 0 or reg is not one of the six handled registers, and 1 when
            // the section is not found.
            int prot = 1;



            // se sezione = 0 -> IVA non gestita

            if (sez == 0)
                return 0;

            if (anno == 0)
                return 0;


            // Filled in place by TotSezioniDb.Search when the section exists.
            var sezIvaDb = new TotSezioniDb();
            

            // controllo se la sezione esiste nel gestionale
            if (!TotSezioniDb.Search(ref cmd, sez, anno, ref sezIvaDb))
            {
                return prot;  // ritorno 1 come numero protocollo
            }

            // The six registers map in order onto tse_prog_iva_0 to tse_prog_iva_5. For example,
            // Reg_Iva2 with tse_prog_iva_1 at 17 gives 18.
            switch (reg)
            {
                case GenericData.Reg_Iva1:  // 2
                    prot = sezIvaDb.tse_prog_iva_0 + 1;
                    break;

                case GenericData.Reg_Iva2:  // 3
                    prot = sezIvaDb.tse_prog_iva_1 + 1;
                    break;

                case GenericData.Reg_Iva3:  // 4
                    prot = sezIvaDb.tse_prog_iva_2 + 1;
                    break;

                case GenericData.Reg_noIva1:    // 5 no iva
                    prot = sezIvaDb.tse_prog_iva_3 + 1;
                    break;

                case GenericData.Reg_noIva2:    // 6 no iva
                    prot = sezIvaDb.tse_prog_iva_4 + 1;
                    break;

                case GenericData.Reg_noIva3:    // 7 no iva
                    prot = sezIvaDb.tse_prog_iva_5 + 1;
                    break;

                default:
                    prot = 0;
                    break;

            } // End switch reg

            return prot;

        } // End GetProt

        //***********************************************
        // Ritorna l'anno di competenza della registrazione prima nota
        public static int AnnoCompetenza(DateTime data, string meseIva)
        {

            // Returns the year of data, or one less when meseIva is "P" and data falls in January,
            // because stepping back from month 1 gives month 0. A March date with "P" still gives
            // its own year. Any other meseIva leaves the month alone, and CompareOrdinal does not
            // throw on null.
            var comp_anno = data.Year;
            var comp_mese = data.Month;

            // C = competenza mese corrente
            if (string.CompareOrdinal(meseIva, "P") == 0)
            {
                comp_mese--;
            }

            // Since Month runs from 1 to 12, this branch is reached only from January with "P".
            if (comp_mese <= 0)
            {
                comp_anno--;
            }


            return comp_anno;

        }


        // Ricerca
        public static bool Search(ref  OdbcCommand cmd, int codice, ref PNotaDb pno, bool joined = false, bool writeLock = false)
        {

            // Loads header codice into pno and returns whether admin.pnota1 has it. pno is reset
            // first whenever it is not null, so after a miss it holds only initialized values.
            // Passing a null pno turns the call into an existence check.
            if (pno != null)
            {
                DbUtils.Initialize(ref pno);
            }

            // Code 0 returns true without any query, leaving pno freshly reset, so callers get a
            // blank header rather than a miss.
            if (codice == 0)
                return true;

            // Same pattern as Blank: a private connection for this call, with the result taken
            // before the connection is disposed.
            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var cmd2 = new OdbcCommand() { Connection = conn };
                    var res = Search(ref cmd2, codice, ref pno, joined, writeLock);
                    conn.Close();
                    return res;
                }
            }

            string query;

            if (joined)
            {
                query = JoinQuery + " WHERE pno_codice = ?";
            }
            else
            {
                query = "SELECT * FROM admin.pnota1 WHERE pno_codice = ?";
            }

            // The lock suffix is added only to the plain select. A joined read never gets it, even
            // when writeLock is true.
            if (writeLock && !joined)
            {
                query += DbUtils.GetSearchLockString();
            }

            cmd.CommandText = DbUtils.QueryAdapt(query, 1);
            
            cmd.Parameters.Clear();
            // ODBC binds ? placeholders by position, not by name. The single parameter fills the
            // single placeholder.
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            
            var dr = cmd.ExecuteReader();

            // found comes from HasRows before any row is read, so it is also set when pno is null
            // and nothing is mapped.
            var found = dr.HasRows;
            
            while (pno != null && dr.Read())
            {
                // On a plain read, ExcludeFields are skipped; on a joined read, every column of
                // the join is mapped.
                DbUtils.SqlRead(ref dr, ref pno, joined ? null : ExcludeFields);

                pno.pno_des_cau += pno.pno_desc;

                pno.pno_desc = "";



            }

            // The reader is closed before the same command runs its next query, because an ODBC
            // connection allows only one open reader at a time.
            dr.Close();

            
            // Se possiamo cerchiamo anche tutte le informazioni 
            // delle righe di ogni registrazione prima nota
            if (pno != null & joined)
            {
                // The rows are read anew, not added to those the object already holds.
                pno.row_list = null;
                // Rows arrive in row_idx order, so their position in row_list follows row_idx
                // whenever the stored indexes start at 0 without gaps.
                query = "SELECT * FROM admin.pnotaro2 WHERE row_codice = ? ORDER BY row_codice, row_idx";
                cmd.CommandText = DbUtils.QueryAdapt(query);

                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

                dr = cmd.ExecuteReader();
                while (dr.Read())
                {

                    var row = new PNotaRowDb();
                    DbUtils.SqlRead(ref dr, ref row, PNotaRowDb.GetJoinExcludeFields());

                    if (row.pco_list == null)
                    {
                        row.pco_list = new List<PNotaCcoDb>();
                    }

                    if (pno.row_list == null)
                    {
                        pno.row_list = new List<PNotaRowDb>();
                    }

                    pno.row_list.Add(row);

                }

                dr.Close();

                // row_list stays null when the header has no stored rows, and then the cco query
                // is skipped entirely.
                if (pno.row_list != null)
                {
                    // All cco entries of the header are fetched in one query, ordered so that each
                    // row's list ends up in pco_idx order.
                    query = PNotaCcoDb.GetJoinQuery() + " WHERE pco_codice = ? ORDER BY pco_codice, pco_row, pco_idx";
                    cmd.CommandText = DbUtils.QueryAdapt(query);

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        var cco = new PNotaCcoDb();
                        DbUtils.SqlRead(ref dr, ref cco);

                        // Each entry goes to the first row with the same code and row_idx; for
                        // example, pco_row 3 lands in the row with row_idx 3. An entry whose
                        // pco_row matches no row is read and dropped. The rows are scanned once
                        // for every entry.
                        foreach (var row in pno.row_list)
                        {

                            if ((cco.pco_codice == row.row_codice) && (cco.pco_row == row.row_idx))
                            {
                                if (row.pco_list == null)
                                {
                                    row.pco_list = new List<PNotaCcoDb>();
                                }

                                row.pco_list.Add(cco);
                                break;
                            }

                        }
                    }

                    dr.Close();


                }
            }

            // The result reflects only the header query, so a joined read that finds no rows still
            // returns true.
            return found;

        } // Fine Search


        //************************************************
        //verifica Quadratura documento
        public static bool Squadratura(ref OdbcCommand cmd, ref PNotaDb pno)
        {

            // Recomputes the "D" and "A" sums of pno from row_list and stores their rounded
            // difference in pno_tot_squ. It returns true when TestIfZero, with two decimals, does
            // not report that difference as zero. A null command is handled with a private
            // connection, as in Blank.
            if (cmd == null)
            {


                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var cmd2 = new OdbcCommand(){Connection = conn};

                    var res = Squadratura(ref cmd2, ref pno);

                    conn.Close();

                    return res;
                }

            }

            
            // The totals are reset first so that repeated calls do not accumulate.
            pno.pno_dare = 0;
            pno.pno_avere = 0;

            if (pno.row_list != null)
            {
                foreach (var row in pno.row_list)
                {
                    // Rows whose row_tipo is neither "D" nor "A", null included, add to neither
                    // sum. The comparison is culture-sensitive and case-sensitive.
                    if (string.Compare(row.row_tipo, "D", StringComparison.CurrentCulture) == 0)
                    {
                        pno.pno_dare += row.row_importo;
                    }
                    else if (string.Compare(row.row_tipo, "A", StringComparison.CurrentCulture) == 0)
                    {
                        pno.pno_avere += row.row_importo;
                    }
                }
            }


            // Example: "D" rows of 120.5 and 30 against one "A" row of 150.5 give 0, so the method
            // returns false; "D" 100 against "A" 99.9 gives 0.1, so it returns true. Midpoints
            // round away from zero rather than to even.
            pno.pno_tot_squ = Math.Round(pno.pno_dare - pno.pno_avere, 2, MidpointRounding.AwayFromZero);
            
            if (!pno.pno_tot_squ.TestIfZero(2))
            {
                return true;
            }

            return false;


        } // Fine squadratura

    }
}
