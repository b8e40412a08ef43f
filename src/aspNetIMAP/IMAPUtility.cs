/*
 * Converts between DateTime values and the text forms of dates used in IMAP and mail headers.
 * ToIMAPDate builds a day-month-year string, adding 24-hour time and a numeric zone from
 * TimeZoneOffset unless only the day is wanted. FromInternalIMAPDate reorders an IMAP date into
 * year-month-day before parsing it. FromRFC822Date first parses the header text with
 * DateTime.Parse, falls back to a token scan in ParseDateParts, and then moves the result by the
 * trailing offset in RemoveNonGMTOffset. Failed header parses end as DateTime.MinValue instead of
 * an exception.
 */
using System;
using System.Text.RegularExpressions;
using aspNetMmieInternal;

namespace aspNetIMAP
{
	/// <summary>
	/// All members are static, so the public constructor creates an instance with no state.
	/// </summary>
	public class IMAPUtility {
		#region Constructor
		public IMAPUtility()
		{
		}
		#endregion
		#region Public Shared Methods
		public static string ToIMAPDate() { return ToIMAPDate(DateTime.Now, false); }
		public static string ToIMAPDate(DateTime dateTime) { return ToIMAPDate(dateTime, false); }
		/// <summary>
		/// The day is zero-padded, so a day of 5 gives "05"; the month comes from
		/// ProtocolConstants.MonthNames rather than culture formatting.
		/// </summary>
		public static string ToIMAPDate(DateTime dateTime, bool dayOnly) {
			string day = dateTime.ToString("dd", System.Globalization.DateTimeFormatInfo.InvariantInfo);
			
			int monthIndex = dateTime.Month - 1;
			// Month is always 1 to 12, so this guard never changes the index; MonthNames is read by
			// a zero-based month index.
			if (monthIndex < 0 || monthIndex > 11) { monthIndex = 0; }
			string month = ProtocolConstants.MonthNames[monthIndex];
			
			string year = dateTime.ToString("yyyy", System.Globalization.DateTimeFormatInfo.InvariantInfo);

			string dateFormat = null;

			if (dayOnly) {
				string dayOnlyFormat = @"{0}-{1}-{2}";
				dateFormat = string.Format(dayOnlyFormat, day, month, year);
			}
			else {
				string fullDateFormat = @"{0}-{1}-{2} {3} {4}";
				string time = dateTime.ToString("HH:mm:ss", System.Globalization.DateTimeFormatInfo.InvariantInfo);
				string timeZone = TimeZoneOffset(dateTime);
				dateFormat = string.Format(fullDateFormat, day, month, year, time, timeZone);
			}
		
			return dateFormat;
		}

		/// <summary>
		/// The sign is the first character of the offset's TimeSpan text, which is "-" only for
		/// negative offsets; a zero offset begins with "0" and gives "+0000", and an offset of
		/// minus three and a half hours gives "-0330".
		/// </summary>
		public static string TimeZoneOffset(DateTime date) {
			TimeZone time = TimeZone.CurrentTimeZone;
			string offsetSign = time.GetUtcOffset(date).ToString().Substring(0, 1);
			string offsetHours= Math.Abs(time.GetUtcOffset(date).Hours).ToString("00");
			string offsetMins = Math.Abs(time.GetUtcOffset(date).Minutes).ToString("00");

			if (offsetSign == "-") {
				return "-" + offsetHours + offsetMins;
			} else {
				return "+" + offsetHours + offsetMins;
			}
		}

		

		/// <summary>
		/// Only the first two tokens are read: the dash-separated date and the time; an unknown
		/// month name becomes "01" through FromIMAPMonth.
		/// </summary>
		public static DateTime FromInternalIMAPDate(string imapDate) {
			string[] dateparts = ImapHelper.SplitTokens(imapDate.Trim());

			if (dateparts.Length < 3) {
				throw new IMAPException("Error: unknown IMAP internalservdate format encountered " +
					imapDate + "\nExpected format DOW, dd month yyyy, hh:nn:ss <-0000|+0000>");
			}

			DateTime returnDateTime;
			try {
				string[] dateMonthYear = dateparts[0].Split('-');
				// Reorders day-month-year into year-month-day, so tokens "17-Jul-1996" and
				// "02:44:25" become "1996-07-17 02:44:25".
				string normalizedDate = dateMonthYear[2] + "-" + FromIMAPMonth(dateMonthYear[1]) + "-" + dateMonthYear[0] + " " + dateparts[1];

				returnDateTime = DateTime.Parse(normalizedDate);
			}
			catch(Exception exc) {
				throw new IMAPException("Error: unknown IMAP internalservdate format encountered " + imapDate + "\nExpacted format DOW, dd month yyyy, hh:nn:ss <-0000|+0000>" +
					"\n ERROR: " + exc.Message);
			}

			return returnDateTime;
		}

