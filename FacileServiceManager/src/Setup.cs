/*
 * Holds one set of service settings as plain read-write properties, with no logic beyond the
 * constructor's defaults. The properties fall into groups: operation, command line and working
 * directory; read, write and log write path, user and pwd triples; cliente, store and cassa
 * numbers; logging; retry and overlap limits; and the tables list.
 */
using System;
using System.Collections.Generic;

namespace FacileServiceManager
{
    public class Setup
    {
        public string operation { get; set; }
        public string command_line { get; set; }
        public string working_directory { get; set; }
        public string remote_path { get; set; }
        public string local_path { get; set; }
        public string partita_iva { get; set; }
        public int cod_abilitazione { get; set; }
        /// <summary>
        /// Nullable so that an unset start can be told apart from any real date and time; the
        /// constructor leaves it null.
        /// </summary>
        public DateTime? start_date_time { get; set; }
        public int start_delay { get; set; }
        public int restart_delay { get; set; }

        public string read_path { get; set; }
        public string read_user { get; set; }
        public string read_pwd { get; set; }

        public string write_path { get; set; }
        public string write_user { get; set; }
        public string write_pwd { get; set; }

        public string log_write_path { get; set; }
        public string log_write_user { get; set; }
        public string log_write_pwd { get; set; }

        public int cliente { get; set; }

        public int store { get; set; }
        public string store_desc { get; set; }
        public int cassa { get; set; }

        public string log_path { get; set; }
        public int verbose { get; set; }

        public int max_retries_days { get; set; }
        public int max_overlap_minutes { get; set; }
        public bool varia_codici { get; set; }
        /// <summary>
        /// TableId names (F_BANCHE, ...) a DATASYNC copies, in this order; empty: every table.
        /// </summary>
        public List<string> tables { get; set; }

        /// <summary>
        /// Every string starts empty and every int at zero, except max_retries_days (2) and
        /// max_overlap_minutes (30). start_date_time stays null and tables gets an empty list, so a
        /// new instance holds no null string or list until a caller assigns one.
        /// </summary>
        public Setup()
        {
            operation = "";
            command_line = "";
            remote_path = "";
            local_path = ""; 
            partita_iva = "";
            working_directory = "";
            start_date_time = null;
            start_delay = 0;
            restart_delay = 0;
            cod_abilitazione = 0;
            read_path = "";
            read_user = "";
            read_pwd = "";
            write_path = "";
            write_user = "";
            write_path = "";
            write_pwd = "";
            log_write_path = "";
            log_write_user = "";
            log_write_pwd = "";
            cliente = 0; 
            store = 0; 
            cassa = 0; 
            log_path = "";
            store_desc = "";
            verbose = 0;
            max_retries_days = 2;
            max_overlap_minutes = 30;
            varia_codici = false;
            tables = new List<string>();

        }  
    }
}
