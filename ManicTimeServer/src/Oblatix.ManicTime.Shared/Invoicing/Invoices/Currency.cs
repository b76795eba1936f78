using System.Globalization;

namespace Oblatix.ManicTime.Shared.Invoicing.Invoices;

/// <summary>A currency an invoice can be written in: ISO code, name, symbol and the number of decimal digits its amounts have.</summary>
public record Currency(string Code, string Name, string Symbol, int DecimalDigits)
{
	/// <summary>The currencies of the regions the system knows, one a code, by code.</summary>
	public static Currency[] All { get; } = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
		.Select(a => (Culture: a, Region: new RegionInfo(a.Name)))
		.Where(a => !string.IsNullOrEmpty(a.Region.ISOCurrencySymbol))
		.GroupBy(a => a.Region.ISOCurrencySymbol)
		.Select(a => a.First())
		.Select(a => new Currency(a.Region.ISOCurrencySymbol, a.Region.CurrencyEnglishName, a.Region.CurrencySymbol, a.Culture.NumberFormat.CurrencyDecimalDigits))
		.OrderBy(a => a.Code, StringComparer.Ordinal)
		.ToArray();
}
