namespace FacileWebApiService.Models
{
    /// <summary>
    /// Values are short and explicit, so stored codes depend on these numbers; renumbering or
    /// reusing one changes the meaning of existing promotions.
    /// </summary>
    enum PromoTipo : short
    {
        PRM_TIPO_AMMONTARE_SUBTOTALE = 1, /* Ammontare valido sul subtotale  */
        PRM_TIPO_AMMONTARE_ARTICOLO = 2, /* Ammontare valido sull'articolo  */
        PRM_TIPO_PERCENTUALE_SUBTOTALE = 3, /* Percentuale valida sul subtotale  */
        PRM_TIPO_PERCENTUALE_ARTICOLO = 4, /* Percentuale valida sull'articolo  */
        PRM_TIPO_MXN = 5, /* Tipo MxN valido sull'intero documento  */
        PRM_TIPO_REGALO_ARTICOLO = 6, /* Regalo Articolo - Sconto 100%  */
        PRM_TIPO_BOLLINO = 7, /* Sconto tipo bollino  */
        PRM_TIPO_COUPON = 8, /* Sconto tipo coupon  */
        PRM_TIPO_FASCIA_PREZZO_CLIENTE_PRIVILEGIATO = 9, /* Sconto fascia prezzo per i clienti privilegiati  */
        PRM_TIPO_PERCENTUALE_GRUPPO_ARTICOLI = 10, /* Percentuale valida su un gruppo di articoli */
        PRM_TIPO_AMMONTARE_GRUPPO_ARTICOLI = 11, /* Ammontare valido su un gruppo di articoli */

        /// <summary>
        /// Codes 14 to 19 are unused; the special kinds start at 20.
        /// </summary>
        PRM_TIPO_NETTO_REPARTO = 12, /* Ammontare netto a reparto */
        PRM_TIPO_PUNTI_PAGAMENTO = 13, /* Punti di pagamento in negativo sul singolo documento */

        /* Nuovi tipi per promozioni speciali */
        PRM_TIPO_PERCENTUALE_INSIEME_ARTICOLI_4_SOGLIE = 20, /* Percentuale valida su un insieme di articoli fino a 3 importi soglia */
        /// <summary>
        /// The names say 4 thresholds but the comments say up to 3 amounts; the numeric value is
        /// what is stored, not the name.
        /// </summary>
        PRM_TIPO_AMMONTARE_INSIEME_ARTICOLI_4_SOGLIE = 21, /* Ammontare valido su un insieme di articoli fino a 3 importi soglia */
        PRM_TIPO_REGALO_ARTICOLO_4_SOGLIE = 22, /* Regalo Articolo - Sconto 100% fino a 3 importi soglia */
        /// <summary>
        /// Unlike the other gift kinds, this one applies once the subtotal reaches threshold 0.
        /// </summary>
        PRM_TIPO_REGALO_ARTICOLO_SUBTOTALE = 23, /* Regalo Articolo - Sconto 100% se subtotale a partire dalla soglia 0 */
    }
}
