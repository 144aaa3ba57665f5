// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.CkString, a mutable string.
using System;
using System.IO;
using System.Text;

namespace Chilkat
{
    public class CkString
    {
        private StringBuilder _s = new StringBuilder();

        private static Encoding Charset(string charset)
        {
            return string.IsNullOrEmpty(charset) || charset.Equals("utf-8", StringComparison.OrdinalIgnoreCase) ? new UTF8Encoding(false) : Encoding.GetEncoding(charset);
        }

        public void append(string s) => _s.Append(s);

        public void clear() => _s.Clear();

        public string getString() => _s.ToString();

        /// <summary>Replaces the text with the base64 of its bytes in the given charset.</summary>
        public void base64Encode(string charset)
        {
            string b = Convert.ToBase64String(Charset(charset).GetBytes(_s.ToString()));
            _s = new StringBuilder(b);
        }

        public bool loadFile(string path, string charset)
        {
            try
            {
                _s = new StringBuilder(File.ReadAllText(path, Charset(charset)));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool saveToFile(string path, string charset)
        {
            try
            {
                File.WriteAllText(path, _s.ToString(), Charset(charset));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
