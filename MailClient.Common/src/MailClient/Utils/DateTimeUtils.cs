/*
 * Formats a date or time with the current culture's long date ("D") and long time ("T") patterns.
 */
using System;
using System.Globalization;

namespace MailClient.Utils
{
	public static class DateTimeUtils
	{
		public static string ToLongDateString(DateTime dt)
		{
			return dt.ToString("D", CultureInfo.CurrentCulture);
		}

		public static string ToLongTimeString(DateTime dt)
		{
			return dt.ToString("T", CultureInfo.CurrentCulture);
		}
	}
}
