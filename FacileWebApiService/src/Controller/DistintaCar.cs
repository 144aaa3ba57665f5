/*
 * Holds one record's header values plus its list of DistintaRow lines; the constructor runs
 * DbUtils.Initialize on the new instance, then gives data and rows their own starting values.
 */
using FacileWebApiService.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web.Http;

namespace FacileWebApiService.Controller
{
	public class DistintaCar {
		public DateTime data { get; set; }
		public int cod_dep { get; set; }
		public string ana_codice { get; set; }
		public string ana_desc1 { get; set; }
		public int ana_mis { get; set; }
		public string ana_cod_fornitore { get; set; }
		public string mis_desc { get; set; }
		public string mis_abbr { get; set; }
		public double qta { get; set; }
		public int colli { get; set; }
		public double dis_qta_prod { get; set; }
		public string img_data { get; set; }
		public int num_car { get; set; }
		public int rig_anno { get; set; }
		public short rig_tipo { get; set; }
		public int rig_n_doc { get; set; }
		public DateTime? rig_d_ins { get; set; }
		public TimeSpan? rig_t_ins { get; set; }
		public double dis_qta_prodotta { get; set; }
		public int dis_colli_prodotti { get; set; }
		public List<DistintaRow> rows { get; set; }

		public DistintaCar() {
			// The reference is copied into a local because this cannot be passed by ref in a
			// class; if Initialize reassigns e, the object being built is unaffected.
			DistintaCar e = this;
			DbUtils.Initialize(ref e, false);
			// Assigned after Initialize, so the current local time and an empty list override
			// anything Initialize puts in these two properties.
			data = DateTime.Now;
			rows = new List<DistintaRow>();
		}
	}
}
