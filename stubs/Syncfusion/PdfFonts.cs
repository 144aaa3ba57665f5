// Stand-in for Syncfusion PDF (paid licence, not used here), handing on to PDFsharp 6.2.4: the font
// resolver PDFsharp needs to draw text. A family is matched to a TrueType file of the machine
// (Windows Fonts folder, or /usr/share/fonts: DejaVu or Liberation); where none is found, the
// Segoe WP faces that PDFsharp ships are used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;

namespace Syncfusion.Pdf.Graphics
{
    internal sealed class StandInFontResolver : IFontResolver
    {
        private static readonly object _lock = new object();
        private static bool _installed;

        private const string Fallback = "segoewp";
        private const string FallbackBold = "segoewp-bold";

        // Files looked for, in order, for each kind of face: regular and bold.
        private static readonly Dictionary<string, string[][]> Candidates = new Dictionary<string, string[][]>
        {
            ["mono"] = new[] { new[] { "cour.ttf", "DejaVuSansMono.ttf", "LiberationMono-Regular.ttf" },
                               new[] { "courbd.ttf", "DejaVuSansMono-Bold.ttf", "LiberationMono-Bold.ttf" } },
            ["serif"] = new[] { new[] { "times.ttf", "DejaVuSerif.ttf", "LiberationSerif-Regular.ttf" },
                                new[] { "timesbd.ttf", "DejaVuSerif-Bold.ttf", "LiberationSerif-Bold.ttf" } },
            ["sans"] = new[] { new[] { "arial.ttf", "DejaVuSans.ttf", "LiberationSans-Regular.ttf" },
                               new[] { "arialbd.ttf", "DejaVuSans-Bold.ttf", "LiberationSans-Bold.ttf" } },
        };

        private static List<string> _files;

        /// <summary>
        /// Sets this resolver as PDFsharp's font resolver, once, unless the program set its own.
        /// </summary>
        internal static void Install()
        {
            lock (_lock)
            {
                if (_installed)
                    return;
                if (GlobalFontSettings.FontResolver == null)
                    GlobalFontSettings.FontResolver = new StandInFontResolver();
                _installed = true;
            }
        }

        private static IEnumerable<string> FontFiles()
        {
            if (_files != null)
                return _files;
            var dirs = new List<string>();
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrEmpty(win))
                dirs.Add(win);
            dirs.Add("/usr/share/fonts");
            dirs.Add("/usr/local/share/fonts");
            var files = new List<string>();
            foreach (string dir in dirs.Where(Directory.Exists))
            {
                try { files.AddRange(Directory.GetFiles(dir, "*.ttf", SearchOption.AllDirectories)); }
                catch (UnauthorizedAccessException) { }
            }
            _files = files;
            return files;
        }

        private static string Kind(string family)
        {
            string f = (family ?? "").ToLowerInvariant();
            if (f.Contains("courier") || f.Contains("mono"))
                return "mono";
            if (f.Contains("times") || f.Contains("serif") && !f.Contains("sans"))
                return "serif";
            return "sans";
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            foreach (string name in Candidates[Kind(familyName)][isBold ? 1 : 0])
            {
                string file = FontFiles().FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
                if (file != null)
                    return new FontResolverInfo(file, false, isItalic);
            }
            return new FontResolverInfo(isBold ? FallbackBold : Fallback, false, isItalic);
        }

        public byte[] GetFont(string faceName)
        {
            if (faceName == Fallback)
                return PdfSharp.WPFonts.FontDataHelper.SegoeWP;
            if (faceName == FallbackBold)
                return PdfSharp.WPFonts.FontDataHelper.SegoeWPBold;
            return File.ReadAllBytes(faceName);
        }
    }
}
