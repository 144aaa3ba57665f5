namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// A customer as a phone-system contact (api/contacts): each property is read from the column
    /// of the same name in the query.
    /// </summary>
    public class Contact
    {
        public int id { get; set; }
        public string lastname { get; set; } = "";
        public string firstname { get; set; } = "";
        public string company { get; set; } = "";
        public string email { get; set; } = "";
        public string businessphone { get; set; } = "";
        public string businessphone2 { get; set; } = "";
        public string mobilephone { get; set; } = "";
        public string mobilephone2 { get; set; } = "";
        public string url { get; set; } = "";
        public string customvalue { get; set; } = "";
    }
}
