using System.Collections.Generic;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// A printed report as the API returns it: the file name and the file's content in Base64.
    /// </summary>
    public class Reports
    {
        public string rep_name { get; set; } = "";
        public string rep_data { get; set; } = "";
        public bool rep_email_sent { get; set; }
    }

    /// <summary>
    /// A record selection formula for the report, or for its subreport when subreport is not empty.
    /// </summary>
    public class Selection
    {
        public string select { get; set; } = "";
        public string subreport { get; set; } = "";
    }

    /// <summary>
    /// A report parameter: its name, the subreport it belongs to ("" for the main report), its type
    /// (STRING, NUMBER, DATE, TIME, LONG) and its value.
    /// </summary>
    public class Parameters
    {
        public string name { get; set; } = "";
        public string subreport { get; set; } = "";
        public string type { get; set; } = "";
        public object pVal { get; set; }
    }

    /// <summary>
    /// An entry of a report request's table list; no caller reads its fields.
    /// </summary>
    public class TableSwitch
    {
    }
}
