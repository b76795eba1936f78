/*
 * Lets Newtonsoft.Json write a DateOnly or nullable DateOnly as an invariant-culture "yyyy-MM-dd"
 * string and read it back. Reading accepts a date the reader has already parsed or any token as
 * text, and a JSON null becomes null only for the nullable type.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Time.Json;

/// <summary>Writes and reads a <see cref="DateOnly"/> (or a nullable one) as "yyyy-MM-dd".</summary>
public class DateOnlyNewtonsoftJsonConverter : JsonConverter
{
	public const string Format = "yyyy-MM-dd";

	public override bool CanConvert(Type objectType)
	{
		return objectType == typeof(DateOnly) || objectType == typeof(DateOnly?);
	}

	public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
	{
		// Any value that is not a DateOnly, null included, is written as JSON null.
		if (value is DateOnly date)
		{
			writer.WriteValue(date.ToString(Format, CultureInfo.InvariantCulture));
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
			// A null token for a plain DateOnly throws rather than giving the default date.
			return objectType == typeof(DateOnly?) ? null : throw new JsonSerializationException($"Cannot convert null to {nameof(DateOnly)}.");
		}

		// A reader that parses dates itself hands over a DateTime or DateTimeOffset; the clock
		// date of either is kept, and any other token is parsed as invariant-culture text.
		return reader.Value switch
		{
			DateTime dateTime => DateOnly.FromDateTime(dateTime),
			DateTimeOffset dateTimeOffset => DateOnly.FromDateTime(dateTimeOffset.DateTime),
			_ => DateOnly.Parse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture)
		};
	}
}
