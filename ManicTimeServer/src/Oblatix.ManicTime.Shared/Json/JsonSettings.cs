/*
 * Shared Newtonsoft settings: camelCase names, nulls omitted, date strings left unparsed when
 * reading, enums as names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Shared.Json;

public static class JsonSettings
{
	public static JsonSerializerSettings Default { get; } = new()
	{
		ContractResolver = new CamelCasePropertyNamesContractResolver(),
		NullValueHandling = NullValueHandling.Ignore,
		DateParseHandling = DateParseHandling.None,
		Converters = { new StringEnumConverter() }
	};
}
