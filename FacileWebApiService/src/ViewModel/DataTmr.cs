/*
 * Holds a nullable date with a timezone type and timezone name, set up through DbUtils.Initialize
 * when constructed.
 */
using System;
using System.Web;

namespace FacileWebApiService.ViewModel
{
    public class DataTmr
    {
        public DateTime? date { get; set; }
        public int timezone_type { get; set; }
        public string timezone { get; set; }
        public DataTmr()
        {
            DataTmr e = this;
            Helpers.DbUtils.Initialize(ref e, false);
        }
    }
}
