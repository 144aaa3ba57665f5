/*
 * Declares a plain data class with five settable double properties and no logic, so every value
 * comes from whoever fills it.
 */
using System.Data.Odbc;
using System.Windows;
using System.Web.Http.Cors;
using System.Web.Http;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using CrystalDecisions.Shared;
using CrystalDecisions.CrystalReports.Engine;
using System.Text.Json;
using Mustachio;
using Chilkat;

namespace FacileWebApiService.Controller {
    public class FatturatoMensileWidget {
        /// <summary>
        /// Each property defaults to 0.0 until assigned, so an unset value looks the same as a real
        /// zero.
        /// </summary>
        public double tot_periodo_cor { get; set; }
        public double tot_periodo_pre { get; set; }
        public double tot_mese_pre { get; set; }
        public double perc_per { get; set; }
        public double perc_mese { get; set; }
    }
}
