namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// A file asked for by its path on the server.
    /// </summary>
    public class RsaDownloadRequest
    {
        public string path { get; set; } = "";
    }
}
