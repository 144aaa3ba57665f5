using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
	/// <summary>
	/// Row of a collection/payment batch (admin.scapagro), keyed by the batch's relation and code
	/// and its own index.
	/// </summary>
	public class DistintePagRowsDb
	{
		public short dsr_relaz { get; set; }
		public int dsr_codice { get; set; }
		public int dsr_idx { get; set; }

		public DistintePagRowsDb()
		{
			DistintePagRowsDb self = this;
			DbUtils.Initialize<DistintePagRowsDb>(ref self);
		}
	}
}
