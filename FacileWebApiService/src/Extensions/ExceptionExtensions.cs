/*
 * Pulls a source line number out of an exception's stack trace text, returning 0 when the trace
 * has no line marker or the text after the marker does not parse as an integer.
 */
namespace FacileWebApiService.Extensions;

using System;

public static class ExceptionExtensions
{
    public static int LineNumber(this Exception ex)
    {
        var lineNumber = 0;

        string linestring = ":line ";
        // LastIndexOf selects the last frame printed in the trace, so the substring taken below
        // starts at that frame's number.
        var lineIndex = ex.StackTrace.LastIndexOf(linestring, StringComparison.Ordinal);
        if (lineIndex != -1)
        {
            string lineNumberText = ex.StackTrace.Substring(lineIndex + linestring.Length);
            if (int.TryParse(lineNumberText, out lineNumber))
            {
            }
        }
        else
        {
            //':linea' is for italian versions of .Net
            linestring = ":linea";
            lineIndex = ex.StackTrace.LastIndexOf(linestring, StringComparison.Ordinal);
            if (lineIndex != -1)
            {
                string lineNumberText = ex.StackTrace.Substring(lineIndex + linestring.Length);
                int.TryParse(lineNumberText, out lineNumber);
            }
        }

        return (lineNumber);
    }
}
