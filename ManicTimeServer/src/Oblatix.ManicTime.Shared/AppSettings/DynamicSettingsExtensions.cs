using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class DynamicSettingsExtensions
{
	/// <summary>
	/// Sets <paramref name="key"/> to <paramref name="value"/> unless the value is null or the same as in <paramref name="defaultSettings"/>,
	/// so that only values that differ from the defaults are kept.
	/// </summary>
	public static DynamicSettings UpdateOrNull(this DynamicSettings settings, string key, object? value, DynamicSettings defaultSettings)
	{
		// Null keeps any stored value in place rather than clearing it.
		if (value == null)
		{
			return settings;
		}

		// A key missing from the defaults is always stored. Equality compares the serialized JSON.
		var defaultValue = DynamicSettings.Find(defaultSettings.Root, key);
		if (defaultValue != null && JToken.DeepEquals(defaultValue, JToken.FromObject(value, DynamicSettings.Serializer)))
		{
			return settings;
		}

		return settings.Update(key, value);
	}
}
