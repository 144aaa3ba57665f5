namespace FacileWebApiService.Helpers
{
    /// <summary>
    /// Values of the integer yes/no columns (iva_rep_cassa, ...).
    /// </summary>
    public static class DbBool
    {
        public const int VERO = 1;
    }
}
