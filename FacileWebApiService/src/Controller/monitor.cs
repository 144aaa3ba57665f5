/*
 * Plain data classes forming a four-level tree: MonitorGroup holds MonitorCli items, each holds
 * MonitorNegozi, each holds MonitorCasse, which hold MonitorDb entries.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileWebApiService.Controller
{
    public class MonitorGroup
    {
        /// <summary>
        /// None of the lists is initialized, so each stays null until assigned.
        /// </summary>
        public List<MonitorCli> clienti { get; set; }
        public string des_gru { get; set; } = "";
    }

    public class MonitorCli
    {
        public int cod_cli { get; set; }
        public List<MonitorNegozi> negozi { get; set; }
        public string des_cli { get; set; } = "";
    }

    public class MonitorNegozi
    {
        public int cod_pv { get; set; }
        /// <summary>
        /// Unlike des_gru and des_cli, this starts null rather than empty.
        /// </summary>
        public string des_pv { get; set; }
        public List<MonitorCasse> casse { get; set; }
    }

    public class MonitorCasse
    {
        public int cassa { get; set; }
        public List<MonitorDb> operations { get; set; }
    }
}
