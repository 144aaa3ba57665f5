/*
 * Holds one operation record made of integer keys, description and user text, four nullable
 * timestamps and five integer counters. The constructor calls Initialize, so a new instance starts
 * with zeros, empty strings and nulls, and its two string properties are never null until
 * something assigns them.
 */
using System;

namespace FacileServiceManager.Models
{
    public class OperationDb
    {   
        public OperationDb() { Initialize(); }

        public int ope_codice { get; set; }
        public int ope_store { get; set; }
        public int ope_cassa { get; set; }
        public int ope_table { get; set; }
        public string ope_desc { get; set; }
        public string ope_user { get; set; }
        /// <summary>
        /// These are nullable so that a time that has not been set stays null instead of
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? ope_created_at { get; set; }
        public DateTime? ope_last_update { get; set; }
        public DateTime?  ope_last_start_run { get; set; }
        public DateTime?  ope_last_end_run { get; set; }
        public int  ope_read_api_com_err { get; set; }
        public int  ope_write_api_com_err { get; set; }
        public int  ope_data_err { get; set; }
        public int  ope_read_rec { get; set; }
        public int  ope_write_rec { get; set; }

        /// <summary>
        /// Initialize is public, so calling it again on an existing instance resets every property,
        /// including setting the timestamps back to null.
        /// </summary>
        public void Initialize()
        {
            ope_codice = 0;
            ope_store = 0;
            ope_cassa = 0;
            ope_table = 0;
            ope_desc = "";
            ope_user = "";
            ope_created_at = null;
            ope_last_update = null;
            ope_last_start_run = null;
            ope_last_end_run = null;
            ope_read_api_com_err = 0;
            ope_write_api_com_err = 0;
            ope_data_err = 0;
            ope_read_rec = 0;
            ope_write_rec = 0;
        }
    }
}
