/*
 * Declares two property-only data classes; DigiSyncCli sets defaults, while DigiSyncAuth sets
 * none, so its password string starts null.
 */
using System;

namespace FacileServiceManager.ViewModel
{
    public class DigiSyncAuth
    {
        public string dit_digithub_pwd { get; set; }
    }

    public class DigiSyncCli
    {
        public int cli_codice { get; set; }

        public string cli_piva { get; set; }

        /// <summary>
        /// Starts at zero and empty rather than null, the same way Setup's constructor does.
        /// </summary>
        public DigiSyncCli()
        {
            cli_codice= 0;
            cli_piva = "";
        }
    }

}
