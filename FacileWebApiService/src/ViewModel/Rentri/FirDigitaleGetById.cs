/*
 * Describes one nested record rooted at FirDigitaleGetById, and every other class here is reached
 * from that root through a single property or a list. Nothing here has logic or serializer
 * attributes, so each property binds by its exact snake_case name, and renaming one changes the
 * key it binds to. Value-type members (DateTime, int, bool) cannot be null, so a missing value
 * shows up as its default: DateTime.MinValue, 0 or false. Missing lists and nested objects stay
 * null, because none is initialized. Quantita, Indirizzo and Conducente are declared in the
 * sibling files.
 */
using System;
using System.Collections.Generic;
namespace FacileWebApiService.ViewModel.Rentri
{
    /// <summary>
    /// Root of the tree: four scalar fields, five single nested objects and six lists, fifteen
    /// properties in all.
    /// </summary>
    public class FirDigitaleGetById
    {
        public string stato_formulario { get; set; }
        public int versione { get; set; }
        public DatiVidimazione dati_vidimazione { get; set; }
        public DateTime data_creazione { get; set; }
        public string num_iscr_sito { get; set; }
        public DatiPartenzaGetById dati_partenza { get; set; }
        /// <summary>
        /// A list of DatiTrasporto entries, each with its own signature block and trasportatore_id,
        /// so several entries can sit side by side.
        /// </summary>
        public List<DatiTrasporto> dati_trasporto { get; set; }
        public DatiAccettazione dati_accettazione { get; set; }
        public List<DatiAnnotazioni> dati_annotazioni { get; set; }
        public List<DatiAllegati> dati_allegati { get; set; }
        public DatiAnnullamento dati_annullamento { get; set; }
        public DatiTrasbordoTotale dati_trasbordo_totale { get; set; }
        public List<DatiTrasbordiParziali> dati_trasbordi_parziali { get; set; }
        public List<DatiSosteTecniche> dati_soste_tecniche { get; set; }
        public List<DatiDestinazioniSuccessive> dati_destinazioni_successive { get; set; }
    }
    public class DatiVidimazione
    {
        public string codice_fiscale { get; set; }
        public string denominazione { get; set; }
    }
    /// <summary>
    /// Groups the parties, the rifiuto object and the signature in DatiFirmaProduttore;
    /// trasportatori and intermediari are lists, so several of each can appear.
    /// </summary>
    public class DatiPartenzaGetById
    {
        public Produttore produttore { get; set; }
        public Destinatario destinatario { get; set; }
        public List<Trasportatore> trasportatori { get; set; }
        public List<Intermediario> intermediari { get; set; }
        public Rifiuto rifiuto { get; set; }
        public TrasbordoParzialeOrigine trasbordo_parziale_origine { get; set; }
        public DatiFirmaProduttore dati_firma_produttore { get; set; }
        public string numero_fir { get; set; }
        public string annotazioni { get; set; }
    }
    /// <summary>
    /// Has the same six members as DatiFirmaTrasportatore and DatiFirma but is a separate type, so
    /// an instance of one cannot be assigned to a property typed as another.
    /// </summary>
    public class DatiFirmaProduttore
    {
        public string denominazione_firmatario { get; set; }
        public string identificativo_firmatario { get; set; }
        public DateTime data_firma { get; set; }
        public string identificativo_utente { get; set; }
        public string credentials_id { get; set; }
        public string nome_certificato_ca { get; set; }
    }
    /// <summary>
    /// Has every field of DatiTrasportoPartenza plus tipo_trasporto, a DatiFirmaTrasportatore and
    /// trasportatore_id. The two are unrelated classes, not a base and a subclass.
    /// </summary>
    public class DatiTrasporto
    {
        public string tipo_trasporto { get; set; }
        public DatiFirmaTrasportatore dati_firma_trasportatore { get; set; }
        public int trasportatore_id { get; set; }
        public Conducente conducente { get; set; }
        public string targa_automezzo { get; set; }
        public string targa_rimorchio { get; set; }
        public string percorso { get; set; }
        public bool presa_in_carico_rimorchio_precedente { get; set; }
        public DateTime data_ora_inizio_trasporto { get; set; }
        public string annotazioni { get; set; }
    }
    /// <summary>
    /// Shape-identical to DatiFirmaProduttore; both DatiTrasporto and PresaInCarico use it.
    /// </summary>
    public class DatiFirmaTrasportatore
    {
        public string denominazione_firmatario { get; set; }
        public string identificativo_firmatario { get; set; }
        public DateTime data_firma { get; set; }
        public string identificativo_utente { get; set; }
        public string credentials_id { get; set; }
        public string nome_certificato_ca { get; set; }
    }
    /// <summary>
    /// Has the same seven members as AccettazioneSuccessiva; quantita_accettata reuses the Quantita
    /// value-plus-unit type.
    /// </summary>
    public class DatiAccettazione
    {
        public DatiFirma dati_firma { get; set; }
        public string tipo_accettazione { get; set; }
        public Quantita quantita_accettata { get; set; }
        public string causale_respingimento { get; set; }
        public string motivo_respingimento { get; set; }
        public DateTime data_ora_arrivo { get; set; }
        public bool attesa_verifica_analitica { get; set; }
    }
    /// <summary>
    /// The shared signature block, reused by DatiAccettazione, DatiAnnotazioni, DatiAnnullamento,
    /// DatiTrasbordiParziali, DatiSosteTecniche, DestinatarioSuccessivo and AccettazioneSuccessiva.
    /// </summary>
    public class DatiFirma
    {
        public string denominazione_firmatario { get; set; }
        public string identificativo_firmatario { get; set; }
        public DateTime data_firma { get; set; }
        public string identificativo_utente { get; set; }
        public string credentials_id { get; set; }
        public string nome_certificato_ca { get; set; }
    }
    public class DatiAnnotazioni
    {
        public DatiFirma dati_firma { get; set; }
        public string annotazione { get; set; }
        public string identificativo_soggetto { get; set; }
    }
    /// <summary>
    /// Each entry carries contenuto as a plain string next to content_type and nome_file.
    /// allegato_id is an int, so an absent id reads as 0.
    /// </summary>
    public class DatiAllegati
    {
        public int allegato_id { get; set; }
        public string content_type { get; set; }
        public string nome_file { get; set; }
        public string contenuto { get; set; }
        public string identificativo_soggetto { get; set; }
        public string descrizione { get; set; }
    }
    public class DatiAnnullamento
    {
        public DateTime data_annullamento { get; set; }
        public DatiFirma dati_firma { get; set; }
        public string note { get; set; }
        public string codice_fiscale_soggetto { get; set; }
    }
    /// <summary>
    /// Holds both a Trasportatore object and a separate trasportatore_id int. Its PresaInCarico
    /// carries a trasportatore_id of its own, so the id can appear twice in one block.
    /// </summary>
    public class DatiTrasbordoTotale
    {
        public Trasportatore trasportatore { get; set; }
        public PresaInCarico presa_in_carico { get; set; }
        public int trasportatore_id { get; set; }
    }
    /// <summary>
    /// Has the same ten members as DatiTrasporto, but it is declared as its own type.
    /// </summary>
    public class PresaInCarico
    {
        public string tipo_trasporto { get; set; }
        public DatiFirmaTrasportatore dati_firma_trasportatore { get; set; }
        public int trasportatore_id { get; set; }
        public Conducente conducente { get; set; }
        public string targa_automezzo { get; set; }
        public string targa_rimorchio { get; set; }
        public string percorso { get; set; }
        public bool presa_in_carico_rimorchio_precedente { get; set; }
        public DateTime data_ora_inizio_trasporto { get; set; }
        public string annotazioni { get; set; }
    }
    /// <summary>
    /// The party is described inline by TrasportatoreParziale and not by the id alone, and
    /// trasportatore_id sits beside it. quantita_residua reuses Quantita.
    /// </summary>
    public class DatiTrasbordiParziali
    {
        public TrasportatoreParziale trasportatore { get; set; }
        public DateTime data_ora_trasbordo { get; set; }
        public int trasportatore_id { get; set; }
        public DatiFirma dati_firma { get; set; }
        public string numero_fir { get; set; }
        public Quantita quantita_residua { get; set; }
        public string causale { get; set; }
    }
    /// <summary>
    /// Its key numero_iscrizione_albo is spelled differently from num_iscrizione_albo in
    /// TrasportatoreRegCro, so the two types do not bind the same payload field.
    /// </summary>
    public class TrasportatoreParziale
    {
        public string denominazione { get; set; }
        public string codice_fiscale { get; set; }
        public string nazione_id { get; set; }
        public string numero_iscrizione_albo { get; set; }
    }
    /// <summary>
    /// data_ora_trasbordo shares its name with the field in DatiTrasbordiParziali and sits beside
    /// the separate data_ora_sospensione and data_ora_ripresa pair, all non-nullable.
    /// </summary>
    public class DatiSosteTecniche
    {
        public DateTime data_ora_trasbordo { get; set; }
        public int trasportatore_id { get; set; }
        public DatiFirma dati_firma { get; set; }
        public string luogo_stazionamento { get; set; }
        public DateTime data_ora_sospensione { get; set; }
        public DateTime data_ora_ripresa { get; set; }
    }
    /// <summary>
    /// Pairs a destinatario with its own accettazione. Either half can be null on its own, since
    /// neither is initialized.
    /// </summary>
    public class DatiDestinazioniSuccessive
    {
        public DestinatarioSuccessivo destinatario { get; set; }
        public AccettazioneSuccessiva accettazione { get; set; }
    }
    /// <summary>
    /// Uses the same Indirizzo type as ProduttoreRegCro, and adds an int id_destinatario and its
    /// own DatiFirma.
    /// </summary>
    public class DestinatarioSuccessivo
    {
        public string denominazione { get; set; }
        public string codice_fiscale { get; set; }
        public string nazione_id { get; set; }
        public Indirizzo indirizzo { get; set; }
        public int id_destinatario { get; set; }
        public DatiFirma dati_firma { get; set; }
        public string num_iscr_sito { get; set; }
        public Autorizzazione autorizzazione { get; set; }
        public string attivita { get; set; }
        public string numero_iscrizione_albo { get; set; }
    }
    public class AccettazioneSuccessiva
    {
        public DatiFirma dati_firma { get; set; }
        public string tipo_accettazione { get; set; }
        public Quantita quantita_accettata { get; set; }
        public string causale_respingimento { get; set; }
        public string motivo_respingimento { get; set; }
        public DateTime data_ora_arrivo { get; set; }
        public bool attesa_verifica_analitica { get; set; }
    }
}
