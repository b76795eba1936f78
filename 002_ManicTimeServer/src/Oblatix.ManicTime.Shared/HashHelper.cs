using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared;

public static class HashHelper
{
	/// <summary>The SHA-256 hash of the UTF-8 text, in Base64.</summary>
	public static string GetHashAsBase64String(this string value) =>
		Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
