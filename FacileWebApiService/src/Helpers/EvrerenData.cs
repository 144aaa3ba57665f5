using System.Collections.Generic;
using System.Dynamic;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// Classe wrapper per la risposta da inviare
    /// ai web service.
    /// </summary>
    public class EvrerenData
    {
        /// <summary>
        /// Total number of records, which can be more than the count in Data.
        /// </summary>
        public long RecordsTotal { get; set; }
        public IList<ExpandoObject> Data { get; set; }
    }
}
