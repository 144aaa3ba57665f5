/*
 * Maps a JSON check result onto C# properties; each attribute binds a PascalCase property to its
 * snake_case key for System.Text.Json.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace FacileWebApiService.ViewModel.Rentri
{
    public class XmlCheckResult
    {
        [JsonPropertyName("esito")]
        public XmlEsito Esito { get; set; }

        [JsonPropertyName("tipo")]
        public string Tipo { get; set; }

        [JsonPropertyName("transazione_id")]
        public string TransazioneId { get; set; }

        /// <summary>
        /// If the validazione key is missing, this list stays null after deserialisation.
        /// </summary>
        [JsonPropertyName("validazione")]
        public List<Validazione> Validazione { get; set; }

        [JsonPropertyName("errore")]
        public bool Errore { get; set; }

        [JsonPropertyName("tempo_elaborazione")]
        public string TempoElaborazione { get; set; }
    }
}
