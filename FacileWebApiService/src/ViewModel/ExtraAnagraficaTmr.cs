/*
 * Holds the mail, tel and fax strings of an anagrafica record, passed to DbUtils.Initialize when
 * constructed.
 */
using System.Web;

namespace FacileWebApiService.ViewModel
{
    public class ExtraAnagraficaTmr
    {
        public string mail { get; set; }
        public string tel { get; set; }
        public string fax { get; set; }
        public ExtraAnagraficaTmr()
        {
            ExtraAnagraficaTmr e = this;
            Helpers.DbUtils.Initialize(ref e, false);
        }
    }
}
