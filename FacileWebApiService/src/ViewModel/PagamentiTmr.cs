/*
 * Holds one payment: importo and metodo, with the due date and the settlement date as nested
 * DataTmr objects, passed to DbUtils.Initialize when constructed.
 */
using System.Web;

namespace FacileWebApiService.ViewModel
{
    public class PagamentiTmr
    {
        public DataTmr data_scadenza { get; set; } // Istanze di ViewModels
        public double importo { get; set; }
        public string metodo { get; set; }
        public DataTmr data_saldo { get; set; }  // Istanze di ViewModels
        public PagamentiTmr()
        {
            PagamentiTmr e = this;
            Helpers.DbUtils.Initialize(ref e, false);
        }
    }
}
