/*
 * Holds one permission entry, a document type and a referenced table code with a display
 * description and seven access flags that start disabled.
 */
using FacileWebApiService.Helpers;
using System;

namespace FacileWebApiService.Models
{
    public class Permessi
    {
        // Tipo di documento
        public short aut_tipo = 0;

        // Codice numerico della tabella referenziata
        public int aut_end = 0;

        // Descrizione a video
        public string aut_desc;

        // Abilitazioni
        public Boolean aut_insert = false;
        public Boolean aut_update = false;
        public Boolean aut_delete = false;
        public Boolean aut_view = false;
        public Boolean aut_special1 = false;
        public Boolean aut_special2 = false;
        public Boolean aut_special3 = false;

        // Inizializzazione campi standard
        public Permessi()
        {
            Permessi pag = this;
            // Initialize receives a local reference because this cannot be passed by ref. The
            // flags are reset afterwards, so they end false whatever Initialize assigns.
            DbUtils.Initialize(ref pag);
            aut_insert = false;
            aut_update = false;
            aut_delete = false;
            aut_view = false;
            aut_special1 = false;
            aut_special2 = false;
            aut_special3 = false;
        }
    }
}
