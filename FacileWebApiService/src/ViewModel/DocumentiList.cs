namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// Key of a document (year, type, number) collected while rows are deleted, so that each
    /// document touched is read back once.
    /// </summary>
    public class DocumentiList
    {
        public int anno { get; set; }
        public short tipo { get; set; }
        public int numero { get; set; }
    }
}
