using System.Collections.Generic;
using FacileWebApiService.Models;

namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// An article as shown from its QR code (api/qrcode/get): its descriptions and web notes, its
    /// images and the files kept for it (and for the given serial number).
    /// </summary>
    public class QrCode
    {
        public string ana_codice { get; set; } = "";
        public string ana_desc1 { get; set; } = "";
        public string ana_desc2 { get; set; } = "";
        public string matricola { get; set; } = "";
        public string img_data { get; set; }
        public string web_title { get; set; } = "";
        public string web_desc { get; set; } = "";
        public List<ArtimagDb> img_list { get; set; }
        public List<RsaFileInfo> files_list { get; set; } = new List<RsaFileInfo>();
    }
}
