namespace Oblatix.ManicTime.Shared.Reporting;

public static class ReportHelper
{
	/// <summary>The hash groups are known by in categories: of the key, ignoring case (<see cref="HashHelper.GetHashAsBase32String"/>).</summary>
	public static string CreateKeyHash(string key)
	{
		// Uppercased first, so "Word" and "WORD" get the same hash.
		return HashHelper.GetHashAsBase32String(key.ToUpperInvariant());
	}
}
