namespace FacileWebApiService.Models
{
    /// <summary>
    /// VAT register numbers (pno_reg, cac_reg) whose protocol counters are kept per section in
    /// totsezio, tse_prog_iva_0 to tse_prog_iva_5: three VAT registers and three non-VAT ones.
    /// </summary>
    static class GenericData
    {
        public const int Reg_Iva1 = 2;
        public const int Reg_Iva2 = 3;
        public const int Reg_Iva3 = 4;
        public const int Reg_noIva1 = 5;
        public const int Reg_noIva2 = 6;
        public const int Reg_noIva3 = 7;
    }
}
