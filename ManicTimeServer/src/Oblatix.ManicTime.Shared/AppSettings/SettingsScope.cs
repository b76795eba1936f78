namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>Where saved settings apply: the global scope, or one of a type and id such as ("User", "5").</summary>
public record SettingsScope(string Type, string Id)
{
	/// <summary>
	/// Being records, scopes compare by Type and Id, e.g. against Global.
	/// </summary>
	public static SettingsScope Global { get; } = new("Global", "");

	public static SettingsScope[] GlobalScopes { get; } = { Global };
}
