using FacileWebApiService.Models;

namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// One row of the source document in a goods-arrival request (DocumentHeadInfo.row_list): the
    /// document row as stored, plus the quantity delivered, the quantity damaged, and whether the
    /// row is an article without code.
    /// </summary>
    public class DocumentRowInfo : FatRowDb
    {
        public double QtaConsegna { get; set; }
        public double QtaDanneggiata { get; set; }
        public bool UncodedArt { get; set; }
    }
}
