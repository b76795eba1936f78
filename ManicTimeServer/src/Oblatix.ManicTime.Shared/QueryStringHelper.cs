using System.Net;

namespace Oblatix.ManicTime.Shared;

public static class QueryStringHelper
{
	/// <summary>A value the web UI URL-encoded within a query string value (e.g. a key in a comma-separated list).</summary>
	public static string UrlDecode(string value)
	{
		// Also turns '+' into a space.
		return WebUtility.UrlDecode(value);
	}
}
