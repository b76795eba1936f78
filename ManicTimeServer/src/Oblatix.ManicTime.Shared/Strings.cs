namespace Oblatix.ManicTime.Shared;

/// <summary>Messages of the shared code.</summary>
internal static class Strings
{
	public const string password_encryption_not_initialized = "Password encryption is not initialized: set its key and IV first.";
}
