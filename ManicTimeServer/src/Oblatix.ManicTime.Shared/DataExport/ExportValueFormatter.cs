/*
 * Turns one exported value into text based on its runtime type, using the invariant culture in
 * every formatted case, so the result does not depend on the server's locale.
 */
using System.Globalization;

namespace Oblatix.ManicTime.Shared.DataExport;

/// <summary>Writes exported values as text: numbers with the export's decimal separator, dates in its date format.</summary>
public static class ExportValueFormatter
{
	public static string Format(object? value, ExportDataSettings settings)
	{
		switch (value)
		{
			case null:
				return "";
			case string text:
				return text;
			case bool flag:
				return flag ? "true" : "false";
			case DateTime dateTime:
				var dateFormat = string.IsNullOrEmpty(settings.CustomSystemDateFormat) ? "yyyy-MM-dd" : settings.CustomSystemDateFormat;
				var timeFormat = settings.DisplayHourFormat == Display.DisplayHourFormat.Hour12 ? "h:mm:ss tt" : "HH:mm:ss";
				// A value whose time of day is zero prints only the date; otherwise the time is
				// added, so 14:05:09 prints as 2:05:09 PM with Hour12.
				return dateTime.ToString(dateTime.TimeOfDay == TimeSpan.Zero ? dateFormat : dateFormat + " " + timeFormat, CultureInfo.InvariantCulture);
			// The integer types print no decimal point, so the separator replacement below only
			// changes double, float and decimal values.
			case IFormattable number when value is double or float or decimal or int or long or short or byte:
				var numberText = number.ToString(null, CultureInfo.InvariantCulture);
				// The invariant format has no group separators, so only the decimal point is
				// swapped: 1234.5 with "," becomes "1234,5".
				return string.IsNullOrEmpty(settings.CustomDecimalSeparator) ? numberText : numberText.Replace(".", settings.CustomDecimalSeparator);
			default:
				return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
		}
	}
}
