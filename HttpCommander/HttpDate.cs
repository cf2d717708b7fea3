using System;
using System.Globalization;

namespace HttpCommander
{
	/// <summary>
	/// Parses http date, compares http dates.
	/// </summary>
	class HttpDate
	{
		public static bool Parse(string header, out DateTime httpDate)
		{
			// The "r" pattern accepts only the fixed English GMT form. Surrounding whitespace is
			// allowed and the result comes back as UTC.
			if (!DateTime.TryParseExact(header, "r", null, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out httpDate))
			{
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// Http date has no milliseconds, but string date has. This causes states fail of dates comparison.
		/// </summary>
		/// <param name="date">Date with milliseconds</param>
		/// <returns>Date without milliseconds</returns>
		public static DateTime TruncateToSeconds(DateTime date)
		{
			// Drops sub-second ticks and keeps Kind, so 10:15:30.750 becomes 10:15:30 and compares
			// equal to a parsed header date.
			return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, date.Kind);
		}

	}
}
