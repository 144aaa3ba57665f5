/*
 * Builds report parameter objects that fill the inherited name, subreport, type tag and pVal value
 * fields, with a number variant and a time variant. TimeParameters also keeps the time in its own
 * nullable val. Sort describes a Crystal Reports group sort on a named field with a chosen
 * direction.
 */
using System;
using CrystalDecisions.Shared;

namespace FacileWebApiService.Helpers
{
	public class NumParameters : Parameters
	{
		public NumParameters(string nam, string rep, double value)
		{
			name = nam;
			subreport = rep;
			type = "NUMBER";
			pVal = (double)0;
			pVal = value;
		}
	}

	public class TimeParameters : Parameters
	{
		public DateTime? val { get; set; }

		public TimeParameters(string nam, string rep, int value)
		{
			//secondi
			int hour = value / 3600;
			// Splits a count of seconds into parts; for example, 3725 gives hour 1, min 2 and sec
			// 5.
			int min = (value - hour * 3600) / 60;
			int sec = value - hour * 3600 - min * 60;

			name = nam;
			subreport = rep;
			type = "TIME";
			// The date part is fixed at 1/1/1, so a value of 86400 seconds or more, or a negative
			// one, yields an out-of-range hour and the DateTime constructor throws.
			pVal = new DateTime(1, 1, 1, hour, min, sec);
			val = new DateTime(1, 1, 1, hour, min, sec);
		}

		public TimeParameters(string nam, string rep, int hh, int mm, int ss)
		{
			name = nam;
			subreport = rep;
			type = "TIME";
			pVal = new DateTime(1, 1, 1, hh, mm, ss);
			val = new DateTime(1, 1, 1, hh, mm, ss);
		}

		public TimeParameters(string nam, string rep, DateTime time)
		{
			name = nam;
			subreport = rep;
			type = "TIME";
			pVal = time;
			val = time;
		}
	}

	public class Sort
	{
		public SortFieldType type { get; set; }
		public string name { get; set; }
		public SortDirection direction { get; set; }
		public Sort(string nam, SortDirection dir)
		{
			// Every Sort built here is a group sort field; only the name and direction vary.
			type = SortFieldType.GroupSortField;
			name = nam;
			direction = dir;
		}
	}
}
