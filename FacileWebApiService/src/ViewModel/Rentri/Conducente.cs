/*
 * Holds two name strings, nome and cognome, nested as conducente in the transport classes.
 */
namespace FacileWebApiService.ViewModel.Rentri
{
    public class Conducente
    {
        public string nome { get; set; }
        public string cognome { get; set; }
    }
}
