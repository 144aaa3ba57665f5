// Stand-in for SAP Crystal Reports for .NET (CrystalDecisions.CrystalReports.Engine; not served
// here). A plain renderer: it loads the report file by its path (the file must exist; its layout is
// not read), takes the connection, record selection, sort fields, table locations and parameters
// the program gives it, and exports a simple PDF that lists them (title, report, database,
// selection, sort, parameters, and the same for each subreport), on the paper size and orientation
// that were set. It reads no data from the database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CrystalDecisions.Shared;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace CrystalDecisions.CrystalReports.Engine
{
    /// <summary>
    /// Keeps the settings a program gives a report and its subreports, and on export draws them as
    /// wrapped text lines down PDF pages sized from the print options.
    /// </summary>
    public class SummaryInfo
    {
        public string ReportTitle { get; set; } = "";
        public string ReportSubject { get; set; } = "";
    }

    /// <summary>
    /// Page set-up. PageContentWidth and PageContentHeight (twips), settable in this stand-in,
    /// give a page of that size in place of PaperSize.
    /// </summary>
    public class PrintOptions
    {
        public PaperOrientation PaperOrientation { get; set; } = PaperOrientation.DefaultPaperOrientation;
        public PaperSize PaperSize { get; set; } = PaperSize.DefaultPaperSize;
        public int PageContentWidth { get; set; }
        public int PageContentHeight { get; set; }
    }

    public class SortField
    {
        public string Field { get; set; } = "";
        public SortDirection SortDirection { get; set; }
        public SortFieldType SortType { get; set; } = SortFieldType.RecordSortField;
    }

    public class SortFields : IEnumerable<SortField>
    {
        private readonly List<SortField> _list = new List<SortField>();

        public int Count => _list.Count;

        public SortField this[int index] => _list[index];

        public void Add(SortField field)
        {
            _list.Add(field);
        }

        public IEnumerator<SortField> GetEnumerator() => _list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }

    public class DataDefinition
    {
        public SortFields SortFields { get; } = new SortFields();
    }

    /// <summary>
    /// A table of the report; Location is the database table or view it reads.
    /// </summary>
    public class Table
    {
        public string Name { get; internal set; }
        public string Location { get; set; }
    }

    public class Tables : IEnumerable<Table>
    {
        private readonly List<Table> _list = new List<Table>();

        /// <summary>
        /// The table of that name; the stand-in has no layout that lists the tables, so a table is
        /// added the first time it is named.
        /// </summary>
        public Table this[string name]
        {
            get
            {
                Table t = _list.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (t == null)
                    _list.Add(t = new Table { Name = name, Location = name });
                return t;
            }
        }

        public IEnumerator<Table> GetEnumerator() => _list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }

    public class Database
    {
        public Tables Tables { get; } = new Tables();
    }

    public class ReportDocument : IDisposable
    {
        private readonly List<KeyValuePair<string, object>> _parameters = new List<KeyValuePair<string, object>>();
        private readonly List<ReportDocument> _subreports = new List<ReportDocument>();
        private string _database = "";
        private bool _loaded;

        public string Name { get; private set; } = "";
        public string FileName { get; private set; } = "";
        public SummaryInfo SummaryInfo { get; } = new SummaryInfo();
        public PrintOptions PrintOptions { get; } = new PrintOptions();
        public DataDefinition DataDefinition { get; } = new DataDefinition();
        public Database Database { get; } = new Database();
        public string RecordSelectionFormula { get; set; } = "";
        public bool IsLoaded => _loaded;

        public void Load(string filename)
        {
            if (!File.Exists(filename))
                throw new FileNotFoundException("Load report failed: " + filename, filename);
            FileName = filename;
            Name = Path.GetFileName(filename);
            _loaded = true;
        }

        /// <summary>
        /// Logon of the report's tables; the server (here an ODBC connection string) and the
        /// password are kept for the connection and are not printed.
        /// </summary>
        public void SetDatabaseLogon(string user, string password, string server, string database)
        {
            // Only the database name is kept; user, password and server are dropped, so nothing
            // logs on, unlike Crystal, which uses them to connect the report's tables.
            _database = database ?? "";
            foreach (ReportDocument sub in _subreports)
                sub.SetDatabaseLogon(user, password, server, database);
        }

        /// <summary>
        /// Any name is accepted here, and a second value for the same name, compared without case,
        /// replaces the first; Crystal's own method rejects a name the report does not define.
        /// </summary>
        public void SetParameterValue(string name, object val)
        {
            _parameters.RemoveAll(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase));
            _parameters.Add(new KeyValuePair<string, object>(name, val));
        }

        public void SetParameterValue(string name, object val, string subreport)
        {
            if (string.IsNullOrEmpty(subreport))
                SetParameterValue(name, val);
            else
                OpenSubreport(subreport).SetParameterValue(name, val);
        }

        public ReportDocument OpenSubreport(string subreportName)
        {
            EnsureLoaded();
            // A name seen for the first time makes a new subreport that shares this report's file
            // and database name; Crystal only opens subreports the report file contains.
            ReportDocument sub = _subreports.FirstOrDefault(s => string.Equals(s.Name, subreportName, StringComparison.OrdinalIgnoreCase));
            if (sub == null)
            {
                sub = new ReportDocument { Name = subreportName, FileName = FileName, _loaded = true, _database = _database };
                _subreports.Add(sub);
            }
            return sub;
        }

        private void EnsureLoaded()
        {
            if (!_loaded)
                throw new InvalidOperationException("Report not loaded");
        }

        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            EnsureLoaded();
            // Only PDF is written here; Crystal also exports formats such as Word, Excel and RTF.
            if (formatType != ExportFormatType.PortableDocFormat)
                throw new NotSupportedException("Export format " + formatType);
            Syncfusion.Pdf.Graphics.StandInFontResolver.Install();
            using (var doc = new PdfDocument())
            {
                doc.Info.Title = SummaryInfo.ReportTitle ?? "";
                doc.Info.Subject = SummaryInfo.ReportSubject ?? "";
                var writer = new Writer(doc, PrintOptions);
                if (!string.IsNullOrWhiteSpace(SummaryInfo.ReportTitle))
                    writer.Line(SummaryInfo.ReportTitle, writer.TitleFont);
                writer.Line("Report: " + Name, writer.Font);
                if (_database.Length > 0)
                    writer.Line("Database: " + _database, writer.Font);
                WriteBody(writer);
                foreach (ReportDocument sub in _subreports)
                {
                    writer.Line("", writer.Font);
                    writer.Line("Subreport: " + sub.Name, writer.TitleFont);
                    sub.WriteBody(writer);
                }
                writer.Close();
                doc.Save(fileName);
            }
        }

        private void WriteBody(Writer writer)
        {
            foreach (Table t in Database.Tables.Where(t => !string.Equals(t.Name, t.Location, StringComparison.OrdinalIgnoreCase)))
                writer.Line("Tabella " + t.Name + ": " + t.Location, writer.Font);
            if (!string.IsNullOrWhiteSpace(RecordSelectionFormula))
                writer.Line("Selezione: " + RecordSelectionFormula, writer.Font);
            foreach (SortField s in DataDefinition.SortFields)
                writer.Line("Ordinamento: " + s.Field + (s.SortDirection == SortDirection.DescendingOrder ? " decrescente" : " crescente"), writer.Font);
            foreach (KeyValuePair<string, object> p in _parameters)
                writer.Line(p.Key + " = " + Format(p.Value), writer.Font);
        }

        private static string Format(object value)
        {
            var it = CultureInfo.GetCultureInfo("it-IT");
            switch (value)
            {
                case null:
                    return "";
                case DateTime d:
                    return d.TimeOfDay == TimeSpan.Zero ? d.ToString("dd/MM/yyyy", it) : d.ToString("dd/MM/yyyy HH:mm:ss", it);
                case TimeSpan t:
                    return t.ToString(@"hh\:mm\:ss", it);
                case IFormattable f:
                    return f.ToString(null, it);
                default:
                    return value.ToString();
            }
        }

        public void Close()
        {
            _loaded = false;
            _subreports.Clear();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Writes lines of text down the pages, wrapping them on the page width.
        /// </summary>
        private sealed class Writer
        {
            private const double Margin = 36;
            private readonly PdfDocument _doc;
            private readonly PrintOptions _options;
            private PdfPage _page;
            private XGraphics _gfx;
            private double _y;

            public readonly XFont Font = new XFont("Helvetica", 10);
            public readonly XFont TitleFont = new XFont("Helvetica", 14, XFontStyleEx.Bold);

            public Writer(PdfDocument doc, PrintOptions options)
            {
                _doc = doc;
                _options = options;
                NewPage();
            }

            private void NewPage()
            {
                _gfx?.Dispose();
                _page = _doc.AddPage();
                double w, h;
                if (_options.PageContentWidth > 0 && _options.PageContentHeight > 0)
                {
                    // Twips to points at 20 twips per point, so 11906 by 16838 twips gives about
                    // 595.3 by 841.9 points, an A4 page.
                    w = _options.PageContentWidth / 20.0;
                    h = _options.PageContentHeight / 20.0;
                }
                else if (_options.PaperSize == PaperSize.PaperA5)
                {
                    w = 419.53;
                    h = 595.28;
                }
                else
                {
                    // Only A5 is known here; every other paper size, Letter included, gets A4.
                    w = 595.28;
                    h = 841.89;
                }
                bool landscape = _options.PaperOrientation == PaperOrientation.Landscape;
                bool portrait = _options.PaperOrientation == PaperOrientation.Portrait;
                // Dimensions are swapped only when the set orientation disagrees with them; the
                // default orientation keeps them as they are.
                if (landscape && w < h || portrait && w > h)
                {
                    double x = w;
                    w = h;
                    h = x;
                }
                _page.Width = XUnit.FromPoint(w);
                _page.Height = XUnit.FromPoint(h);
                _gfx = XGraphics.FromPdfPage(_page);
                _y = Margin;
            }

            public void Line(string text, XFont font)
            {
                double width = _page.Width.Point - 2 * Margin;
                double height = font.GetHeight();
                foreach (string line in Wrap(text ?? "", font, width))
                {
                    if (_y + height > _page.Height.Point - Margin && _y > Margin)
                        NewPage();
                    _gfx.DrawString(line, font, XBrushes.Black, new XPoint(Margin, _y), XStringFormats.TopLeft);
                    _y += height;
                }
            }

            private IEnumerable<string> Wrap(string text, XFont font, double width)
            {
                string line = "";
                foreach (string word in text.Split(' '))
                {
                    string next = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && _gfx.MeasureString(next, font).Width > width)
                    {
                        yield return line;
                        line = word;
                    }
                    else
                        line = next;
                }
                yield return line;
            }

            public void Close()
            {
                _gfx?.Dispose();
                _gfx = null;
            }
        }
    }
}
