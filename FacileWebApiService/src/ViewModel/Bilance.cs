namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// One scale of cfg\bilance.json: codice picks it, con_type and bil_type say how it is read
    /// (serial port COM{com_port}, the network address remote_ip:remote_port, or another
    /// FacileWebApiService at remote_ip:remote_port whose scale is remote_codice).
    /// </summary>
    public class Bilance
    {
        public int codice { get; set; }
        public WieightConType con_type { get; set; }
        public WieightType bil_type { get; set; }
        public int com_port { get; set; }
        public string remote_ip { get; set; } = "";
        public int remote_port { get; set; }
        public string remote_user { get; set; } = "";
        public string remote_password { get; set; } = "";
        public int remote_codice { get; set; }
    }
}
