/*
 * Carries the recipient's tax and contact details together with send and test flags, an HTTP
 * status, and separate error counts and message lists for the export and the send steps.
 */
using System;
using System.Collections.Generic;
using System.Net;

using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class XmlDatiTras
    {
        public Int16 formato { get; set; }      // €/£/$/Fr.
        public string naz { get; set; }         // Italia=IT
        public string codfis { get; set; }      // Codice fiscale - Partita IVA
        public string coddst { get; set; }      // Codice Destinatario/Ufficio
        public string tel { get; set; }         // Telefono
        public string email { get; set; }       // Email
        public string pec { get; set; }         // PEC
        public int progr_invio { get; set; }
        public bool send { get; set; }
        public bool force_send { get; set; }
        public bool test { get; set; }
        public HttpStatusCode ath_status { get; set; }
        /// <summary>
        /// Each error count has a matching message list below; the two are kept separately.
        /// </summary>
        public int xml_export_err { get; set; }
        public int xml_send_err { get; set; }
        public List<string> xml_export_err_msg { get; set; }
        public List<string> xml_send_err_msg { get; set; }
        public string xml_data { get; set; }
        public int xml_num_fe { get; set; }
        public DateTime? xml_data_invio { get; set; }

        /// <summary>
        /// The message lists are assigned after DbUtils.Initialize, so they are never null once
        /// constructed and callers can add to them directly.
        /// </summary>
        public XmlDatiTras()
        {
            XmlDatiTras self = this;
            DbUtils.Initialize(ref self);
            xml_export_err_msg = new List<string>();
            xml_send_err_msg = new List<string>();
        }
    }
}
