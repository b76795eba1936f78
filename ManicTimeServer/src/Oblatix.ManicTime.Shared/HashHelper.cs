using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared;

public static class HashHelper
{
	/// <summary>The SHA-256 hash of the UTF-8 text, in Base64.</summary>
	public static string GetHashAsBase64String(this string value) =>
		Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

	/// <summary>The SHA-256 hash of the UTF-8 text, in lower-case Base32 without padding (safe in keys and file names).</summary>
	public static string GetHashAsBase32String(string value)
	{
		const string alphabet = "abcdefghijklmnopqrstuvwxyz234567";
		var result = new StringBuilder();
		// SHA-256 gives 32 bytes, which is 256 bits: 51 full characters plus one leftover bit, so
		// every result is 52 characters.
		int buffer = 0, bits = 0;
		foreach (var b in SHA256.HashData(Encoding.UTF8.GetBytes(value)))
		{
			// Older bits shift out of the int; only the unread low bits are masked out and used.
			buffer = (buffer << 8) | b;
			bits += 8;
			while (bits >= 5)
			{
				result.Append(alphabet[(buffer >> (bits - 5)) & 31]);
				bits -= 5;
			}
		}

		if (bits > 0)
		{
			// Pads the leftover bits with zeros on the right to make a last 5-bit group.
			result.Append(alphabet[(buffer << (5 - bits)) & 31]);
		}

		return result.ToString();
	}
}
