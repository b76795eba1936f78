using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Keeps a locked user's secret (<see cref="Shared.Users.ServerUser.LockSecret"/>) encrypted (AES-GCM) with the server's key, the
/// setting "security.lockSecretKey" made at the first start: the set-password link of a user not activated yet can be shown
/// and mailed again, and nobody reading the database can use it.
/// </summary>
public static class LockSecretProtector
{
	private const string KeySetting = "security.lockSecretKey";
	private const int NonceSize = 12;
	private const int TagSize = 16;

	private static byte[]? _key;

	/// <summary>Takes the server's key from the settings, making it when there is none yet.</summary>
	public static void Initialize(GlobalAppSettings globalAppSettings)
	{
		var key = globalAppSettings.GetSnapshotForGlobalScope().Get<string?>(KeySetting);
		if (key == null)
		{
			key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
			using var updater = globalAppSettings.GetUpdaterForGlobalScopeAsync().GetAwaiter().GetResult();
			updater.Update(KeySetting, key);
			updater.CommitAsync().GetAwaiter().GetResult();
		}

		_key = Convert.FromBase64String(key);
	}

	public static string Protect(string secret)
	{
		var plain = Encoding.UTF8.GetBytes(secret);
		var result = new byte[NonceSize + TagSize + plain.Length];
		var nonce = result.AsSpan(0, NonceSize);
		RandomNumberGenerator.Fill(nonce);
		using var aes = new AesGcm(GetKey(), TagSize);
		aes.Encrypt(nonce, plain, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize));
		return Convert.ToBase64String(result);
	}

	/// <summary>The secret, or null when <paramref name="protectedSecret"/> was not made by <see cref="Protect"/> with this key.</summary>
	public static string? Unprotect(string? protectedSecret)
	{
		try
		{
			var data = Convert.FromBase64String(protectedSecret ?? "");
			if (data.Length < NonceSize + TagSize)
			{
				return null;
			}

			var plain = new byte[data.Length - NonceSize - TagSize];
			using var aes = new AesGcm(GetKey(), TagSize);
			aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
			return Encoding.UTF8.GetString(plain);
		}
		catch (Exception e) when (e is FormatException or CryptographicException)
		{
			return null;
		}
	}

	private static byte[] GetKey()
	{
		return _key ?? throw new InvalidOperationException("The lock secret key is not loaded.");
	}
}
