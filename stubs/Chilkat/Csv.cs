// Stand-in for Chilkat (chilkat-x64 / ChilkatDnCore): Chilkat.Csv, a grid of cells written as
// CSV (Delimiter ",", fields quoted when they need it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Chilkat
{
    public class Csv
    {
        private readonly List<List<string>> _rows = new List<List<string>>();

        public string Delimiter { get; set; } = ",";
        public string LastErrorText { get; private set; } = "";

        public bool SetCell(int row, int col, string content)
        {
            while (_rows.Count <= row)
                _rows.Add(new List<string>());
            var r = _rows[row];
            while (r.Count <= col)
                r.Add("");
            r[col] = content ?? "";
            return true;
        }

        private string Field(string s)
        {
            return s.Contains(Delimiter) || s.Contains("\"") || s.Contains("\n") || s.Contains("\r")
                ? "\"" + s.Replace("\"", "\"\"") + "\""
                : s;
        }

        public bool SaveFile(string path)
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var r in _rows)
                    sb.Append(string.Join(Delimiter, r.Select(Field))).Append("\r\n");
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }
    }
}
