namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// A weight read from a scale, in kilograms.
    /// </summary>
    public class Weight
    {
        public double peso { get; set; }
    }
}
