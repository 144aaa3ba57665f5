/*
 * Carries anno, tipo, codice, cod_1 and codalpha plus an RsaResponse; codalpha starts empty rather
 * than null.
 */
namespace FacileServiceManager.Sincro
{
    //Superclasse per la sincronizzazione delle tabelle.
    public class TableSync
    {
        public int anno { get; set; }
        public short tipo { get; set; }
        public int codice { get; set; }
        public int cod_1 { get; set; }
        public string codalpha { get; set; } = "";
        public RsaResponse ex { get; set; }
    }
}
