namespace FacileWebApiService.Models {
    using FacileWebApiService.Helpers;
    using System;
    using System.Data.Odbc;
    using System.Web.Http;

    /// <summary>
    /// Descrizione anagrafica contratto cliente
    /// </summary>
    public class ContrattiCliDb {

        #region # Properties #
        /// <summary>
        /// Codice
        /// </summary>
        [RsaDb("ccl_codice")]
        public int       ccl_codice           { get; set; }

        /// <summary>
        /// Codice cliente
        /// </summary>
        [RsaDb("ccl_cli", true, false, true)]
        [RsaRequired("Cliente")]
        public int       ccl_cli              { get; set; }

        /// <summary>
        /// Anno
        /// </summary>
        [RsaDb("ccl_anno", true)]
        public int       ccl_anno             { get; set; }

        /// <summary>
        /// Tipologia
        /// -  0 --> Contratto per famiglia
        /// -  1 --> Contratto per listino
        /// -  2 --> Contratto per fornitore
        /// -  3 --> Contratto per gruppo merceologico
        /// </summary>
        [RsaDb("ccl_tipo", true, false, true)]
        public short     ccl_tipo             { get; set; }

        /// <summary>
        /// Applica
        /// -  0 --> Applica sconto contrattuale per famiglia
        /// -  1 --> Applica sconto contrattuale per listino
        /// -  2 --> Applica sconto contrattuale per fornitore
        /// -  3 --> Applica sconto contrattuale per gruppo merceologico
        /// </summary>
        [RsaDb("ccl_applica", true)]
        public short     ccl_applica          { get; set; }

        /// <summary>
        /// Codice rappresentante
        /// </summary>
        [RsaDb("ccl_rep", true)]
        public int       ccl_rep              { get; set; }

        /// <summary>
        /// Gruppo merceologico
        /// </summary>
        [RsaDb("ccl_mer", true)]
        public int       ccl_mer              { get; set; }

        /// <summary>
        /// Codice deposito
        /// </summary>
        [RsaDb("ccl_dep", true)]
        public int       ccl_dep              { get; set; }

        /// <summary>
        /// Codice articolo
        /// </summary>
        [RsaDb("ccl_art", true)]
        public string    ccl_art              { get; set; }

        /// <summary>
        /// Sconto
        /// </summary>
        [RsaDb("ccl_sconto", true)]
        public double    ccl_sconto           { get; set; }

        /// <summary>
        /// Note
        /// </summary>
        [RsaDb("ccl_note", true)]
        public string    ccl_note             { get; set; }

        /// <summary>
        /// Secondo sconto
        /// </summary>
        [RsaDb("ccl_sconto2", true)]
        public double    ccl_sconto2          { get; set; }

        /// <summary>
        /// Terzo sconto
        /// </summary>
        [RsaDb("ccl_sconto3", true)]
        public double    ccl_sconto3          { get; set; }

        /// <summary>
        /// utente
        /// </summary>
        [RsaDb("ccl_user", false)]
        [RsaWritable(false)]
        public string    ccl_user             { get; set; }

        /// <summary>
        /// Data ultimo aggiornamento
        /// </summary>
        [RsaDb("ccl_last_update", false)]
        [RsaWritable(false)]
        public DateTime? ccl_last_update      { get; set; }

        /// <summary>
        /// E' stato forzato il listino in vendita
        /// </summary>
        [RsaDb("ccl_forza_lis", true)]
        public bool      ccl_forza_lis        { get; set; }

        /// <summary>
        /// Codice listino
        /// </summary>
        [RsaDb("ccl_lis", true)]
        public int       ccl_lis              { get; set; }

        /// <summary>
        /// Codice stagione
        /// </summary>
        [RsaDb("ccl_sta", true)]
        public int       ccl_sta              { get; set; }

        /// <summary>
        /// Codice fornitore
        /// </summary>
        [RsaDb("ccl_forn", true)]
        public int       ccl_forn             { get; set; }

        /// <summary>
        /// Codice marca
        /// </summary>
        [RsaDb("ccl_mar", true)]
        public int       ccl_mar              { get; set; }

        #endregion # Properties #

        #region # Constructors #
        
 		public ContrattiCliDb() 		{ ContrattiCliDb self = this; DbUtils.Initialize <ContrattiCliDb>(ref self); }

		#endregion #Constructors#

		public static string GetTableDescription() { return "Contratti Clienti";    }

		public static bool Search(ref OdbcCommand cmd, int codice, ref ContrattiCliDb ccl, bool writeLock = false) {
            if(ccl != null) DbUtils.Initialize<ContrattiCliDb>(ref ccl);
            if(codice == 0) return true;

            if (cmd == null) {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString())) {
                    conn.Open();

                    OdbcCommand new_cmd = new OdbcCommand { Connection = conn };
                    bool retValue       = Search(ref new_cmd, codice, ref ccl, writeLock);

                    conn.Close();
                    return retValue;
                }
            }
            else {
                string sqlCommand       = "SELECT * FROM admin.contrcli WHERE ccl_codice = ?";

                if (writeLock)
                    sqlCommand          += DbUtils.GetSearchLockString();

                cmd.CommandText         = DbUtils.QueryAdapt(sqlCommand, 1);
                cmd.Parameters.Clear();
	            cmd.Parameters.Add("@codice", OdbcType.Int).Value    = codice;

	            OdbcDataReader reader   = cmd.ExecuteReader();
	            bool retValue           = reader.HasRows;

	            while (ccl != null && reader.Read())
                    DbUtils.SqlRead<ContrattiCliDb>(ref reader, ref ccl, null);

                reader.Close();
                return retValue;
            }
        }
    }
}
