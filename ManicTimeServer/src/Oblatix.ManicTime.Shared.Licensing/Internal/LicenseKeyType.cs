namespace Oblatix.ManicTime.Shared.Licensing.Internal;

/// <summary>What a <see cref="LicenseKey"/> holds.</summary>
internal enum LicenseKeyType
{
	/// <summary>No licence.</summary>
	None,

	/// <summary>A licence account: user name and password.</summary>
	UserAccount
}
