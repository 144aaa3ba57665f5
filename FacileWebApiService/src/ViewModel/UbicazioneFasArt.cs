/*
 * Pairs an article's code, descriptions and img_data with its ubi_ubicazione string; the
 * constructor passes itself to DbUtils.Initialize through a local.
 */
namespace FacileWebApiService.ViewModel
{
    public class UbicazioneFasArt
    {
        public string ana_codice { get; set; }
        public string ana_desc1 { get; set; }
        public string ana_desc2 { get; set; }
        public string ubi_ubicazione { get; set; }
        public string img_data { get; set; }

        public UbicazioneFasArt()
        {
            UbicazioneFasArt e = this;
            Helpers.DbUtils.Initialize(ref e, false);
        }
    }
}
