using System.Globalization;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Time.Json;

/// <summary>Writes and reads a <see cref="TimeOnly"/> (or a nullable one) as "HH:mm:ss", with fractions of a second only when it has them.</summary>
public class TimeOnlyNewtonsoftJsonConverter : JsonConverter
{
	/// <summary>
	/// The F digits drop trailing zeros and the dot with them: 09:05:00 is written as "09:05:00",
	/// and 09:05:00.5 as "09:05:00.5".
	/// </summary>
	public const string Format = "HH:mm:ss.FFFFFFF";

	public override bool CanConvert(Type objectType)
	{
		return objectType == typeof(TimeOnly) || objectType == typeof(TimeOnly?);
	}

	public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
	{
		if (value is TimeOnly time)
		{
			writer.WriteValue(time.ToString(Format, CultureInfo.InvariantCulture));
		}
		else
		{
			writer.WriteNull();
		}
	}

	public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
	{
		if (reader.TokenType == JsonToken.Null)
		{
			return objectType == typeof(TimeOnly?) ? null : throw new JsonSerializationException($"Cannot convert null to {nameof(TimeOnly)}.");
		}

		// Both forms parse back under the invariant culture. A string that is no time throws a
		// FormatException.
		return TimeOnly.Parse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
	}
}
