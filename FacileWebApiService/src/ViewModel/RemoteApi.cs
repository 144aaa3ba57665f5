namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// Remote FacileWebApiService that a sincronizza call pushes records to: its base path, the
    /// basic-auth user and password, and how many records go in one run (0 means the default).
    /// </summary>
    public class RemoteApi
    {
        public string api_path { get; set; } = "";
        public string user { get; set; } = "";
        public string password { get; set; } = "";
        public int num_records { get; set; }
    }
}
