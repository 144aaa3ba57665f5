/*
 * Parameter and Query hold a SQL text with its named, ODBC-typed values, as plain settable
 * properties with no logic.
 */
using System.Collections.Generic;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
	public class Parameter
	{
		public string name { get; set; }
		public OdbcType type { get; set; }
		public object value { get; set; }

		public Parameter() { }
	}

	public class Query
	{
		public string query { get; set; }
		public List<Parameter> parameters { get; set; }

		public Query() { }
	}
}
