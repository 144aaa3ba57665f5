/*
 * Holds one message record: the msg_ columns plus cli_desc, token, link and azienda. The
 * constructor runs DbUtils.Initialize on each new instance.
 */
using FacileWebApiService.Helpers;
using System;

namespace FacileWebApiService.Models
{
    public class MessaggiDb
    {
        public int msg_codice { get; set; }
        public short msg_tipo { get; set; }
        /// <summary>
        /// msg_data and the other value-type fields cannot be null; only the two trailing
        /// timestamps are nullable.
        /// </summary>
        public DateTime msg_data { get; set; }
        public int msg_cli { get; set; }
        public int msg_qta { get; set; }
        public string msg_numtel { get; set; }
        public string msg_ip_address { get; set; }
        public string msg_agent { get; set; }
        public string msg_user { get; set; }
        public DateTime? msg_created_at { get; set; }
        public DateTime? msg_last_update { get; set; }

        // Campo de join
        public string cli_desc { get; set; }
        public string token { get; set; }
        public string link { get; set; }
        public string azienda { get; set; }

        public MessaggiDb()
        {
            MessaggiDb item = this;
            DbUtils.Initialize(ref item);
        }
    } 
}
