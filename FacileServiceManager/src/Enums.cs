namespace FacileServiceManager
{
    /// <summary>
    /// Kind of sync a DataSync runs: stored as ope_codice of the operation log (admin.operatio,
    /// route operation/getbyid/{codice}/...). OperationDb.Search reports code 0 as found without
    /// reading it, so every kind has a code from 1 up.
    /// </summary>
    public enum DataSyncType
    {
        DATA_SYNC = 1,
        SCONTRINI_SYNC = 2,
        DOCUMENTI_SYNC = 3,
        CARICHI_SYNC = 4,
        DB_SYNC = 5,
        DIGITHUB_SYNC = 6
    }

    /// <summary>
    /// Job a setup names in its operation: stored as mon_operation of the monitor, with the same
    /// number as the DataSyncType it runs.
    /// </summary>
    public enum Operation
    {
        DATASYNC = 1,
        SCONTRINISYNC = 2,
        DOCUMENTISYNC = 3
    }

    /// <summary>
    /// Table a sync run copies: stored as ope_table of the operation log. F_ALL is the record of a
    /// whole run.
    /// </summary>
    public enum TableId
    {
        F_ALL = 0,
        F_DEPOSITI = 1,
        F_TABELLE = 2,
        F_ZONE = 3,
        F_CAPIAREA = 4,
        F_AGENTI = 5,
        F_PAGAMENTI = 6,
        F_BANCHE = 7,
        F_VETTORI = 8,
        F_CATECO = 9,
        F_CANALI = 10,
        F_NAZIONI = 11,
        F_CLIENTI = 12,
        F_CAUMAGA = 13,
        F_MARCHI = 14,
        F_STAGIONI = 15,
        F_MISURE = 16,
        F_CODIVA = 17,
        F_REPARTI = 18,
        F_CATMERC = 19,
        F_MASTRI = 20,
        F_CONTI = 21,
        F_CCOSTO = 22,
        F_RICLASSIF = 23,
        F_SOTTOCON = 24,
        F_SEZIONI = 25,
        F_CAUCONT = 26,
        F_DESCRIZ = 27,
        F_FORNITORI = 28,
        F_ARTANAG = 29,
        F_BARCODE = 30,
        F_LISTINI = 31,
        F_PANIERI = 32,
        F_SERIALS = 33,
        F_LOTTI = 34,
        F_DESTINATARI = 35,
        F_IMBALLI = 36,
        F_TRASPORTI = 37,
        F_COMMESSE = 38,
        F_PROMOTES = 39,
        F_SCONTRINI = 40,
        F_FATTURE = 41,
        F_VARIA_CODICE = 42
    }
}
