namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// A file sent to the client: its name and its bytes in base64.
    /// </summary>
    public class FileDownload
    {
        public string file_name { get; set; } = "";
        public string file_data { get; set; } = "";
    }
}
