using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Json;

namespace Oblatix.ManicTime.Shared;

public static class JsonExtensions
{
	/// <summary>The object as JSON, written with <see cref="JsonSettings.Default"/>.</summary>
	public static string ToJson(this object value) => JsonConvert.SerializeObject(value, JsonSettings.Default);
}
