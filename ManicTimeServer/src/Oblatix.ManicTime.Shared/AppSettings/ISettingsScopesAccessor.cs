/*
 * Exposes a settable array of SettingsScope values, such as SettingsScope.GlobalScopes.
 */
namespace Oblatix.ManicTime.Shared.AppSettings;

public interface ISettingsScopesAccessor
{
	SettingsScope[] Scopes { get; set; }
}
