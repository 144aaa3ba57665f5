using System;
using System.Text;

namespace FacileWebApiService.Extensions
{
    /// <summary>
    /// Base64 of text, as the RENTRI registers send and receive files.
    /// </summary>
    public static class RentriExtensions
    {
        /// <summary>
        /// The UTF-8 bytes of the text as base64.
        /// </summary>
        public static string ToBase64(this string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));
        }

        /// <summary>
        /// The text whose UTF-8 bytes the base64 string holds.
        /// </summary>
        public static string FromBase64(this string s)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(s ?? ""));
        }
    }
}
