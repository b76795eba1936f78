using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Encrypts the secrets the server keeps and must read back (the SMTP password, locked users' secrets) with AES-GCM under the
/// server's key, the setting "security.secretsKey" made at the first start.
/// </summary>
public static class Crypter
{
	/// <summary>
	/// Every stored secret depends on this setting; changing or losing it makes them all
	/// undecryptable.
	/// </summary>
	private const string KeySetting = "security.secretsKey";
	private const int NonceSize = 12;
	private const int TagSize = 16;

	private static byte[]? _key;

	/// <summary>Takes the server's key from the settings, making it when there is none yet.</summary>
	public static void Initialize(GlobalAppSettings globalAppSettings)
	{
		var key = globalAppSettings.GetSnapshotForGlobalScope().Get<string?>(KeySetting);
		if (key == null)
		{
			// 32 random bytes, an AES-256 key. The calls block because this runs in a synchronous
			// build callback.
			key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
			using var updater = globalAppSettings.GetUpdaterForGlobalScopeAsync().GetAwaiter().GetResult();
			updater.Update(KeySetting, key);
			updater.CommitAsync().GetAwaiter().GetResult();
		}

		_key = Convert.FromBase64String(key);
	}

	public static string Encrypt(string value)
	{
		var plain = Encoding.UTF8.GetBytes(value);
		// Layout: nonce (12) | tag (16) | ciphertext, which is as long as the plaintext. A 5-byte
		// value gives 33 bytes, 44 Base64 characters.
		var result = new byte[NonceSize + TagSize + plain.Length];
		var nonce = result.AsSpan(0, NonceSize);
		// A new random nonce on every call, since GCM must never reuse a nonce under one key.
		RandomNumberGenerator.Fill(nonce);
		using var aes = new AesGcm(GetKey(), TagSize);
		aes.Encrypt(nonce, plain, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
		return Convert.ToBase64String(result);
	}

	/// <summary>The text <see cref="Encrypt"/> made <paramref name="value"/> from; throws <see cref="CryptographicException"/> for anything else.</summary>
	public static string Decrypt(string value)
	{
		byte[] data;
		try
		{
			data = Convert.FromBase64String(value);
		}
		catch (FormatException e)
		{
			throw new CryptographicException("The value is not encrypted.", e);
		}

		// Anything Encrypt made is at least 28 bytes; an empty plaintext gives exactly that.
		if (data.Length < NonceSize + TagSize)
		{
			throw new CryptographicException("The value is not encrypted.");
		}

		var plain = new byte[data.Length - NonceSize - TagSize];
		using var aes = new AesGcm(GetKey(), TagSize);
		// Throws CryptographicException on a wrong key or altered data.
		aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
		return Encoding.UTF8.GetString(plain);
	}

	private static byte[] GetKey()
	{
		return _key ?? throw new InvalidOperationException("The server's secrets key is not loaded.");
	}
}
