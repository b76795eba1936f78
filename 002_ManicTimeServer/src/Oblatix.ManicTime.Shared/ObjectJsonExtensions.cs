using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared;

public static class ObjectJsonExtensions
{
	/// <summary>The object as JSON, with the server's <see cref="JsonSettings.Default"/>.</summary>
	public static string ToJson(this object value)
	{
		return JsonConvert.SerializeObject(value, JsonSettings.Default);
	}
}
