using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace FacileWebApiService.Extensions
{
	/// <summary>
	/// Tests on numbers called by the articles, stock and documents files.
	/// </summary>
	public static partial class NumericExtensions
	{
		/// <summary>
		/// True when the value is zero once rounded to the given decimals.
		/// </summary>
		public static bool TestIfZero(this double value, int decimals = 5)
		{
			return Math.Round(value, decimals, MidpointRounding.AwayFromZero) == 0.0;
		}

		public static bool TestIfZero(this float value, int decimals = 5)
		{
			return TestIfZero((double)value, decimals);
		}
	}

	/// <summary>
	/// String helpers called by the articles and stock files: SQL text checks and the codes read
	/// by scales and barcode readers.
	/// </summary>
	public static partial class StringExtensions
	{
		private static readonly Regex SqlDanger = new Regex(
			@";|--|/\*|\*/|\b(DROP|DELETE|INSERT|UPDATE|ALTER|CREATE|TRUNCATE|EXEC|EXECUTE|GRANT|REVOKE|MERGE|CALL|COPY)\b|\bSELECT\b[\s\S]*\bFROM\b|\w_to_xml|\b(pg|lo)_\w|\b(ts_stat|dblink\w*|setval|set_config)\b|\bU&",
			RegexOptions.IgnoreCase);

		/// <summary>
		/// True when text that is put into an SQL statement as it is (a filter, a search, an
		/// order) holds a statement separator, a comment, a reserved word that changes data, a
		/// SELECT ... FROM that reads other data, or a call that reads other data or server files
		/// or changes data without those words (table_to_xml, pg_read_file, lo_import, setval ...).
		/// </summary>
		public static bool SqlDangerCheck(this string s)
		{
			return !string.IsNullOrEmpty(s) && SqlDanger.IsMatch(s);
		}

		private static readonly Regex OrderByList = new Regex(
			@"^\s*[A-Za-z_][A-Za-z0-9_.]*(\s+(ASC|DESC))?(\s*,\s*[A-Za-z_][A-Za-z0-9_.]*(\s+(ASC|DESC))?)*\s*$",
			RegexOptions.IgnoreCase);

		/// <summary>
		/// True when the text is an ORDER BY list: column names, each with an optional ASC or DESC.
		/// </summary>
		public static bool IsOrderByList(this string s)
		{
			return OrderByList.IsMatch(s);
		}

		/// <summary>
		/// True when the text is not empty and holds only the digits 0-9.
		/// </summary>
		public static bool AllDigits(this string s)
		{
			return !string.IsNullOrEmpty(s) && s.All(c => c >= '0' && c <= '9');
		}

		/// <summary>
		/// The text with its URI escapes (%20, %2F ...) decoded; null gives "".
		/// </summary>
		public static string DecodeUri(this string s)
		{
			return Uri.UnescapeDataString(s ?? "");
		}

		/// <summary>
		/// The EAN code of the digits given (12 for EAN-13, 7 for EAN-8) with its check digit
		/// added: digits are weighted 3 and 1 from the right, the check digit brings the sum to a
		/// multiple of 10.
		/// </summary>
		public static string CheckDigitEan(this string s)
		{
			s = (s ?? "").Trim();
			int sum = 0;
			for (int i = 0; i < s.Length; i++)
			{
				int digit = s[s.Length - 1 - i] - '0';
				sum += (i % 2 == 0) ? digit * 3 : digit;
			}
			return s + ((10 - (sum % 10)) % 10).ToString();
		}

		/// <summary>
		/// Value field of a scale barcode (EAN-13 beginning with 2: product code, five digits of
		/// value, check digit), as the integer the five digits make; 0 when the code is too short
		/// or the field is not numeric.
		/// </summary>
		private static int GetCodiceBilanciaCampo(string s)
		{
			s = (s ?? "").Trim();
			if (s.Length < 12)
				return 0;
			return int.TryParse(s.Substring(7, 5), out int value) ? value : 0;
		}

		/// <summary>
		/// Weight in kilograms read from a scale barcode (value field in grams).
		/// </summary>
		public static double GetCodiceBilanciaPeso(this string s)
		{
			return GetCodiceBilanciaCampo(s) / 1000.0;
		}

		/// <summary>
		/// Amount read from a scale barcode (value field in cents).
		/// </summary>
		public static double GetCodiceBilanciaVal(this string s)
		{
			return GetCodiceBilanciaCampo(s) / 100.0;
		}

		/// <summary>
		/// Article code of a scale barcode: its first lenCod characters with the rest of the code
		/// turned to zeros, cut to maxLen characters.
		/// </summary>
		public static string GetCodiceBilanciaCod(this string s, int lenCod, int maxLen)
		{
			s = (s ?? "").Trim();
			if (s.Length > lenCod)
				s = s.Substring(0, lenCod).PadRight(s.Length, '0');
			return s.Length > maxLen ? s.Substring(0, maxLen) : s;
		}
	}
}
