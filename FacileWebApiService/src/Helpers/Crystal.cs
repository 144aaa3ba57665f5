using System;
using System.IO;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// Printing helper: opens a Crystal report from Startup.ReportPath, sets its connection,
    /// selection, sort, parameters and page, and exports it as PDF to pdf_path/pdf_file, which the
    /// caller reads and deletes.
    /// </summary>
    public class Crystal
    {
        private ReportDocument _report;

        public string pdf_path { get; set; } = "";
        public string pdf_file { get; set; } = "";

        /// <summary>
        /// Loads the report file (a name is looked for in Startup.ReportPath, which when relative
        /// stands beside the program) and names the PDF it will be exported to. The title goes to the report's title when setTitle is set (reports
        /// that print their own title as a parameter leave it out) and to its subject when
        /// setSubject is set.
        /// </summary>
        public void CryOpen(string report, string title, bool setTitle = true, bool setSubject = true)
        {
            CryClose();
            string file = Path.Combine(DbUtils.GetProgramPath(), DbUtils.GetStartupOptions().ReportPath ?? "", report);
            _report = new ReportDocument();
            _report.Load(file);
            if (setTitle)
                _report.SummaryInfo.ReportTitle = title;
            if (setSubject)
                _report.SummaryInfo.ReportSubject = title;
            pdf_path = Path.GetTempPath().TrimEnd('/', '\\');
            pdf_file = $"{Path.GetFileNameWithoutExtension(report)}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 8)}.pdf";
        }

        private ReportDocument Target(string subreport)
        {
            return string.IsNullOrEmpty(subreport) ? _report : _report.OpenSubreport(subreport);
        }

        /// <summary>
        /// Logon of the report's tables through the ODBC connection string (DSN-less).
        /// </summary>
        public void CrySetDnsLessConnInfo(string connection, string database, string user, string password)
        {
            _report.SetDatabaseLogon(user, password, connection, database);
        }

        public void CrySetOrientation(PaperOrientation orientation)
        {
            _report.PrintOptions.PaperOrientation = orientation;
        }

        /// <summary>
        /// A paper size by its Windows paper number (CrystalDecisions.Shared.PaperSize).
        /// </summary>
        public void CrySetPaper(int paper)
        {
            _report.PrintOptions.PaperSize = (PaperSize)paper;
            _report.PrintOptions.PageContentWidth = 0;
            _report.PrintOptions.PageContentHeight = 0;
        }

        /// <summary>
        /// A custom paper size in millimetres.
        /// </summary>
        public void CrySetPaperSize(int width, int height)
        {
            CrySetPaperSizeDm(width * 10, height * 10);
        }

        /// <summary>
        /// A custom paper size in tenths of a millimetre (1 mm = 1440 / 25.4 twips).
        /// </summary>
        public void CrySetPaperSizeDm(int width, int height)
        {
            _report.PrintOptions.PageContentWidth = (int)Math.Round(width * 144 / 25.4);
            _report.PrintOptions.PageContentHeight = (int)Math.Round(height * 144 / 25.4);
        }

        /// <summary>
        /// Whether printed copies are collated: an export to PDF makes a single copy, so there is
        /// nothing to collate.
        /// </summary>
        public void CryCollated(bool collated)
        {
        }

        public void CrySelect(string select, string subreport = "")
        {
            Target(subreport).RecordSelectionFormula = select;
        }

        /// <summary>
        /// Adds a sort on a field given as {table.field}.
        /// </summary>
        public void CrySort(string field, SortDirection direction)
        {
            _report.DataDefinition.SortFields.Add(new SortField { Field = field, SortDirection = direction });
        }

        /// <summary>
        /// Makes the report's table read from another table or view of the database.
        /// </summary>
        public void CrySwitchTable(string table, string location)
        {
            _report.Database.Tables[table].Location = location;
        }

        public void CryStringParam(string name, string subreport, string value)
        {
            _report.SetParameterValue(name, value ?? "", subreport);
        }

        public void CryDoubleParam(string name, string subreport, double value)
        {
            _report.SetParameterValue(name, value, subreport);
        }

        public void CryLongParam(string name, string subreport, long value)
        {
            _report.SetParameterValue(name, value, subreport);
        }

        /// <summary>
        /// A date parameter: the day of value.
        /// </summary>
        public void CryDateParam(string name, string subreport, DateTime? value)
        {
            _report.SetParameterValue(name, value?.Date, subreport);
        }

        /// <summary>
        /// A time parameter: the time of day of value.
        /// </summary>
        public void CryTimeParam(string name, string subreport, DateTime? value)
        {
            _report.SetParameterValue(name, value?.TimeOfDay, subreport);
        }

        /// <summary>
        /// Runs the report and exports it as PDF to pdf_path/pdf_file.
        /// </summary>
        public void CryEsegui()
        {
            Directory.CreateDirectory(pdf_path);
            _report.ExportToDisk(ExportFormatType.PortableDocFormat, Path.Combine(pdf_path, pdf_file));
        }

        /// <summary>
        /// Closes the report; pdf_path and pdf_file still name the exported file.
        /// </summary>
        public void CryClose()
        {
            if (_report == null)
                return;
            _report.Close();
            _report.Dispose();
            _report = null;
        }
    }
}
