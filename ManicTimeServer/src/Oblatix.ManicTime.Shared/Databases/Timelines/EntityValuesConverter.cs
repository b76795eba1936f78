/*
 * Serializes EntityValues with Newtonsoft.Json as a flat object of string or null values, and
 * reads such an object back through a string dictionary.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Databases.Timelines;

/// <summary>Writes and reads <see cref="EntityValues"/> as a plain JSON object, {"name": "value", ...}.</summary>
public class EntityValuesConverter : JsonConverter<EntityValues>
{
	public override void WriteJson(JsonWriter writer, EntityValues? value, JsonSerializer serializer)
	{
		if (value == null)
		{
			writer.WriteNull();
			return;
		}

		writer.WriteStartObject();
		foreach (var pair in value.Values)
		{
			writer.WritePropertyName(pair.Key);
			writer.WriteValue(pair.Value);
		}

		writer.WriteEndObject();
	}

	public override EntityValues? ReadJson(JsonReader reader, Type objectType, EntityValues? existingValue, bool hasExistingValue, JsonSerializer serializer)
	{
		if (reader.TokenType == JsonToken.Null)
		{
			return null;
		}

		// Any token other than null is read as a Dictionary<string, string?>; a null result
		// becomes an empty EntityValues.
		var values = serializer.Deserialize<Dictionary<string, string?>>(reader);
		return new EntityValues(values ?? new Dictionary<string, string?>());
	}
}
