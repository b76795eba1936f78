namespace Oblatix.ManicTime.Server;

/// <summary>Encrypts secrets kept in settings (E) and decrypts them, null when the text can't be decrypted (DOrNull).</summary>
public interface IStringEncryptionService
{
	string E(string value);

	string DOrNull(string value);
}
