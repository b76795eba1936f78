using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared;

public static class HashHelper
{
	private const string Base32Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

	/// <summary>The SHA-256 of the UTF-8 text in lower-case base32, without padding.</summary>
	public static string GetHashAsBase32String(string value)
	{
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
		var result = new StringBuilder();
		int buffer = 0, bits = 0;
		foreach (var b in hash)
		{
			buffer = (buffer << 8) | b;
			bits += 8;
			while (bits >= 5)
			{
				result.Append(Base32Alphabet[(buffer >> (bits - 5)) & 31]);
				bits -= 5;
			}
		}

		if (bits > 0)
		{
			result.Append(Base32Alphabet[(buffer << (5 - bits)) & 31]);
		}

		return result.ToString();
	}
}
