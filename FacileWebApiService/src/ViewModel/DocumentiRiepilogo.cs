using System;

namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// Filters of the document summary report (documenti/riepilogo): date range, relation, layout,
    /// register (1-based, 0 all), group, holder, destination, agent, economic category, operator,
    /// sale type and status (1-based, 0 all), with the descriptions printed beside the codes.
    /// </summary>
    public class DocumentiRiepilogo
    {
        public DateTime? data_start { get; set; }
        public DateTime? data_stop { get; set; }
        public int rel { get; set; }
        public int formato { get; set; }
        public int registro { get; set; }
        public string gruppo { get; set; } = "";
        public int cod_cli { get; set; }
        public string des_cli { get; set; } = "";
        public int cod_dst { get; set; }
        public string des_dst { get; set; } = "";
        public int cod_age { get; set; }
        public string des_age { get; set; } = "";
        public int cod_eco { get; set; }
        public string des_eco { get; set; } = "";
        public int cod_ope { get; set; }
        public string des_ope { get; set; } = "";
        public int tipo_ven { get; set; }
        public int stato { get; set; }
    }
}
