namespace FacileWebApiService.Models
{
    /// <summary>
    /// Codes are explicit and stored as short; keep each number unchanged even when adding members.
    /// </summary>
    enum TabTipo : short
    {
        TAB_GRP = 1, /* GRUPPI MERCEOLOGICI    */
        TAB_ATT = 2, /* TIPI ATTIVITA'         */
        TAB_NAT = 3, /* NATURE TRANSAZIONI     */
        TAB_TIC = 4, /* TIPI CLIENTI           */
        TAB_COL = 5, /* COLORI                 */
        TAB_FON = 6, /* FONDI                  */
        TAB_FAM = 7, /* FAMIGLIE IMBALLAGGI    */
        TAB_SET = 8, /* SETTORI                */
        TAB_TOM = 9, /* TOMBOLE                */
        TAB_COF = 10, /* COMMISSIONI OPERATORE  */
        TAB_LIS = 11, /* LISTINI                */
        TAB_GRU = 12, /* GRUPPI                 */
        TAB_SOT = 13, /* SOTTOGRUPPI            */
        TAB_GIR = 14, /* CODICI GIROCONTO       */
        TAB_RUB = 15, /* TABELLA RUBRICHE       */
        TAB_ORI = 16, /* ORIGINI PRODOTTI       */
        TAB_CAL = 17, /* CATEGORIE SCONTO       */
        TAB_CON = 18, /* CATEGORIE CONTABILI    */
        TAB_STT = 19, /* TABELLA STATI          */
        TAB_BAN = 20, /* BANCHE                 */
        TAB_OPE = 21, /* RIF. OPERAZ.BANCA      */
        TAB_FIS = 22, /* FISSO MOVIMENTI        */
        TAB_AUT = 23, /* AUTORIZZAZIONI         */
        TAB_CED = 24, /* CEDENTI                */
        TAB_LFO = 25, /* LIBERO FORMATO         */
        TAB_CES = 26, /* CESSIONARI             */
        TAB_MOD = 27, /* MODALITA' DI PAGAMENTO */
        TAB_CAT = 28, /* CATEGORIA CLIENTE      */
        TAB_MAR = 29, /* MARCHE                 */
        TAB_PIL = 30, /* PIL                    */
        TAB_MEZ = 31, /* MEZZI                  */
        TAB_UFF = 32, /* RIF. UFFICI FINANZ.    */
        TAB_TRI = 33, /* TRIBUTI (DITTA)        */
        TAB_PER = 34, /* PERCENTUALI PROVVIGIONE*/
        TAB_TES = 35, /* TABELLA TESTI          */
        TAB_PRD = 36, /* PARAMETRI DIFFERIMENTI 730 */
        TAB_DOC = 37, /* TABELLA DOCUMENTI      */
        TAB_FIR = 38, /* TABELLA FIRMATARI      */
        /// <summary>
        /// Shares 38 with TAB_FIR, so the two are equal as enum values; parsing or ToString of 38
        /// cannot tell them apart, and a switch cannot list both as separate cases.
        /// </summary>
        TAB_DUR = 38, /* TAB. DURATE PROMOZIONI */
        /// <summary>
        /// From here the numbering continues one by one after the shared 38 rather than shifting
        /// up.
        /// </summary>
        TAB_APP = 39, /* TAB APPLICAZIONE DOCS. */
        TAB_PRO = 40, /* TAB TIPI PROMOZIONI    */
        TAB_RIF = 41, /* TAB. RIFIORENTE        */
        TAB_TSU = 42, /* TAB. TIPI SERVIZI UTILE     */
        TAB_TTK = 43, /* TAB. TIPI TICKET    */
        TAB_STK = 44, /* TAB. STAMPANTI TICKET  */
        TAB_LAB = 45, /* LAVORAZIONI APPLICATE    */
        TAB_TCT = 46, /* TAB TIPI CODICI TAGLIA   */
        TAB_SCT = 47, /* TAB SOTTOCATEGORIE CLI   */
        TAB_MLS = 48, /* TAB MOTIVAZ. LIST.SPEC.  */
        TAB_GUS = 49, /* TAB GIORNI ULTIM.ACQUISTO*/
        TAB_TEC = 50, /* TAB TIPI ECCEZ.CONTROL   */
        TAB_CATCON = 51, /* TAB. CATEGORIE CONTATTO  */
        TAB_SCA = 52, /* STAMPANTI COMANDE AMMINISTRATIVE*/
        /// <summary>
        /// Second colour and ticket-printer kinds are separate codes, not aliases of TAB_COL or
        /// TAB_STK.
        /// </summary>
        TAB_COL2 = 53, /* TAB COLORI-2 (x video & cart) */
        TAB_STK2 = 54, /* TAB STAMPTICKET-2 (x video) */
        TAB_DIF = 55, /* TAB STATI DIFFERIBILI - x Promozioni */
        TAB_CNT = 56, /* TAB CANALI TELEMARKETING */
        TAB_INV = 57, /* TAB MOTIVAZ.INVIO PACCH. PROMO */
        TAB_MAT = 58, /* TAB TERMINALI MAGIC TAG   */
        TAB_MIX = 59, /* TAB MIX/MODELLI DI STAMPA  */
        TAB_GRF = 60, /* TAB CONFIG. GRAFICHE STAMPE */
        /// <summary>
        /// Last member has no trailing comma; append new kinds after 61 with fresh numbers.
        /// </summary>
        TAB_PAN = 61  /* TAB NOTIFICHE SU PANNELLO SOTTOCASSA */
    }
}
