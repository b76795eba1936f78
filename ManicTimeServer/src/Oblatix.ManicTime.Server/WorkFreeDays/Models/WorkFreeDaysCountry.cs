namespace Oblatix.ManicTime.Server.WorkFreeDays.Models;

/// <summary>The country whose public holidays the holiday web API gives.</summary>
public class WorkFreeDaysCountry
{
	/// <summary>The ISO 3166-1 alpha-2 code the holiday web API knows the country by ("AT").</summary>
	public string CountryCode { get; set; } = null!;

	/// <summary>
	/// Countries are sorted by this name, and a null name sorts first.
	/// </summary>
	public string? Name { get; set; }
}