		/// <summary>
		/// Input with no space after its first character returns DateTime.MinValue; callers must
		/// test for that value rather than catch an exception.
		/// </summary>
		public static DateTime FromRFC822Date(string emailDate) {
			int positionOfLastSpace = emailDate.LastIndexOf(" ");

			DateTime returnDateTime;
			if (positionOfLastSpace > 0) {
				DateTime gmtRelativeTime = DateTime.MinValue;
				// Drops the last space-separated token, which is taken to be the zone, so
				// DateTime.Parse sees only the date and time.
				string rawDateTime = emailDate.Substring(0, positionOfLastSpace);
				try {
					returnDateTime = DateTime.Parse(rawDateTime);
				}
				catch {
					try {
						// The fallback gets the whole header, zone included, because
						// ParseDateParts keeps only tokens it recognises.
						gmtRelativeTime = ParseDateParts(emailDate);
					}
					catch {
						//pass for now. The error will be handeled later.
						gmtRelativeTime = DateTime.MinValue;
					}

					returnDateTime = gmtRelativeTime;
				}
				
				//if there are no errors... (ie. the above conversion went OK, we still need to get the timezone...(if it exists) from
				// the end of the emailDate string
				gmtRelativeTime = returnDateTime;
				// The offset is applied only when a date was found; if RemoveNonGMTOffset throws,
				// the unshifted value is kept.
				if (returnDateTime != DateTime.MinValue) {
					try {
						string offsetTimeZone = emailDate.Substring(positionOfLastSpace).Trim();
						returnDateTime = RemoveNonGMTOffset(offsetTimeZone, returnDateTime);
					}
					catch {
						//pass, we'll use the last stored time (ie. gmtRelativeTime)
						returnDateTime = gmtRelativeTime;
					}
				}
			}
			else {
				returnDateTime = DateTime.MinValue;
			}

			return returnDateTime;
		}

		/// <summary>
		/// Matching ignores case through ToLower, and any unrecognised name maps to "01".
		/// </summary>
		public static string FromIMAPMonth(string month) {
			ImapHelper.RequireNonBlank("month", month);

			string returnValue = "01";
			switch (month.ToLower()) {
				case "jan":
					returnValue = "01";
					break;
				case "feb":
					returnValue = "02";
					break;
				case "mar":
					returnValue = "03";
					break;
				case "apr":
					returnValue = "04";
					break;
				case "may":
					returnValue = "05";
					break;
				case "jun":
					returnValue = "06";
					break;
				case "jul":
					returnValue = "07";
					break;
				case "aug":
					returnValue = "08";
					break;
				case "sep":
					returnValue = "09";
					break;
				case "oct":
					returnValue = "10";
					break;
				case "nov":
					returnValue = "11";
					break;
				case "dec":
					returnValue = "12";
					break;
				default:
					returnValue = "01";
					break;
			}

			return returnValue;
		}
		#endregion
		#region Private Shared Methods
		/// <summary>
		/// Only a five-character token such as "-0500" or "+0130" is applied; anything else, such
		/// as a zone name, leaves the time unchanged. The sign is inverted to move local time to
		/// GMT: "-0500" adds five hours, and "+0130" subtracts one hour and thirty minutes.
		/// </summary>
		private static System.DateTime RemoveNonGMTOffset(string offsetTimeZone, DateTime relativeTime) {
			try {
				if (offsetTimeZone.Length == 5) {
					int positiveNegative = -1;
					if (offsetTimeZone[0] == '-') {
						positiveNegative = 1;
					}

					int offsetHours	 = int.Parse(offsetTimeZone.Substring(1, 2)) * positiveNegative;
					int offsetMinutes = int.Parse(offsetTimeZone.Substring(3, 2)) * positiveNegative;

					relativeTime = relativeTime.AddMinutes(offsetMinutes);
					relativeTime = relativeTime.AddHours(offsetHours);
				}
			}
			catch {
				throw;
			}

			return relativeTime;
		}

