/*
 * start_ fields name a source document and end_ fields a target document, each by tipo, anno, num
 * and reg. start_remove, cod_dep and nota_credito complete the duplication request.
 */
using System.Web;


namespace FacileWebApiService.ViewModel
{
    public class DuplicaDocumenti
    {
        public short start_tipo { get; set; }
        public int start_anno { get; set; }
        public int start_num { get; set; }
        public string start_reg { get; set; }
        public short end_tipo { get; set; }
        public int end_anno { get; set; }
        public int end_num { get; set; }
        public string end_reg { get; set; }
        public bool start_remove { get; set; }
        public int cod_dep { get; set; }
        public bool nota_credito { get; set; }
        public DuplicaDocumenti()
        {
            start_tipo = 0;
            // Both years default to dit_anno from DbUtils.GetImpoOptions, which is read once for
            // each field, so a new request uses that year unless the caller sets another.
            start_anno = Helpers.DbUtils.GetImpoOptions().dit_anno;
            start_num = 0;
            start_reg = "";
            start_remove = false;
            end_tipo = 0;
            end_anno = Helpers.DbUtils.GetImpoOptions().dit_anno;
            end_num = 0;
            end_reg = "";
            cod_dep = 0;
            nota_credito = false;
        }
    }
}
