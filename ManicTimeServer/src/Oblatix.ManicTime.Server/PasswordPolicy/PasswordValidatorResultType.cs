namespace Oblatix.ManicTime.Server.PasswordPolicy;

/// <summary>Why <see cref="PasswordValidator"/> accepted or refused a password.</summary>
public enum PasswordValidatorResultType
{
	Ok,
	TooShort,
	TooLong,
	/// <summary>
	/// Fewer character groups than the policy minimum.
	/// </summary>
	MissingCharacterGroups,
	ContainsForbiddenPattern
}
