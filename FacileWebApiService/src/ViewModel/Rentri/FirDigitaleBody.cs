using System;
using System.Collections.Generic;
namespace FacileWebApiService.ViewModel.Rentri
{
    /// <summary>
    /// Body of a digital waste form sent to RENTRI (formulari/v1.0): the site, the departure
    /// section and the departure transport. The snake_case names are the wire fields. The
    /// departure transport starts with an empty driver, which the issuing call fills in.
    /// </summary>
    public class FirDigitaleBody
    {
        public string num_iscr_sito { get; set; }
        public DatiPartenza dati_partenza { get; set; }
        public DatiTrasportoPartenza dati_trasporto_partenza { get; set; } = new DatiTrasportoPartenza { conducente = new Conducente() };
    }
    /// <summary>
    /// Departure section of a form being sent: the parties, the waste and the optional
    /// partial-transhipment origin.
    /// </summary>
    public class DatiPartenza
    {
        public string numero_fir { get; set; }
        public Produttore produttore { get; set; }
        public Destinatario destinatario { get; set; }
        public List<Trasportatore> trasportatori { get; set; }
        public List<Intermediario> intermediari { get; set; }
        public Rifiuto rifiuto { get; set; }
        public TrasbordoParzialeOrigine trasbordo_parziale_origine { get; set; }
        public string annotazioni { get; set; }
    }
    /// <summary>
    /// Producer (or holder) of the waste, with its address, optional production site and
    /// authorization.
    /// </summary>
    public class Produttore
    {
        public string denominazione { get; set; }
        public string codice_fiscale { get; set; }
        public string nazione_id { get; set; }
        public Indirizzo indirizzo { get; set; }
        public Indirizzo luogo_produzione { get; set; }
        public Autorizzazione autorizzazione { get; set; }
        public bool detentore { get; set; }
        public string numero_iscrizione_albo { get; set; }
    }
    /// <summary>
    /// Destination plant, with its address, authorization and the recovery/disposal activity.
    /// </summary>
    public class Destinatario
    {
        public string denominazione { get; set; }
        public string codice_fiscale { get; set; }
        public string nazione_id { get; set; }
        public Indirizzo indirizzo { get; set; }
        public Autorizzazione autorizzazione { get; set; }
        public string attivita { get; set; }
        public string numero_iscrizione_albo { get; set; }
    }
    /// <summary>
    /// Carrier of one leg; trasportatore_id numbers the legs of the form.
    /// </summary>
    public class Trasportatore
    {
        public string denominazione { get; set; }
        public string codice_fiscale { get; set; }
        public string nazione_id { get; set; }
        public string numero_iscrizione_albo { get; set; }
        public string tipo_trasporto { get; set; }
        public int trasportatore_id { get; set; }
    }
    /// <summary>
    /// Broker or dealer taking part in the form.
    /// </summary>
    public class Intermediario
    {
        public string denominazione { get; set; }
        public string codice_fiscale { get; set; }
        public string nazione_id { get; set; }
        public string numero_iscrizione_albo { get; set; }
    }
    /// <summary>
    /// Authorization of a party: its number and its type code.
    /// </summary>
    public class Autorizzazione
    {
        public string numero { get; set; }
        public string tipo { get; set; }
    }
    /// <summary>
    /// The waste carried by the form.
    /// </summary>
    public class Rifiuto
    {
        public string codice_eer { get; set; }
        public string descrizione { get; set; }
        public string provenienza { get; set; }
        public string caratteristiche_chimico_fisiche { get; set; }
        public List<string> caratteristiche_pericolo { get; set; }
        public string stato_fisico { get; set; }
        public Quantita quantita { get; set; }
        public bool verificato_in_partenza { get; set; }
        public bool trasporto_adr { get; set; }
        public DatiAdr dati_adr { get; set; }
        public AnalisiClassificazione analisi_classificazione { get; set; }
        public string numero_colli { get; set; }
        public bool rinfusa { get; set; }
    }
    /// <summary>
    /// ADR data of a dangerous-goods transport.
    /// </summary>
    public class DatiAdr
    {
        public string classe { get; set; }
        public string numero_onu { get; set; }
        public string note { get; set; }
    }
    /// <summary>
    /// Classification analysis of the waste.
    /// </summary>
    public class AnalisiClassificazione
    {
        public DateTime? data { get; set; }
        public string numero { get; set; }
        public string tipo { get; set; }
    }
    /// <summary>
    /// Origin of a partial transhipment: the original form number, its producer and the cause.
    /// The producer is created with the block, as its callers fill it in place.
    /// </summary>
    public class TrasbordoParzialeOrigine
    {
        public string numero_fir_origine { get; set; }
        public ProduttoreOriginario produttore_originario { get; set; } = new ProduttoreOriginario();
        public string causale { get; set; }
    }
    public class ProduttoreOriginario
    {
        public string denominazione { get; set; }
        public string codice_fiscale { get; set; }
    }
    /// <summary>
    /// List answer of formulari/v1.0 wrapped as { "data": [...] }.
    /// </summary>
    public class FirDigitaleGet
    {
        public List<FirDigitaleGetModel> data { get; set; }
    }
    /// <summary>
    /// One form of the RENTRI list: its number, site, subject and creation date as sent.
    /// </summary>
    public class FirDigitaleGetModel
    {
        public string numero_fir { get; set; }
        public string num_iscr_sito { get; set; }
        public string identificativo_soggetto { get; set; }
        public string data_creazione { get; set; }
    }
    /// <summary>
    /// Answer of the signature-hash request of a form: the token to send back with the signature
    /// and the base64 digest to sign.
    /// </summary>
    public class FirHashResponse
    {
        public FirHashEsito esito { get; set; }
    }
    public class FirHashEsito
    {
        public string token { get; set; }
        public string hash_algorithm { get; set; }
        public string digest_to_sign { get; set; }
    }
}
