/*
 * Int-backed internal enum of fourteen distinct, consecutive codes running from 1 to 14.
 */
namespace FacileWebApiService.Models
{
    enum TipoIva
    {
        /// <summary>
        /// Numbering starts at 1, so default(TipoIva) is 0 and matches no named member.
        /// </summary>
        TIPO_IVA_IMPONIBILE = 1,
        TIPO_IVA_ESENTE = 2,
        TIPO_IVA_NON_IMPONIBILE = 3,
        TIPO_IVA_NON_SOGGETTO = 4,
        TIPO_IVA_RIT_ACCONTO = 5,
        TIPO_IVA_NON_IMP_ART8_2 = 6,
        TIPO_IVA_RETTIFICA = 7,
        TIPO_IVA_EXP_IMP = 8,
        TIPO_IVA_CREDITI_DIV = 9,
        TIPO_IVA_CORRIS_VENT = 10,
        TIPO_IVA_ESC_ART15 = 11,
        TIPO_IVA_REG_MARGINE = 12,
        TIPO_IVA_REVERSE_CHARGE = 13,
        TIPO_IVA_ASSOLTA_ALTRO_STATO_UE = 14
    }
}
