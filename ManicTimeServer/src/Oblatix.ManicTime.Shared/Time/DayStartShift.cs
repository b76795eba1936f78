/*
 * A day-start offset in whole hours that converts to a TimeSpan (6 gives 6:00, -2 gives -2:00).
 * Json.NET serializes it as a bare number.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Time;

/// <summary>How many hours after midnight (before it, when negative) a day starts; stored and sent as that number.</summary>
[JsonConverter(typeof(Converter))]
public readonly record struct DayStartShift(sbyte Hours)
{
	public static DayStartShift Zero => default;

	public static explicit operator sbyte(DayStartShift dayStartShift) => dayStartShift.Hours;

	public static implicit operator TimeSpan(DayStartShift dayStartShift) => TimeSpan.FromHours(dayStartShift.Hours);

	public sealed class Converter : JsonConverter
	{
		/// <summary>
		/// Also claims the nullable form, so DayStartShift? properties use this converter.
		/// </summary>
		public override bool CanConvert(Type objectType) => objectType == typeof(DayStartShift) || objectType == typeof(DayStartShift?);

		public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
		{
			if (value is DayStartShift dayStartShift)
			{
				writer.WriteValue(dayStartShift.Hours);
			}
			else
			{
				writer.WriteNull();
			}
		}

		public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
		{
			if (reader.Value == null)
			{
				// A JSON null becomes Zero for the plain struct and null for the nullable one.
				return objectType == typeof(DayStartShift) ? Zero : null;
			}

			// Json.NET reads integers as long; Convert.ToSByte throws for values outside
			// -128..127.
			return new DayStartShift(Convert.ToSByte(reader.Value));
		}
	}
}
