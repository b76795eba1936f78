namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The "passwordPolicy" settings for ManicTime users' passwords.</summary>
public static class PasswordPolicyAppSettingsExtensions
{
	private const string MinLengthKey = "passwordPolicy.minLength";
	private const string MinCharacterGroupsKey = "passwordPolicy.minCharacterGroups";

	/// <summary>
	/// No fallback is applied here, unlike the array getters; the value comes straight from the
	/// settings.
	/// </summary>
	public static int GetPasswordPolicyMinLength(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<int>(MinLengthKey);

	public static void SetPasswordPolicyMinLength(this IGlobalAppSettingsUpdater updater, int value) =>
		updater.Update(MinLengthKey, value);

	/// <summary>How many of the groups lower case, upper case, digits and other characters a password must use.</summary>
	public static int GetPasswordPolicyMinCharacterGroups(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<int>(MinCharacterGroupsKey);

	/// <summary>
	/// Counts among the four groups listed above, e.g. 3 means any three of them.
	/// </summary>
	public static void SetPasswordPolicyMinCharacterGroups(this IGlobalAppSettingsUpdater updater, int value) =>
		updater.Update(MinCharacterGroupsKey, value);
}