		/// <summary>
		/// Fills each slot with the first matching token, testing time, month, day and year in that
		/// order; a token never fills more than one slot.
		/// </summary>
		private static System.DateTime ParseDateParts(string emailDate) {
			string[] dateParts = Regex.Split(emailDate, @"\s+");
			
			string time  = string.Empty;
			string month = string.Empty;
			string day   = string.Empty;
			string year  = string.Empty;
			string mMonth = string.Empty;

			for (int i = 0; i < dateParts.Length; i++) {
				string thisPart = dateParts[i];
				if (time == string.Empty && isTime(thisPart)) {
					time = thisPart;
					continue;
				}
				else if (month == string.Empty && FromInternalMonth(thisPart.ToLower(), out mMonth)) {
					month = mMonth;
					continue;
				}
				else if (day == string.Empty && isDay(thisPart)) {
					day = thisPart;
					continue;
				}
				else if (year == string.Empty && isYear(thisPart)){
					year = thisPart;
					continue;
				}
			}

			DateTime finalDateTime;
			try {
				// Indices 2, 1 and 0 place year, month and day in ISO order; a slot left empty
				// yields a malformed string, and the rethrown parse error is caught by
				// FromRFC822Date.
				string normalizedDate = string.Format(@"{2}-{1}-{0} {3}", day, month, year, time);
				finalDateTime = DateTime.Parse(normalizedDate);
			}
			catch {
				throw;
			}

			return finalDateTime;
		}

		private static bool isTime(string possibleTime) {
			string timeMatchString = @"\d\d:\d\d:\d\d";
			return Regex.IsMatch(possibleTime, timeMatchString);
		}

		/// <summary>
		/// Accepts four numeric characters whose first two digits exceed 18, so 1900 passes and
		/// 1899 does not.
		/// </summary>
		private static bool isYear(string possibleYear) {
			bool returnValue = false;
			if (possibleYear.Length == 4 && (isNumeric(possibleYear))) {
				int century = int.Parse(possibleYear.Substring(0, 2));
				if (century > 18) {
					returnValue = true;
				}
			}

			return returnValue;
		}

		/// <summary>
		/// One or two numeric characters count as a day; the value is not checked against the days
		/// in a month, so DateTime.Parse rejects a day such as 45.
		/// </summary>
		private static bool isDay(string possibleDay) {
			bool returnValue = false;
			if (possibleDay.Length == 1 || possibleDay.Length == 2) {
				returnValue = isNumeric(possibleDay);
			}

			return returnValue;
		}

		/// <summary>
		/// One decimal point is allowed; char.IsNumber also accepts Unicode numerals beyond ASCII
		/// digits.
		/// </summary>
		private static bool isNumeric(string possibleNumber) {
			bool decimalFound = false;
			for (int i = 0; i < possibleNumber.Length; i++) {
				if (possibleNumber[i] == '.') {
					if (decimalFound) {
						return false;
					}
					decimalFound = true;
				}
				else if (!char.IsNumber(possibleNumber[i])) {
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Expects input already in lower case, as ParseDateParts passes it; a miss returns false
		/// with an empty mapped value.
		/// </summary>
		private static bool FromInternalMonth(string month, out string mappedMonth) {
			bool returnValue = false;
			mappedMonth = String.Empty;
			switch (month) {
				case "jan":
					returnValue = true;
					mappedMonth = "01";
					break;
				case "feb":
					returnValue = true;
					mappedMonth = "02";
					break;
				case "mar":
					returnValue = true;
					mappedMonth = "03";
					break;
				case "apr":
					returnValue = true;
					mappedMonth = "04";
					break;
				case "may":
					returnValue = true;
					mappedMonth = "05";
					break;
				case "jun":
					returnValue = true;
					mappedMonth = "06";
					break;
				case "jul":
					returnValue = true;
					mappedMonth = "07";
					break;
				case "aug":
					returnValue = true;
					mappedMonth = "08";
					break;
				case "sep":
					returnValue = true;
					mappedMonth = "09";
					break;
				case "oct":
					returnValue = true;
					mappedMonth = "10";
					break;
				case "nov":
					returnValue = true;
					mappedMonth = "11";
					break;
				case "dec":
					returnValue = true;
					mappedMonth = "12";
					break;
				default:
					returnValue = false;
					mappedMonth = String.Empty;
					break;
			}

			return returnValue;
		}
		#endregion
	}
}
