/*
 * Plain data holder for one totals row: cod_iva and des_iva with imponibile, aliquota, imposta and
 * totale values.
 */
namespace FacileWebApiService.Models
{
    public class CaricoTotals
    {
        public int cod_iva { get; set; }
        public string des_iva { get; set; }
        public double imponibile { get; set; }
        public double aliquota { get; set; }
        public double imposta { get; set; }
        public double totale { get; set; }
    }
}
