namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// One row of the global search (api/cerca): the kind of record (tbl_id, tbl_name), its code,
    /// two description lines, stock in the warehouse and in all, price and fidelity card.
    /// </summary>
    public class Search
    {
        public int tbl_id { get; set; }
        public string tbl_name { get; set; } = "";
        public string codice { get; set; } = "";
        public string des1 { get; set; } = "";
        public string des2 { get; set; } = "";
        public double esidep { get; set; }
        public double esiall { get; set; }
        public double price { get; set; }
        public string tessera { get; set; } = "";
    }
}
