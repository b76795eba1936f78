using System.Security.Cryptography;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class IconExtensions
{
	/// <summary>What tells icons apart (hex SHA-1 of the bytes), for the web UI to cache them by.</summary>
	public static string GetIconHash(this byte[] icon)
	{
		// Always 40 lower-case hex characters, and equal bytes always give the same hash.
		return Convert.ToHexStringLower(SHA1.HashData(icon));
	}
}
