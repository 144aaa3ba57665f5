/*
 * Holds one article's figures as pairs of a double quantity and an int colli count, for esi,
 * ord_cli, ord_for and fab, with its code, two descriptions and img_data.
 */
namespace FacileWebApiService.ViewModel
{
    public class FabbisognoArt
    {
        public string ana_codice { get; set; }
        public string ana_desc1 { get; set; }
        public string ana_desc2 { get; set; }
        public double ana_esi_qta { get; set; }
        public int ana_esi_colli { get; set; }
        public double ana_ord_cli_qta { get; set; }
        public int ana_ord_cli_colli { get; set; }
        public double ana_ord_for_qta { get; set; }
        public int ana_ord_for_colli { get; set; }
        public double ana_fab_qta { get; set; }
        public int ana_fab_colli { get; set; }
        public string img_data { get; set; }

        public FabbisognoArt()
        {
            // C# does not allow `this` to be passed by ref inside a class, so a local copy of the
            // reference is used.
            FabbisognoArt e = this;
            Helpers.DbUtils.Initialize(ref e, false);
        }
    }
}
