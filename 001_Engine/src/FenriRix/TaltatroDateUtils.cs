using System;
using System.Globalization;

namespace FenriRix
{
	/// <summary>
	/// This class is used to convert strings to DateTime objects and back again. It properly converts to and from
	/// ISO 8601
	/// </summary>
	public class TaltatroDateUtils
	{
		/// <summary>
		/// Convert a DateTime object to a standard date string
		/// </summary>
		/// <param name="dto"></param>
		/// <returns></returns>
		public static string toIso8601(DateTime dto)
		{
			// Converts to UTC first and always writes three fractional digits with a literal Z.
			return dto.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Converts an ISO 8601 formatted date string to a .Net Datetime object
		/// </summary>
		/// <param name="iso8601"></param>
		/// <returns></returns>
		public static DateTime fromIso8601(string iso8601)
		{
			// Input must have exactly three fractional digits plus Z or an offset, or ParseExact
			// throws FormatException. The result is normalized to UTC.
			return DateTime.ParseExact (iso8601, "yyyy-MM-dd'T'HH:mm:ss.fffK", CultureInfo.InvariantCulture).ToUniversalTime ();
		}
	}
}
