using System;
using System.Collections.Generic;
using System.Net;

namespace FacileServiceManager.ViewModel
{
    //Contiene i dati di trasmissione sxml e i parametri correnti della servizio.
    public class XmlDatiTras
    {
        //dati xml
        public short formato { get; set; }          //0=xml2015/pa, 1=xml2018/pr

        public string naz { get; set; }
        public string codfis { get; set; }
        public string coddst { get; set; }
        public string tel { get; set; }
        public string email { get; set; }
        public string pec { get; set; }

        //Progressivo di invio
        public int progr_invio { get; set; }

        //Stato dell'export
        public bool send { get; set; }           //true se da inviare.
        /// <summary>
        /// Kept separate from send so a forced send can be told apart from a normal one.
        /// </summary>
        public bool force_send { get; set; }     //true se da inviare forzatamente
        public bool test { get; set; }           //test
        //Stato del server
        public HttpStatusCode ath_status { get; set; }
        //Contatore errore export
        public int xml_export_err { get; set; }
        /// <summary>
        /// Export and send failures are counted apart; each counter pairs with the message list of
        /// the same prefix.
        /// </summary>
        public int xml_send_err { get; set; }
        //messaggi errore export
        public List<string> xml_export_err_msg { get; set; }
        /// <summary>
        /// Both lists start empty, never null, so messages can be added without a null check.
        /// </summary>
        public List<string> xml_send_err_msg { get; set; }
        //data xml inviati
        public string xml_data { get; set; }
        //dati invio
        public int xml_num_fe { get; set; }
        /// <summary>
        /// Null until a send has been recorded.
        /// </summary>
        public DateTime? xml_data_invio { get; set; }

        public XmlDatiTras()
        {
            formato = 0;            //0=xml2015/pa, 1=xml2018/pr
            naz = "";
            codfis = "";
            coddst = "";
            tel = "";
            email = "";
            pec = "";
            progr_invio = 0;
            send = false;           //true se da inviare.
            force_send = false;     //true se da inviare forzatamente
            test = false;
            // Starts as OK, so reading it before any call to the server reports success.
            ath_status = HttpStatusCode.OK;
            xml_export_err = 0;     //Contatore errore export
            xml_send_err = 0;
            xml_export_err_msg = new List<string>(); //messaggi errore export
            xml_send_err_msg = new List<string>(); //messaggi errore invio
            xml_data = "";             //data xml inviati
            xml_num_fe = 0;         //dati invio
            xml_data_invio = null;
        }

    }

    public class DigiSyncAuth
    {
        public string dit_digithub_pwd { get; set; }
    }

    public class DigiSyncCli
    {
        public int cli_codice { get; set; }

        public string cli_piva { get; set; }

        public DigiSyncCli()
        {
            cli_codice= 0;
            cli_piva = "";
        }
    }

}
