/*
 * Holds one row of a variant-group association. The constructor passes the new instance through
 * DbUtils.Initialize, and GetTableDescription returns a fixed label. Nothing here touches the
 * database.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;
using System.Web;

namespace FacileWebApiService.Models
{
	public class VariantiGroupDb
	{
	
		// PUBLIC FIELDS
		public short vag_flag { get; set; }
		public int vag_codice { get; set; }
		public string vag_desc { get; set; }
		public string vag_user { get; set; }
		public DateTime? vag_created_at { get; set; }
		public DateTime? vag_last_update { get; set; }
		public string vag_unused { get; set; }
		//

		// NEW
		public VariantiGroupDb()
		{
			VariantiGroupDb vag = this;
			DbUtils.Initialize<VariantiGroupDb>(ref vag);
		}
		//

		// BASIC STATIC METHODS
		public static string GetTableDescription()
		{
			return "Associazione gruppi di varianti";
		}
		//
	}
}
