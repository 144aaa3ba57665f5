using System;
using System.IO;

namespace FacileWebApiService.Helpers
{
    public static partial class DbUtils
    {
        /// <summary>
        /// Logo of a payment service for the payment-link mail: the file &lt;name&gt;.png of the
        /// EmailTemplate folder as a data URI, or "" when the folder has none.
        /// </summary>
        public static string GetIcon(string name)
        {
            string file = GetStartupOptions().EmailTemplate.Trim() + "\\" + name + ".png";
            if (!File.Exists(file))
                return "";
            return "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(file));
        }
    }
}
