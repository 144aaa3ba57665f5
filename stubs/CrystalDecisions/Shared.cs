// Stand-in for SAP Crystal Reports for .NET (CrystalDecisions.Shared; not served here): the enums
// the program and its printing helper use.
namespace CrystalDecisions.Shared
{
    public enum PaperOrientation
    {
        DefaultPaperOrientation = 0,
        Portrait = 1,
        Landscape = 2,
    }

    /// <summary>
    /// Paper sizes by their Windows paper number.
    /// </summary>
    public enum PaperSize
    {
        DefaultPaperSize = 0,
        PaperA4 = 9,
        PaperA5 = 11,
    }

    public enum SortDirection
    {
        AscendingOrder = 0,
        DescendingOrder = 1,
    }

    public enum SortFieldType
    {
        RecordSortField = 0,
        GroupSortField = 1,
    }

    public enum ExportFormatType
    {
        PortableDocFormat = 5,
    }
}
