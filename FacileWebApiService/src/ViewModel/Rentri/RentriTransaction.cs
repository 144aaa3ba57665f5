/*
 * Models a MovimentiResponse payload for System.Text.Json: the response wraps a list of
 * MovimentiObj, and each MovimentiObj fans out into riferimenti, rifiuto, materiali, FIR data,
 * esito and the parties. JsonPropertyName attributes tie each property to its key. Where a
 * property has no attribute, default matching is case-sensitive on the C# name, and for these
 * snake_case names that gives the same key the attribute would. DateTime? members accept JSON
 * null. Plain DateTime, int, bool and double members take their default when the key is absent,
 * and deserialization throws on an explicit null. XmlEsito and Validazione are not referenced by
 * the MovimentiResponse tree.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace FacileWebApiService.ViewModel.Rentri
{
    public class MovimentiResponse
    {
        /// <summary>
        /// Initialized to an empty list, so a payload without data yields zero items and not null.
        /// An explicit JSON null still replaces the list with null.
        /// </summary>
        [JsonPropertyName("data")]
        public List<MovimentiObj> data { get; set; } = new List<MovimentiObj>();
    }
    /// <summary>
    /// One record. intermediario and intermediari bind two distinct keys, a single object and a
    /// list, and either can be null while the other is filled.
    /// </summary>
    public class MovimentiObj
    {
        [JsonPropertyName("riferimenti")]
        public Riferimenti riferimenti { get; set; }
        public RifiutoRegCro rifiuto { get; set; }
        [JsonPropertyName("materiali")]
        public Materiali materiali { get; set; }
        [JsonPropertyName("integrazione_fir")]
        public IntegrazioneFIR integrazione_fir { get; set; }
        [JsonPropertyName("esito")]
        public Esito esito { get; set; }
        [JsonPropertyName("produttore")]
        public ProduttoreRegCro produttore { get; set; }
        [JsonPropertyName("trasportatore")]
        public TrasportatoreRegCro trasportatore { get; set; }
        [JsonPropertyName("destinatario")]
        public DestinatarioRegCro destinatario { get; set; }
        [JsonPropertyName("intermediario")]
        public IntermediarioRegCro intermediario { get; set; }
        [JsonPropertyName("intermediari")]
        public List<IntermediarioRegCro> intermediari { get; set; }
        [JsonPropertyName("annotazioni")]
        public string annotazioni { get; set; }
        /// <summary>
        /// annullato, rettificato and trasmesso_da_soggetto_delegato are plain bools, so an absent
        /// key reads as false, the same as an explicit false.
        /// </summary>
        [JsonPropertyName("annullato")]
        public bool annullato { get; set; }
        [JsonPropertyName("rettificato")]
        public bool rettificato { get; set; }
        [JsonPropertyName("trasmesso_da_soggetto_delegato")]
        public bool trasmesso_da_soggetto_delegato { get; set; }
    }
    /// <summary>
    /// Near-identical keys are separate fields: numero_registrazione_di_rettifica and
    /// numero_registrazione_rettifica each bind on their own, as do riferimenti_operazione and
    /// riferimento_operazione. A payload fills only the one whose key it uses.
    /// </summary>
    public class Riferimenti
    {
        [JsonPropertyName("numero_registrazione")]
        public NumeroRegistrazione numero_registrazione { get; set; }
        [JsonPropertyName("data_ora_registrazione")]
        public DateTime? data_ora_registrazione { get; set; }
        [JsonPropertyName("numero_registrazione_di_rettifica")]
        public NumeroRegistrazione numero_registrazione_di_rettifica { get; set; }
        [JsonPropertyName("numero_registrazione_rettifica")]
        public NumeroRegistrazione numero_registrazione_rettifica { get; set; }
        [JsonPropertyName("causale_operazione_cs")]
        public string causale_operazione_cs { get; set; }
        [JsonPropertyName("causale_operazione")]
        public string causale_operazione { get; set; }
        [JsonPropertyName("stoccaggio_istantaneo")]
        public DateTime? stoccaggio_istantaneo { get; set; }
        [JsonPropertyName("riferimenti_operazione")]
        public List<Operazione> riferimenti_operazione { get; set; }
        [JsonPropertyName("riferimento_operazione")]
        public List<Operazione> riferimento_operazione { get; set; }
        [JsonPropertyName("identificativo_registro")]
        public string identificativo_registro { get; set; }
        [JsonPropertyName("num_iscr_sito")]
        public string num_iscr_sito { get; set; }
        /// <summary>
        /// data_creazione is the only non-nullable DateTime in this class, so it reads as
        /// DateTime.MinValue when absent and throws on JSON null.
        /// </summary>
        [JsonPropertyName("data_creazione")]
        public DateTime data_creazione { get; set; }
        [JsonPropertyName("data_trasmissione")]
        public DateTime? data_trasmissione { get; set; }
        [JsonPropertyName("data_inizio_validita")]
        public DateTime? data_inizio_validita { get; set; }
        [JsonPropertyName("data_fine_validita")]
        public DateTime? data_fine_validita { get; set; }
    }
    /// <summary>
    /// Holds anno and progressivo as ints plus a string identificativo. Operazione repeats these
    /// three keys and adds two bool flags.
    /// </summary>
    public class NumeroRegistrazione
    {
        [JsonPropertyName("anno")]
        public int anno { get; set; }
        [JsonPropertyName("progressivo")]
        public int progressivo { get; set; }
        [JsonPropertyName("identificativo")]
        public string identificativo { get; set; }
    }
    public class Operazione
    {
        [JsonPropertyName("anno")]
        public int anno { get; set; }
        [JsonPropertyName("progressivo")]
        public int progressivo { get; set; }
        [JsonPropertyName("identificativo")]
        public string identificativo { get; set; }
        [JsonPropertyName("associazione_diretta")]
        public bool associazione_diretta { get; set; }
        [JsonPropertyName("incompleto")]
        public bool incompleto { get; set; }
    }
    /// <summary>
    /// A separate type from the Rifiuto used in DatiPartenzaGetById. caratteristiche_pericolo and
    /// categorie_aee are lists of strings. veicolo_fuori_uso is a bool, and its related details sit
    /// in a separate object that stays null when that key is absent.
    /// </summary>
    public class RifiutoRegCro
    {
        [JsonPropertyName("codice_eer")]
        public string codice_eer { get; set; }
        [JsonPropertyName("descrizione_eer")]
        public string descrizione_eer { get; set; }
        [JsonPropertyName("provenienza")]
        public string provenienza { get; set; }
        [JsonPropertyName("caratteristiche_pericolo")]
        public List<string> caratteristiche_pericolo { get; set; }
        [JsonPropertyName("stato_fisico")]
        public string stato_fisico { get; set; }
        [JsonPropertyName("quantita")]
        public Quantita quantita { get; set; }
        [JsonPropertyName("destinato_attivita")]
        public string destinato_attivita { get; set; }
        [JsonPropertyName("categorie_aee")]
        public List<string> categorie_aee { get; set; }
        [JsonPropertyName("veicolo_fuori_uso")]
        public bool veicolo_fuori_uso { get; set; }
        [JsonPropertyName("veicolo_fuori_uso_reg_pubblica_sicurezza")]
        public RegistroPubblicaSicurezza veicolo_fuori_uso_reg_pubblica_sicurezza { get; set; }
    }
    /// <summary>
    /// Reused by RifiutoRegCro, Materiali, Respingimento and the acceptance and transfer classes.
    /// valore is a double, so a JSON 12.5 binds as 12.5, while an absent value binds as 0 and
    /// cannot be told apart from a real zero. unita_misura is free text, and no unit conversion
    /// happens here.
    /// </summary>
    public class Quantita
    {
        [JsonPropertyName("valore")]
        public double valore { get; set; }
        [JsonPropertyName("unita_misura")]
        public string unita_misura { get; set; }
    }
    public class RegistroPubblicaSicurezza
    {
        [JsonPropertyName("numero")]
        public string numero { get; set; }
        [JsonPropertyName("data")]
        public DateTime? data { get; set; }
    }
    /// <summary>
    /// A single object, not a list: one materiale, its description and one Quantita.
    /// </summary>
    public class Materiali
    {
        [JsonPropertyName("materiale")]
        public string materiale { get; set; }
        [JsonPropertyName("descrizione_materiale")]
        public string descrizione_materiale { get; set; }
        [JsonPropertyName("quantita")]
        public Quantita quantita { get; set; }
    }
    public class IntegrazioneFIR
    {
        [JsonPropertyName("numero_fir")]
        public string numero_fir { get; set; }
        [JsonPropertyName("trasporto_transfrontaliero")]
        public bool trasporto_transfrontaliero { get; set; }
        [JsonPropertyName("tipo_trasporto_transfrontaliero")]
        public string tipo_trasporto_transfrontaliero { get; set; }
        [JsonPropertyName("data_inizio_trasporto")]
        public DateTime? data_inizio_trasporto { get; set; }
    }
    /// <summary>
    /// peso_verificato_destino is a non-nullable double, so an absent value reads as 0 and an
    /// explicit null throws. respingimento stays null when its key is absent.
    /// </summary>
    public class Esito
    {
        [JsonPropertyName("data_fine_trasporto")]
        public DateTime? data_fine_trasporto { get; set; }
        [JsonPropertyName("peso_verificato_destino")]
        public double peso_verificato_destino { get; set; }
        [JsonPropertyName("respingimento")]
        public Respingimento respingimento { get; set; }
    }
    public class Respingimento
    {
        [JsonPropertyName("tipo")]
        public string tipo { get; set; }
        [JsonPropertyName("quantita")]
        public Quantita quantita { get; set; }
        [JsonPropertyName("causale")]
        public string causale { get; set; }
        [JsonPropertyName("causale_altro")]
        public string causale_altro { get; set; }
    }
    /// <summary>
    /// The only party type here with an Indirizzo; the other three carry a num_iscrizione_albo or a
    /// num_autorizzazione instead.
    /// </summary>
    public class ProduttoreRegCro
    {
        [JsonPropertyName("denominazione")]
        public string denominazione { get; set; }
        [JsonPropertyName("codice_fiscale")]
        public string codice_fiscale { get; set; }
        [JsonPropertyName("nazione_id")]
        public string nazione_id { get; set; }
        [JsonPropertyName("indirizzo")]
        public Indirizzo indirizzo { get; set; }
    }
    public class Indirizzo
    {
        [JsonPropertyName("citta")]
        public Citta citta { get; set; }
        [JsonPropertyName("indirizzo")]
        public string indirizzo { get; set; }
        [JsonPropertyName("civico")]
        public string civico { get; set; }
        [JsonPropertyName("cap")]
        public string cap { get; set; }
    }
    /// <summary>
    /// comune_id has an attribute, while nazione_id and nome_citta rely on default name matching,
    /// which binds the same snake_case keys.
    /// </summary>
    public class Citta
    {
        [JsonPropertyName("comune_id")]
        public string comune_id { get; set; }
        public string nazione_id { get; set; }
        public string nome_citta { get; set; }
    }
    /// <summary>
    /// Has the same four members as IntermediarioRegCro but is a separate type, so the two cannot
    /// be swapped without mapping.
    /// </summary>
    public class TrasportatoreRegCro
    {
        [JsonPropertyName("denominazione")]
        public string denominazione { get; set; }
        [JsonPropertyName("codice_fiscale")]
        public string codice_fiscale { get; set; }
        [JsonPropertyName("nazione_id")]
        public string nazione_id { get; set; }
        [JsonPropertyName("num_iscrizione_albo")]
        public string num_iscrizione_albo { get; set; }
    }
    public class DestinatarioRegCro
    {
        [JsonPropertyName("denominazione")]
        public string denominazione { get; set; }
        [JsonPropertyName("codice_fiscale")]
        public string codice_fiscale { get; set; }
        [JsonPropertyName("nazione_id")]
        public string nazione_id { get; set; }
        [JsonPropertyName("num_autorizzazione")]
        public string num_autorizzazione { get; set; }
    }
    public class IntermediarioRegCro
    {
        [JsonPropertyName("denominazione")]
        public string denominazione { get; set; }
        [JsonPropertyName("codice_fiscale")]
        public string codice_fiscale { get; set; }
        [JsonPropertyName("nazione_id")]
        public string nazione_id { get; set; }
        [JsonPropertyName("num_iscrizione_albo")]
        public string num_iscrizione_albo { get; set; }
    }
    /// <summary>
    /// Unlike the classes above, its properties are PascalCase, so the attributes are what bind
    /// them. Without an attribute, default case-sensitive matching would look for
    /// IdentificativoRegistro and miss identificativo_registro.
    /// </summary>
    public class XmlEsito
    {
        [JsonPropertyName("identificativo_registro")]
        public string IdentificativoRegistro { get; set; }
        [JsonPropertyName("num_iscr_operatore")]
        public string NumIscrOperatore { get; set; }
        [JsonPropertyName("codice_fiscale_operatore")]
        public string CodiceFiscaleOperatore { get; set; }
        [JsonPropertyName("denominazione_operatore")]
        public string DenominazioneOperatore { get; set; }
        [JsonPropertyName("num_iscr_sito")]
        public string NumIscrSito { get; set; }
        [JsonPropertyName("indirizzo_sito")]
        public string IndirizzoSito { get; set; }
        /// <summary>
        /// DataVidimazione and DataUltimaEsportazione are non-nullable, so absent values read as
        /// DateTime.MinValue, and an explicit null throws.
        /// </summary>
        [JsonPropertyName("data_vidimazione")]
        public DateTime DataVidimazione { get; set; }
        [JsonPropertyName("cciaa")]
        public string Cciaa { get; set; }
        [JsonPropertyName("identificativo_firma")]
        public string IdentificativoFirma { get; set; }
        [JsonPropertyName("denominazione_firma")]
        public string DenominazioneFirma { get; set; }
        [JsonPropertyName("ca_firma")]
        public string CaFirma { get; set; }
        [JsonPropertyName("firma_non_etsi")]
        public bool FirmaNonEtsi { get; set; }
        /// <summary>
        /// The four counters are ints, so any counter that is missing from the payload reads as 0.
        /// </summary>
        [JsonPropertyName("numero_esportazioni_totali")]
        public int NumeroEsportazioniTotali { get; set; }
        [JsonPropertyName("numero_esportazioni_file")]
        public int NumeroEsportazioniFile { get; set; }
        [JsonPropertyName("numero_registrazioni_file")]
        public int NumeroRegistrazioniFile { get; set; }
        [JsonPropertyName("numero_registrazioni_rentri")]
        public int NumeroRegistrazioniRentri { get; set; }
        [JsonPropertyName("numero_registrazioni_ultima_esportazione")]
        public int NumeroRegistrazioniUltimaEsportazione { get; set; }
        [JsonPropertyName("data_ultima_esportazione")]
        public DateTime DataUltimaEsportazione { get; set; }
        /// <summary>
        /// Kept as one string, not split into anno and progressivo as NumeroRegistrazione is.
        /// </summary>
        [JsonPropertyName("ultimo_anno_progressivo_esportato")]
        public string UltimoAnnoProgressivoEsportato { get; set; }
    }
    /// <summary>
    /// One entry with string Tipo and CodiceMessaggio. Each Parametri element is declared as
    /// object, so System.Text.Json fills it with a JsonElement that callers must inspect to read
    /// its value.
    /// </summary>
    public class Validazione
    {
        [JsonPropertyName("tipo")]
        public string Tipo { get; set; }
        [JsonPropertyName("codice_messaggio")]
        public string CodiceMessaggio { get; set; }
        [JsonPropertyName("parametri")]
        public List<object> Parametri { get; set; }
    }
}
