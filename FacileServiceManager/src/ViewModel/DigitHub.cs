/*
 * Groups three fat_ numeric fields with cli_ and dit_ text fields as plain properties. With no
 * constructor, every string starts null and every number at zero.
 */
namespace FacileServiceManager.ViewModel
{
    public class DigitHub
    {
        public int fat_anno { get; set; }

        public short fat_tipo { get; set; }

        public int fat_n_doc { get; set; }

        public string cli_cod_ipa { get; set; }

        public string cli_pec { get; set; }

        public string cli_cod_destinatario { get; set; }

        public string dit_naz { get; set; }

        public string dit_codfis { get; set; }

        public string dit_tel { get; set; }

        public string dit_email { get; set; }

    }    
}
