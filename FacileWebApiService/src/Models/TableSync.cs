/*
 * Plain data holder for an int year-like field, a short type, two int codes, a text code and an
 * optional RsaResponse, all defaulting to zero, empty or null.
 */
using System.Data.Odbc;
using System.Diagnostics.CodeAnalysis;
using Serilog.Context;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class TableSync
    {
        public int anno { get; set; } = 0;
        public short tipo { get; set; } = 0;
        public int codice { get; set; } = 0;
        public int cod_1 { get; set; } = 0;
        public int cod_2 { get; set; } = 0;
        public string codalpha { get; set; } = "";
        public RsaResponse ex { get; set; } = null;
    }
}
