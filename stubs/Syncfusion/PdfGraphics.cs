// Stand-in for Syncfusion PDF (paid licence, not used here), handing on to PDFsharp 6.2.4: fonts,
// brushes, string formats and the graphics of a page that draws strings at a point or in a
// rectangle (points, origin top left, as in Syncfusion).
using System.Drawing;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;

namespace Syncfusion.Pdf.Graphics
{
    public enum PdfFontFamily
    {
        Helvetica,
        Courier,
    }

    public enum PdfTextAlignment
    {
        Left,
        Center,
        Right,
    }

    public enum PdfVerticalAlignment
    {
        Top,
        Middle,
        Bottom,
    }

    public abstract class PdfFont
    {
        internal XFont Font { get; }

        protected PdfFont(string family, float size)
        {
            StandInFontResolver.Install();
            Font = new XFont(family, size);
        }
    }

    /// <summary>
    /// One of the PDF standard families, drawn with the matching TrueType face of the machine.
    /// </summary>
    public class PdfStandardFont : PdfFont
    {
        public PdfStandardFont(PdfFontFamily fontFamily, float size)
            : base(fontFamily == PdfFontFamily.Courier ? "Courier" : "Helvetica", size)
        {
        }
    }

    public class PdfBrush
    {
        internal XBrush Brush { get; }

        internal PdfBrush(XBrush brush)
        {
            Brush = brush;
        }
    }

    public static class PdfBrushes
    {
        public static PdfBrush Black => new PdfBrush(XBrushes.Black);
    }

    public class PdfStringFormat
    {
        internal PdfTextAlignment Alignment { get; }
        internal PdfVerticalAlignment LineAlignment { get; }

        public PdfStringFormat(PdfTextAlignment alignment, PdfVerticalAlignment lineAlignment)
        {
            Alignment = alignment;
            LineAlignment = lineAlignment;
        }

        internal XStringFormat ToXStringFormat()
        {
            return new XStringFormat
            {
                Alignment = Alignment == PdfTextAlignment.Center ? XStringAlignment.Center
                          : Alignment == PdfTextAlignment.Right ? XStringAlignment.Far : XStringAlignment.Near,
                LineAlignment = LineAlignment == PdfVerticalAlignment.Middle ? XLineAlignment.Center
                              : LineAlignment == PdfVerticalAlignment.Bottom ? XLineAlignment.Far : XLineAlignment.Near,
            };
        }
    }

    /// <summary>
    /// Drawing surface of one page; the strokes are added to the page's content.
    /// </summary>
    public class PdfGraphics
    {
        private readonly PdfLoadedPage _page;

        internal PdfGraphics(PdfLoadedPage page)
        {
            _page = page;
        }

        /// <summary>
        /// The string with its top left corner at point.
        /// </summary>
        public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point)
        {
            _page.XGraphics.DrawString(s ?? "", font.Font, brush.Brush, new XPoint(point.X, point.Y), XStringFormats.TopLeft);
        }

        /// <summary>
        /// The string aligned on point as format says (left/center/right of it, top/middle/bottom).
        /// </summary>
        public void DrawString(string s, PdfFont font, PdfBrush brush, PointF point, PdfStringFormat format)
        {
            XStringFormat f = format?.ToXStringFormat() ?? XStringFormats.TopLeft;
            _page.XGraphics.DrawString(s ?? "", font.Font, brush.Brush, new XPoint(point.X, point.Y), f);
        }

        /// <summary>
        /// The string aligned in the rectangle as format says; top left text is wrapped on the
        /// rectangle's width, lines past its height are left out.
        /// </summary>
        public void DrawString(string s, PdfFont font, PdfBrush brush, RectangleF layoutRectangle, PdfStringFormat format)
        {
            var rect = new XRect(layoutRectangle.X, layoutRectangle.Y, layoutRectangle.Width, layoutRectangle.Height);
            if (format == null || format.Alignment == PdfTextAlignment.Left && format.LineAlignment == PdfVerticalAlignment.Top)
            {
                new XTextFormatter(_page.XGraphics).DrawString(s ?? "", font.Font, brush.Brush, rect, XStringFormats.TopLeft);
                return;
            }
            _page.XGraphics.DrawString(s ?? "", font.Font, brush.Brush, rect, format.ToXStringFormat());
        }
    }
}
