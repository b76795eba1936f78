using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Server.Serialization.Json;

/// <summary>
/// All server JSON written through here uses the one shared settings object.
/// </summary>
public static class JsonSerializer
{
	/// <summary>The value as one line of JSON, with the server's <see cref="JsonSettings.Default"/>.</summary>
	public static string Serialize(object value)
	{
		return JsonConvert.SerializeObject(value, Formatting.None, JsonSettings.Default);
	}
}
