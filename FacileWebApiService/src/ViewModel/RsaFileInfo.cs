using System;
using System.Collections.Generic;

namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// A file or folder on the server; a folder lists what it holds in child_list.
    /// </summary>
    public class RsaFileInfo
    {
        public string dir { get; set; } = "";
        public string parent_dir { get; set; } = "";
        public string file_name { get; set; } = "";
        public string file_path { get; set; } = "";
        public string file_ext { get; set; } = "";
        public DateTime file_date { get; set; }
        public long file_size { get; set; }
        public bool isFile { get; set; }
        public List<RsaFileInfo> child_list { get; set; } = new List<RsaFileInfo>();
    }
}
