/*
 * Gathers the enumerations shared by the service across three namespaces, plus the WriteDel
 * delegate. Most enums are based on short, so each member must fit at or below 32767; those
 * without a base type are int. Many set their numbers explicitly and leave gaps or reuse values,
 * so code that stores or compares them relies on the numbers rather than on declaration order.
 * ExceptionsType is the error kind that EnAuditController places into each RsaResponse.
 */
using System.Data.Odbc;
using System.Dynamic;
using System.Xml.Serialization;
using FacileWebApi.Helpers;
using FacileWebApiService.Extensions;
using FacileWebApiService.Models;
using Newtonsoft.Json;

namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// The command, the record and the object are passed by ref, so a handler may replace any of
    /// them for the caller; DbMessage names the operation and joined is passed through as a flag.
    /// </summary>
    public delegate void WriteDel<T1, T2>(ref OdbcCommand cmd, DbMessage msg, ref T1 rec, ref T2 obj,bool joined);

    /// <summary>
    /// Enumerativo Tipi Database RSA
    /// </summary>
    public enum RsaDbType
    {
        FAIRCOM_DB = 0,
        POSTGRESQL_DB = 1,
        MYSQL_DB = 2,
        MARIA_DB = 3,
        /// <summary>
        /// Value 4 is not assigned, so casting 4 to RsaDbType yields an unnamed value.
        /// </summary>
        ORACLE_DB = 5
    }

    public enum ExceptionsType : short
    {
        /// <summary>
        /// RSA_EXCEPTION is 0, ODBC_EXCEPTION 1 and GENERIC_EXCEPTION 2; EnAuditController chooses
        /// among them by the type of exception it catches.
        /// </summary>
        RSA_EXCEPTION,
        ODBC_EXCEPTION,
        GENERIC_EXCEPTION
    }

    public enum PaperUser : short
    {
        /// <summary>
        /// The only member; its value of 256 needs more than a byte, which the short base type
        /// allows.
        /// </summary>
        PaperUser = 256  /*!< DO-IT-YOURSELF SIZE */
    };

    public enum LockType
    {
        /// <summary>
        /// Int-based values 0 to 2, with LOCK_TYPE_NONE as the default value.
        /// </summary>
        LOCK_TYPE_NONE = 0,
        LOCK_TYPE_SHARE = 1,
        LOCK_TYPE_WRITE = 2
    };

    /// <summary>
    /// Tipi di messaggio da visualizzare
    /// </summary>
    public enum DbMessage : short
    {
        /// <summary>
        /// Members after DB_INSERT count up implicitly, so DB_CONTAB ends at 22.
        /// </summary>
        DB_INSERT = 0, // INSERIMENTO IN CORSO
        DB_UPDATE, // MODIFICA IN CORSO ...
        DB_DELETE, // ATTENZIONE ! CANCELLAZIONE DEFINITIVA
        DB_REWRITE, // RISCRITTURA IN CORSO
        DB_CLEAR, // ATTENZIONE !!! CANCELLAZIONE DEFINITIVA ARCHIVIO
        DB_RIMUOVI, // RIMOZIONE IN CORSO
        DB_RICREA, // RICREAZIONE ARCHIVIO IN CORSO
        DB_ADD, // AGGIUNTA IN CORSO
        DB_RISCRIVI, // RISCRITTURA ARCHIVIO
        DB_INS, // INSERIMENTO IN CORSO
        DB_PROVVIG, // VERIFICA RENDIMENTO IN CORSO
        DB_PROVVIG1, // VERIFICA RENDIMENTO 2^FASE
        DB_PROVVIG2, // RISCRITTURA RENDIMENTO IN CORSO
        DB_RETTIFICA, // RETTIFICA IN CORSO
        DB_ADD_MOV, // AGGIUNTA M.D. IN CORSO
        DB_STORNA, // STORNO IN CORSO
        DB_CHIUDI, // CHIUSURA TESORO IN CORSO,ATTENDERE,...
        DB_DELETE_ALL, // ATTENZIONE ! CANCELLAZIONE DEFINITIVA
        DB_APRI, // APERTURA TESORO IN CORSO,ATTENDERE,...
        DB_UPDATE_MOV, // RISCRITTURA M.D. IN CORSO
        DB_DELETE_MOV, // CANCELLAZIONE M.D. IN CORSO
        DB_UPDATE_HEAD, // ATTENZIONE !!! AGGIORNAMENTO INTESTAZIONE
        DB_CONTAB, // CONTABILIZZAZIONE IN CORSO
        /// <summary>
        /// Explicit values resume out of order: 123 is declared before 101 and 105, and 23 to 100
        /// have no name.
        /// </summary>
        DB_ADD_ROW = 123,
        DB_PROTOCOL = 101, // PROTOCOLLO IN CORSO
        DB_BULK_INS = 105     // INSERIMENTO IN CORSO
    }

    public enum ParType : short
    {
        /// <summary>
        /// The gaps at 1, 2, 5 and 7 to 9 have no names.
        /// </summary>
        PE_VI_NUMBER = 0,
        PE_VI_DATE = 3,
        PE_VI_STRING = 4,
        PE_VI_TIME = 6,
        PE_VI_LONG = 10,
    }
}

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Modalità di invio messaggistica
    /// </summary>
    internal enum MsgType : short
    {
        /// <summary>
        /// Values 0 to 2 are set explicitly and stored as short.
        /// </summary>
        SMS = 0,
        WHATSAPP = 1,
        FATTURA = 2,
    }

    internal enum PromoApplicabilita : short
    {
        /// <summary>
        /// Explicit values 0 to 4 with no gaps.
        /// </summary>
        PRM_APPLICABILITA_CONTINGENTATA = 0,
        PRM_APPLICABILITA_UNA_VOLTA = 1,
        PRM_APPLICABILITA_SEMPRE = 2,
        PRM_APPLICABILITA_CONTINUO = 3,
        PRM_APPLICABILITA_N_VOLTE = 4,
    }

    internal enum AnaTipoWeb : short
    {
        STANDARD = 0,   // Articolo standard
        PACCHETTO = 1, // Pacchetto composto
        VIRTUALE = 2,   // Pacchetto generico (servizio, abbonamento ecc.)
        VARIANTI = 3
    }

    internal enum AnaTipoPeso : short
    {
        ANA_VEN_CODICE = 0, // Codice codice scansito
        ANA_VEN_COD_PESO, // Calcola il prezzo con dato peso letto da codice a barre
        ANA_VEN_COD_PREZZO, // Quantità calcolata in base a prezzo letto da codice a barre
        ANA_VEN_COD_PREZZO_Q1,  // Quantità a 1 calcolata in base a prezzo letto da codice a barre
        /// <summary>
        /// ava takes the next implicit value, 4.
        /// </summary>
        ava
    };

    /// <summary>
    /// Tipologia di pagamento elettronico
    /// </summary>
    public enum PaymentType
    {
        CARD_RECOGNITION = 0,
        DEBIT_CARD,
        CREDIT_CARD,
        /// <summary>
        /// 3 is skipped, so OTHER is 4 while the three members before it are 0 to 2.
        /// </summary>
        OTHER = 4
    }

    /// <summary>
    /// Elenco sistemi di pagamenti elettronici
    /// </summary>
    internal enum ElectronicPaymentsType : short
    {
        /// <summary>
        /// Every member sets its number explicitly, from 0 through 13.
        /// </summary>
        VISA            = 0,
        MASTERCARD      = 1,
        AMERICAN_EXPRESS= 2,
        DINERS_CLUB     = 3,
        VISA_ELECTRON   = 4,
        GENERIC         = 5,
        BANCOMAT        = 6,
        BONIFICO        = 7,
        SCALAPAY        = 8,
        SATISPAY        = 9,
        KLARNA          = 10,
        REVOLUT         = 11,
        DOJO            = 12,
        PAYPAL          = 13,
    }

    /// <summary>
    /// Tipologie di documento inviabile al formato SDI Fattura Elettronica
    /// </summary>
    internal enum FaeFormato: short
    {
        /// <summary>
        /// FPA12 is 0 and FPR12 is 1.
        /// </summary>
        FPA12 = 0,
        FPR12 = 1
    }

    /// <summary>
    /// Tipologie di invio fattura elettronica
    /// </summary>
    internal enum FaeTipo : short
    {
        /// <summary>
        /// Explicit values 0 to 4.
        /// </summary>
        FORMATO_FE_STANDARD = 0,
        FORMATO_FE_CARREFOUR = 1,
        FORMATO_FE_CONAD_AREA1 = 2,
        FORMATO_FE_CONAD_AREA2 = 3,
        FORMATO_FE_METRO = 4
    }

    /// <summary>
    /// Imputazione contabile modifica manuale
    /// </summary>
    internal enum Imputazione
    {
        /// <summary>
        /// Numbering starts at 1, so default(Imputazione), which is 0, matches no member; the last
        /// member, IMP_VAL_ASS_TOT_IVA_POSITIVA, is 16.
        /// </summary>
        IMP_MANUALE = 1,
        IMP_VAL_ASS_TOT_IMPONIBILE,
        IMP_VAL_ASS_TOT_IVA,
        IMP_VAL_ASS_TOT_REGISTRAZIONE,
        IMP_VAL_ASS_TOT_ARROTONDAMENTI,
        IMP_VAL_ASS_TOT_IVA_DETRAIBILE,
        IMP_VAL_ASS_TOT_IVA_INDETRAIBILE,
        IMP_VAL_ASS_TOT_CAUZIONI_CONSEGNATE,
        IMP_VAL_ASS_TOT_CAUZIONI_RESE,
        IMP_SALDO_CAUZIONI,
        IMP_VAL_ASS_TOT_IMPONIBILE_PIU_IVA_INDETRAIBILE,
        IMP_VAL_ASS_TOT_COMMISSIONI,    
        IMP_VAL_ASS_TOT_IMPONIBILE_NEGATIVO,
        IMP_VAL_ASS_TOT_IVA_NEGATIVA,
        IMP_VAL_ASS_TOT_IMPONIBILE_POSITIVO,
        IMP_VAL_ASS_TOT_IVA_POSITIVA
    }

    internal enum NoteTipo
    {
        /// <summary>
        /// Implicit numbering runs from 0 to 5, with TIPO_ARTNOTA_WEB_ESTESA at 5.
        /// </summary>
        TIPO_ARTNOTA_DESC = 0,
        TIPO_ARTNOTA_WEB_NAME, // Creata solo per backward compatibility.
        TIPO_ARTNOTA_META_TAG, // Tags SEO
        TIPO_ARTNOTA_WEB_BREVE, // Nome esteso articolo
        TIPO_ARTNOTA_META_KEY, // Metakeys SEO
        TIPO_ARTNOTA_WEB_ESTESA // Descrizione estesa articolo
    }

    /// <summary>
    /// Versione del formato XML Fattura Elettronica
    /// </summary>
    internal enum FaeVersion : short
    {
        /// <summary>
        /// FATTURAPA_VER_12 is 2.
        /// </summary>
        FATTURAPA_VER_10 = 0,
        FATTURAPA_VER_11,
        FATTURAPA_VER_12
    }

    /// <summary>
    /// Uses the same 0, 1, 2 scale as CauSeriali below, under different names.
    /// </summary>
    internal enum CauSerials : short
    {
        NO = 0,
        OPZIONALE = 1,
        OBBLIGO = 2,
    }

    internal enum AllegatiTipo : short
    {
        /// <summary>
        /// The first eleven members count from 0 to 10; the later groups use explicit blocks in the
        /// thousands.
        /// </summary>
        ALLEGATI_TYPE_CLIENTI = 0,
        ALLEGATI_TYPE_TICKET,
        ALLEGATI_TYPE_PRODOTTI,
        ALLEGATI_TYPE_DOCUMENTS,
        ALLEGATI_TYPE_CONTRACTS,
        ALLEGATI_TYPE_FORNITORI,
        ALLEGATI_TYPE_CARICHI,
        ALLEGATI_TYPE_COMMESSE,
        ALLEGATI_TYPE_FIR_EMESSI,
        ALLEGATI_TYPE_FIR_RICEVUTI,
        ALLEGATI_TYPE_FIR_DIGITALI,
        /// <summary>
        /// The blocks are declared out of numeric order, and the largest, 30000, still fits in the
        /// short range.
        /// </summary>
        ALLEGATI_TYPE_DOCFISC = 10000,
        ALLEGATI_TYPE_RISORSE = 11000,
        ALLEGATI_TYPE_DIGITHUB = 20000,
        ALLEGATI_TYPE_SDI = 30000,
        ALLEGATI_TYPE_FEP = 25000,
        ALLEGATI_TYPE_FEP_SDI = 26000,
        ALLEGATI_TYPE_FEP_PDF = 27000,
        ALLEGATI_TYPE_DIGITHUB_AUF = 22000,
        ALLEGATI_TYPE_SDI_AUF = 23000,
        ALLEGATI_TYPE_SDI_FAT = 24000,
    }

    internal enum DocTipo : short
    {
        /// <summary>
        /// Implicit values run from TIPO_FAT at 0 to TIPO_RES at 19.
        /// </summary>
        TIPO_FAT = 0,
        TIPO_BOL,
        TIPO_DDT,
        TIPO_BUO,
        TIPO_ACC,
        TIPO_RIC,
        TIPO_PRE,
        TIPO_ORD,
        TIPO_FAR,
        TIPO_OFO,
        TIPO_AUF,
        TIPO_RIO,
        TIPO_DRI,
        TIPO_FPF,
        TIPO_ANO,
        TIPO_AIN,
        TIPO_PRL,
        TIPO_POR,
        TIPO_PER,
        TIPO_RES,
        /// <summary>
        /// After the jump to 100, TIPO_COM is 101 and TIPO_TIC 102; 103 has no name.
        /// </summary>
        TIPO_SCO = 100,
        TIPO_COM,
        TIPO_TIC,
        TIPO_PHO = 104,
        TIPO_APR = 105
    }

    // Relazioni tra entità
    internal enum DstRel : short
    {
        /// <summary>
        /// Shares names and the numbers 0 to 10 with MovRel; REL_PRD, at 11, exists only here.
        /// </summary>
        REL_CLI = 0,
        REL_FOR,
        REL_NIE,
        REL_TIT,
        REL_DEL,
        REL_DIP,
        REL_TIF,
        REL_CAR,
        REL_DIT,
        REL_DST,
        REL_ULO,
        REL_PRD
    }

    internal enum MovRel
    {
        /// <summary>
        /// Same numbering as DstRel, so a cast between the two keeps the name for values 0 to 10.
        /// </summary>
        REL_CLI = 0,
        REL_FOR,
        REL_NIE,
        REL_TIT,
        REL_DEL,
        REL_DIP,
        REL_TIF,
        REL_CAR,
        REL_DIT,
        REL_DST,
        REL_ULO
    }

    internal enum MovTipo
    {
        /// <summary>
        /// CARICO is 0 and SCARICO 1, int-based.
        /// </summary>
        CARICO = 0,
        SCARICO = 1
    }

    /// <summary>
    /// Priorità dei messaggi di posta
    /// </summary>
    public enum MailPriority : short
    {
        /// <summary>
        /// 2 is unused; MAIL_PRIORITY_NULL, at 0, is the default.
        /// </summary>
        MAIL_PRIORITY_NULL = 0,
        MAIL_PRIORITY_HIGH = 1,
        MAIL_PRIORITY_NORMAL = 3,
        MAIL_PRIORITY_LOW = 4,
    }

    internal enum CauCCosto : short
    {
        /// <summary>
        /// CauCCosto, CauCommessa and CauSeriali share the same explicit scale from 0 to 2.
        /// </summary>
        CAU_CCOSTO_NO = 0,
        CAU_CCOSTO_OPZIONALE = 1,
        CAU_CCOSTO_OBBLIGO = 2
    }

    internal enum CauCommessa : short
    {
        CAU_COMMESSA_NO = 0,
        CAU_COMMESSA_OPZIONALE = 1,
        CAU_COMMESSA_OBBLIGO = 2
    }
    internal enum CauSeriali : short
    {
        CAU_SERIALI_NO = 0,
        CAU_SERIALI_OPZIONALE = 1,
        CAU_SERIALI_OBBLIGO = 2
    }

    internal enum CclTipo : short
    {
        /// <summary>
        /// Explicit values 0 to 3.
        /// </summary>
        CTR_CLI_TIPO_SCO_PERC_ANNO = 0,
        CTR_CLI_TIPO_SCO_PERC_FAT = 1,
        CTR_CLI_TIPO_SCO_VAL_FAT = 2,
        CTR_CLI_TIPO_PREZZO_NETTO = 3
    }

    internal enum DocStatus : short
    {
        /// <summary>
        /// CONTABIL, FATTURATO and EVASO are all 3, so a stored 3 cannot be told apart, and
        /// ToString may return any of those names.
        /// </summary>
        SALVATA = 0,
        EMESSA,
        ANNULLATA,
        CONTABIL,
        FATTURATO = 3,
        EVASO = 3,
        /// <summary>
        /// EVASO_PAR and WEB_ORD resume at 4 and 5.
        /// </summary>
        EVASO_PAR = 4,
        WEB_ORD = 5
    }

    internal enum DocTipoVen : short
    {
        /// <summary>
        /// Implicit values 0 to 3, with VEN_DELIVERY at 3.
        /// </summary>
        VEN_NORMALE = 0,
        VEN_TRASFERT,
        VEN_CSERVIZI,
        VEN_DELIVERY
    }

    internal enum FaeTipoDoc
    {
        /// <summary>
        /// FaeTipoDoc and DocTipologia list identical names with values 0 to 22, so casting by
        /// number between them keeps the name; FaeTipoDoc is int-based while DocTipologia is short.
        /// </summary>
        TIPOLOGIA_FATTURA = 0,
        TIPOLOGIA_NOTA_CREDITO = 1,
        TIPOLOGIA_FATTURA_ACCONTO = 2,
        TIPOLOGIA_NOTA_DEBITO = 3,
        TIPOLOGIA_PARCELLA_ACCONTO = 4,
        TIPOLOGIA_PARCELLA = 5,
        TIPOLOGIA_FATTURA_PER_ACQUISTO_INTRACOMUNITARIO_DI_BENI = 6,
        TIPOLOGIA_FATTURA_PER_ACQUISTO_INTRACOMUNITARIO_DI_SERVIZI = 7,
        TIPOLOGIA_DOCUMENTO_RIEPILOGATIVO_ART_6_C1_DPR_695_1966 = 8,
        TIPOLOGIA_INTEGRAZIONE_FATTURA_REVERSE_CHARGE_INTERNO = 9,
        TIPOLOGIA_INTEGRAZIONE_AUTOFATTURA_PER_ACQUISTO_SERVIZI_DALL_ESTERO = 10,
        TIPOLOGIA_INTEGRAZIONE_PER_ACQUISTO_DI_BENI_INTRACOMUNITARI = 11,
        TIPOLOGIA_INTEGRAZIONE_AUTOFATTURA_PER_ACQUISTO_DI_BENI_EX_ART_17_C2_DPR_633_72 = 12,
        TIPOLOGIA_AUTOFATTURA_PER_REGOLARIZZAZIONE_E_INTEGRAZIONE_DELLE_FATTURE_EX_ART_6_C8_DLGS_471_97_O_ART_46_C_5_DL_331_93 = 13,
        TIPOLOGIA_AUTOFATTURA_PER_SPLAFONAMENTO = 14,
        TIPOLOGIA_ESTRAZIONE_BENI_DA_DEPOSITO_IVA = 15,
        TIPOLOGIA_ESTRAZIONE_BENI_DA_DEPOSITO_IVA_CON_VERSAMENTO_DELL_IVA = 16,
        TIPOLOGIA_FATTURA_DIFFERITA_DI_CUI_ALL_ART_21_COMMA_4_LETT_A = 17,
        TIPOLOGIA_FATTURA_DIFFERITA_DI_CUI_ALL_ART_21_COMMA_4_TERZO_PERIODO_LETT_B = 18,
        TIPOLOGIA_CESSIONE_DI_BENI_AMMORTIZZABILI_E_PER_PASSAGGI_INTERNI_EX_ART_36_DPR_633_72 = 19,
        TIPOLOGIA_FATTURA_PER_AUTOCONSUMO_O_PER_CESSIONI_GRATUITE_SENZA_RIVALSA = 20,
        TIPOLOGIA_ACQUISTI_DA_SAN_MARINO_CON_IVA_FATTURA_CARTACEA = 21,
        TIPOLOGIA_COMUNICAZIONE_OMESSA_O_IRREGOLARE_FATTURAZIONE = 22,
    }

    internal enum DocTipologia : short
    {
        TIPOLOGIA_FATTURA = 0,
        TIPOLOGIA_NOTA_CREDITO = 1,
        TIPOLOGIA_FATTURA_ACCONTO = 2,
        TIPOLOGIA_NOTA_DEBITO = 3,
        TIPOLOGIA_PARCELLA_ACCONTO = 4,
        TIPOLOGIA_PARCELLA = 5,
        TIPOLOGIA_FATTURA_PER_ACQUISTO_INTRACOMUNITARIO_DI_BENI = 6,
        TIPOLOGIA_FATTURA_PER_ACQUISTO_INTRACOMUNITARIO_DI_SERVIZI = 7,
        TIPOLOGIA_DOCUMENTO_RIEPILOGATIVO_ART_6_C1_DPR_695_1966 = 8,
        TIPOLOGIA_INTEGRAZIONE_FATTURA_REVERSE_CHARGE_INTERNO = 9,
        TIPOLOGIA_INTEGRAZIONE_AUTOFATTURA_PER_ACQUISTO_SERVIZI_DALL_ESTERO = 10,
        TIPOLOGIA_INTEGRAZIONE_PER_ACQUISTO_DI_BENI_INTRACOMUNITARI = 11,
        TIPOLOGIA_INTEGRAZIONE_AUTOFATTURA_PER_ACQUISTO_DI_BENI_EX_ART_17_C2_DPR_633_72 = 12,
        TIPOLOGIA_AUTOFATTURA_PER_REGOLARIZZAZIONE_E_INTEGRAZIONE_DELLE_FATTURE_EX_ART_6_C8_DLGS_471_97_O_ART_46_C_5_DL_331_93 = 13,
        TIPOLOGIA_AUTOFATTURA_PER_SPLAFONAMENTO = 14,
        TIPOLOGIA_ESTRAZIONE_BENI_DA_DEPOSITO_IVA = 15,
        TIPOLOGIA_ESTRAZIONE_BENI_DA_DEPOSITO_IVA_CON_VERSAMENTO_DELL_IVA = 16,
        TIPOLOGIA_FATTURA_DIFFERITA_DI_CUI_ALL_ART_21_COMMA_4_LETT_A = 17,
        TIPOLOGIA_FATTURA_DIFFERITA_DI_CUI_ALL_ART_21_COMMA_4_TERZO_PERIODO_LETT_B = 18,
        TIPOLOGIA_CESSIONE_DI_BENI_AMMORTIZZABILI_E_PER_PASSAGGI_INTERNI_EX_ART_36_DPR_633_72 = 19,
        TIPOLOGIA_FATTURA_PER_AUTOCONSUMO_O_PER_CESSIONI_GRATUITE_SENZA_RIVALSA = 20,
        TIPOLOGIA_ACQUISTI_DA_SAN_MARINO_CON_IVA_FATTURA_CARTACEA = 21,
        TIPOLOGIA_COMUNICAZIONE_OMESSA_O_IRREGOLARE_FATTURAZIONE = 22,
    }

    internal enum ItgTipo : short
    {
        /// <summary>
        /// Explicit values 0 to 12, with ITG_CAUSALE last.
        /// </summary>
        ITG_ORDINE_ACQUISTO = 0,
        ITG_DATI_CONTRATTO = 1,
        ITG_DATI_CONVENZIONE = 2,
        ITG_DATI_RICEZIONE = 3,
        ITG_DATI_FAT_COLLEGATE = 4,
        ITG_DATI_DDT = 5,
        ITG_DATI_SAL = 6,
        ITG_NORMA_RIFTO = 7,
        ITG_FAT_PRINCIPALE = 8,
        ITG_VEICOLI = 9,
        ITG_RIF_AMMINISTRATIVO = 10,
        ITG_ALTRI_DATI_GESTIONALI = 11,
        ITG_CAUSALE = 12
    }
}

namespace FacileWebApiService.Extensions
{
    /// <summary>
    /// Tipi di ricerca in stringhe
    /// </summary>    
    public enum StringCheck : short
    {
        /// <summary>
        /// Short-based values 0 to 3, with CHK_TYPE_GENERAL as the default.
        /// </summary>
        CHK_TYPE_GENERAL = 0,
        CHK_TYPE_RAGSOC = 1,
        CHK_TYPE_CODICE = 2,
        CHK_TYPE_DESC = 3
    }
}
