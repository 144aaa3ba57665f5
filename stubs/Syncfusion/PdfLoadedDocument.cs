// Stand-in for Syncfusion PDF (paid licence, not used here), handing on to PDFsharp 6.2.4: an
// existing PDF opened for change, its pages (remove, draw on), appending another document's pages,
// compression options, saving to a file or stream.
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using Syncfusion.Pdf.Graphics;
using PdfSharpDocument = PdfSharp.Pdf.PdfDocument;
using PdfSharpPage = PdfSharp.Pdf.PdfPage;

namespace Syncfusion.Pdf
{
    public abstract class PdfPageBase
    {
        public abstract PdfGraphics Graphics { get; }
    }

    /// <summary>
    /// A page of a loaded document.
    /// </summary>
    public class PdfLoadedPage : PdfPageBase
    {
        private readonly Parsing.PdfLoadedDocument _doc;
        private PdfGraphics _graphics;

        internal PdfSharpPage Page { get; set; }

        internal PdfLoadedPage(Parsing.PdfLoadedDocument doc, PdfSharpPage page)
        {
            _doc = doc;
            Page = page;
        }

        public override PdfGraphics Graphics => _graphics ??= new PdfGraphics(this);

        internal XGraphics XGraphics => _doc.GraphicsOf(Page);
    }

    public class PdfLoadedPageCollection
    {
        private readonly Parsing.PdfLoadedDocument _doc;

        internal PdfLoadedPageCollection(Parsing.PdfLoadedDocument doc)
        {
            _doc = doc;
        }

        public PdfPageBase this[int index] => _doc.PageAt(index);

        public void RemoveAt(int index)
        {
            _doc.RemovePage(index);
        }
    }

    /// <summary>
    /// Options applied when the document is saved. PDFsharp recompresses no images, so
    /// ImageQuality is kept but does not change the output.
    /// </summary>
    public class PdfCompressionOptions
    {
        public bool CompressImages { get; set; }
        public int ImageQuality { get; set; } = 100;
        public bool OptimizeFont { get; set; }
        public bool OptimizePageContents { get; set; }
        public bool RemoveMetadata { get; set; }
    }
}

namespace Syncfusion.Pdf.Parsing
{
    public class PdfLoadedDocument
    {
        private PdfSharpDocument _doc;
        private readonly Dictionary<PdfSharpPage, XGraphics> _graphics = new Dictionary<PdfSharpPage, XGraphics>();
        private readonly Dictionary<PdfSharpPage, PdfLoadedPage> _pages = new Dictionary<PdfSharpPage, PdfLoadedPage>();

        public PdfLoadedDocument(byte[] file)
        {
            Open(file);
        }

        public PdfLoadedDocument(string filePath)
        {
            Open(File.ReadAllBytes(filePath));
        }

        private void Open(byte[] data)
        {
            StandInFontResolver.Install();
            _doc = PdfReader.Open(new MemoryStream(data), PdfDocumentOpenMode.Modify);
            Pages = new PdfLoadedPageCollection(this);
        }

        public PdfLoadedPageCollection Pages { get; private set; }

        public PdfCompressionOptions CompressionOptions { get; set; }

        internal PdfLoadedPage PageAt(int index)
        {
            PdfSharpPage page = _doc.Pages[index];
            if (!_pages.TryGetValue(page, out PdfLoadedPage loaded))
                _pages[page] = loaded = new PdfLoadedPage(this, page);
            return loaded;
        }

        internal void RemovePage(int index)
        {
            PdfSharpPage page = _doc.Pages[index];
            if (_graphics.TryGetValue(page, out XGraphics gfx))
            {
                gfx.Dispose();
                _graphics.Remove(page);
            }
            _pages.Remove(page);
            _doc.Pages.RemoveAt(index);
        }

        internal XGraphics GraphicsOf(PdfSharpPage page)
        {
            if (!_graphics.TryGetValue(page, out XGraphics gfx))
                _graphics[page] = gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            return gfx;
        }

        // Ends the drawing on every page, so that what was drawn is in the pages' content.
        private void FlushGraphics()
        {
            foreach (XGraphics gfx in _graphics.Values)
                gfx.Dispose();
            _graphics.Clear();
        }

        private void ApplyOptions()
        {
            PdfCompressionOptions o = CompressionOptions;
            if (o == null)
                return;
            _doc.Options.CompressContentStreams = o.OptimizePageContents || o.CompressImages || o.OptimizeFont;
            if (o.CompressImages || o.OptimizeFont || o.OptimizePageContents)
                _doc.Options.FlateEncodeMode = PdfSharp.Pdf.PdfFlateEncodeMode.BestCompression;
            if (o.RemoveMetadata)
                foreach (string key in new[] { "/Title", "/Author", "/Subject", "/Keywords", "/Creator" })
                    _doc.Info.Elements.Remove(key);
        }

        // PDFsharp writes a document only once; the document is opened again from what was
        // written, so that it can still be changed and saved, as Syncfusion allows. The pages
        // handed out keep pointing at the same pages.
        private byte[] ToBytes()
        {
            FlushGraphics();
            ApplyOptions();
            var ms = new MemoryStream();
            _doc.Save(ms, false);
            byte[] data = ms.ToArray();
            var indexes = new List<KeyValuePair<int, PdfLoadedPage>>();
            for (int i = 0; i < _doc.Pages.Count; i++)
                if (_pages.TryGetValue(_doc.Pages[i], out PdfLoadedPage loaded))
                    indexes.Add(new KeyValuePair<int, PdfLoadedPage>(i, loaded));
            _doc.Dispose();
            _doc = PdfReader.Open(new MemoryStream(data), PdfDocumentOpenMode.Modify);
            _pages.Clear();
            foreach (var entry in indexes)
            {
                entry.Value.Page = _doc.Pages[entry.Key];
                _pages[entry.Value.Page] = entry.Value;
            }
            return data;
        }

        /// <summary>
        /// Adds a copy of every page of the other document after the last page of this one.
        /// </summary>
        public void Append(PdfLoadedDocument doc)
        {
            FlushGraphics();
            PdfSharpDocument source = PdfReader.Open(new MemoryStream(doc.ToBytes()), PdfDocumentOpenMode.Import);
            foreach (PdfSharpPage page in source.Pages)
                _doc.AddPage(page);
        }

        public void Save(Stream stream)
        {
            byte[] data = ToBytes();
            stream.Write(data, 0, data.Length);
        }

        public void Save(string fileName)
        {
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                Save(fs);
        }

        public void Close(bool completely)
        {
            FlushGraphics();
            _pages.Clear();
            _doc.Dispose();
        }
    }
}
