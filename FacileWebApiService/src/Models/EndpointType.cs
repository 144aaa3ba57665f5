/*
 * Two enumerations identify application sections and the operations allowed on them.
 * EndpointsOperations numbers actions from 0 to 6, and Endpoints gives each section a fixed code.
 * Codes are explicit and sparse, so stored or transmitted values keep their meaning only while
 * each member keeps its number, whatever the declaration order.
 */
namespace FacileWebApiService.Models
{
    /// <summary>
    /// VIEW is 0 and so the default; SPECIAL1 to SPECIAL3 take 4 to 6.
    /// </summary>
    public enum EndpointsOperations
    {
        VIEW = 0,
        ADD = 1,
        UPDATE = 2,
        DELETE = 3,
        SPECIAL1 = 4,
        SPECIAL2 = 5,
        SPECIAL3 = 6,
    }


    public enum Endpoints
    {
        /// <summary>
        /// NONE, at 0, is the default value; 1 is unused.
        /// </summary>
        NONE = 0,
        DASHBOARD = 2,
        DASHBOARD_STANDARD = 3,
        /// <summary>
        /// Round numbers such as 100, 200, 240, 300, 400, 500, 600, 750 and 900 head a group whose
        /// entries follow just above them, for example CLIENTI at 101 under ARCHIVI.
        /// </summary>
        ARCHIVI = 100,
        CLIENTI = 101,
        FORNITORI = 120,
        ARTICOLI = 130,
        GESTIONE_ARTICOLI = 131,
        FABBISOGNO = 132,
        TASSONOMIE = 136,
        LISTINI_VENDITA = 160,
        LISTINI = 161,
        GESTIONE_VARIAZIONI = 162,
        AGENTI_CAPIAREA = 185,
        AGENTI = 186,
        CAPI_AREA = 187,
        BANCHE = 200,
        PAGAMENTI = 201,
        CATEGORIE_ECONOMICHE = 202,
        ALIQUOTE_IVA = 203,
        TRASPORTATORI = 204,
        ZONE = 205,
        DESTINAZIONI = 206,
        NAZIONI = 207, // Stati
        MAGAZZINO_ARCHIVI = 208,
        CAUSALI_MAGAZZINO = 209,
        DEPOSITI = 210,
        CATEGORIE_MERCEOLOGICHE = 211,
        FAMIGLIE = 212,
        UNITA_MISURA = 213,
        STAGIONI = 214,
        MARCHI = 215,
        REPARTI = 216,
        SETTORI = 219,
        GRUPPI_ARTICOLI = 224,
        SOTTOGRUPPI = 225,
        TIPI_INVOLUCRO = 232,
        TIPI_VARIANTI = 234,
        TERMINI = 235,
        GRUPPI_VARIANTI = 236,
        /// <summary>
        /// GRUPPI_MIX (238) is declared before VUOTI (237); Enum.GetValues returns them by value,
        /// so VUOTI comes first.
        /// </summary>
        GRUPPI_MIX = 238,
        VUOTI = 237,
        CONTABILITA = 240,
        CAUSALI_CONTABILI = 241,
        MASTRI = 242,
        CONTI = 243,
        SOTTOCONTI = 244,
        SEZIONI = 245,
        CENTRI_COSTO = 246,
        COMMESSE = 247,
        TABELLE = 260,
        NOTE_PARTICOLARI = 261,
        ASPETTO_ESTERIORE_MERCI = 262,
        CAUSALI_TRASPORTO_MERCI = 263,
        CAUSALI_CESSAZIONE_RAPPORTO = 264,
        ORIGINI_MERCI = 266,
        CANALI_VENDITA = 267, // Giri
        OPERATORI = 268,
        TIPI_ATTIVITA = 270,
        GRUPPI_AZIENDE = 271,
        NATURE_GIURIDICHE = 274,
        PRIMA_NOTA = 300,
        GESTIONE_PRIMA_NOTA = 301,
        SCHEDA_CLIENTE = 302,
        SCHEDA_FORNITORE = 303,
        SCHEDA_CONTO = 304,
        VENDITE = 400,
        SCONTRINI = 401,
        SCONTRINI_ARTICOLI = 402,
        FATTURE = 403,
        GESTIONE_FATTURE = 404,
        INVIO_MASSIVO_FATTURE = 405,
        /// <summary>
        /// Gaps such as 406 to 425 leave numbers unassigned within a group.
        /// </summary>
        DOCUMENTI_TRASPORTO = 426,
        GESTIONE_DDT_CLIENTI = 427,
        FATTURAZIONE_DIFFERITA = 428,
        GESTIONE_DDT_FORNITORI = 429,
        FATTURE_PROFORMA = 439,
        GESTIONE_FATTURE_PROFORMA = 440,
        PREVENTIVI = 470,
        ORDINI = 500,
        PREORDINI = 501,
        ORDINI_CLIENTI = 502,
        MAGAZZINO = 600,
        RICEZIONE_ORDINI_FORNITORI = 601,
        RICEZIONE_SEDE_PV = 602,
        MOVIMENTI_MAGAZZINO = 603,
        CARICO_MERCI = 604,
        PRODUZIONE = 605,
        SCADENZE = 750,
        SCADENZIARIO_CLIENTI = 751,
        GESTIONE_SCADENZE_CLIENTI = 752,
        DISTINTE_INCASSO = 753,
        SCADENZIARIO_FORNITORI = 775,
        GESTIONE_SCADENZE_FORNITORI = 776,
        DISTINTE_PAGAMENTO = 777,
        UTENTI = 900,
        GESTIONE_UTENTI = 901,
        GRUPPI_UTENTE = 902,
        ENDPOINTS = 903,
        /// <summary>
        /// Codes from 2009 upward sit outside the hundreds groups; every code, up to 3002, is
        /// distinct.
        /// </summary>
        DASHBOARD_STATISTICHE = 2009,
        DASHBOARD_NOLEGGIO = 2010,
        TABELLE_CRM = 3000,
        TIPI_PRODOTTI = 3001,    // Tipi prodotti
        MODELLI = 3002,    // Modelli di prodotti
    };
}
