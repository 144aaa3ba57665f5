/*
 * Plain data holder whose string fields default to empty and whose integer fields default to zero,
 * with no behaviour of its own.
 */
namespace FacileWebApiService.Models
{
    public class Polymer
    {
        public string codice { get; set; } = "";
        public string desc1 { get; set; } = "";
        public string desc2 { get; set; } = "";
        public int iva { get; set; }
        public string iva_desc { get; set; } = "";
        public int tip { get; set; }
        public int qta { get; set; }
        public int num_car { get; set; }
    }
}
