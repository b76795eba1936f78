/*
 * Wraps DateOnly in a comparable value type. Its equality, ordering and hash all come from the
 * wrapped day, so Dates work as dictionary keys and in range loops. The nested Converter writes a
 * Date as its ToString text and reads text, a DateTime or null back, for both Date and Date?.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared;

/// <summary>A calendar day without a time of day, as the reports count days; sent and read as "yyyy-MM-dd".</summary>
[JsonConverter(typeof(Converter))]
public readonly struct Date : IEquatable<Date>, IComparable<Date>
{
	public const string Format = "yyyy-MM-dd";

	private readonly DateOnly _value;

	public Date(DateTime dateTime)
	{
		_value = DateOnly.FromDateTime(dateTime);
	}

	public Date(int year, int month, int day)
	{
		_value = new DateOnly(year, month, day);
	}

	public Date(DateOnly date)
	{
		_value = date;
	}

	/// <summary>
	/// Takes the DateTime of Clock.Now() and drops its time of day.
	/// </summary>
	public static Date Today => new(Clock.Now().DateTime);

	public int Year => _value.Year;

	public int Month => _value.Month;

	public int Day => _value.Day;

	public DayOfWeek DayOfWeek => _value.DayOfWeek;

	/// <summary>Monday to Friday.</summary>
	public bool IsWeekDay => DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

	/// <summary>
	/// When the days are equal, both Max and Min return a.
	/// </summary>
	public static Date Max(Date a, Date b) => a >= b ? a : b;

	public static Date Min(Date a, Date b) => a <= b ? a : b;

	public Date AddDays(int days) => new(_value.AddDays(days));

	/// <summary>Every day from this one to <paramref name="toDate"/>, both included.</summary>
	public IEnumerable<Date> Through(Date toDate)
	{
		// Yields nothing when toDate is before this day, and only this day when the two are equal.
		for (var date = this; date <= toDate; date = date.AddDays(1))
		{
			yield return date;
		}
	}

	/// <summary>Midnight at the start of the day.</summary>
	public DateTime StartDateTime() => _value.ToDateTime(TimeOnly.MinValue);

	/// <summary>Midnight at the end of the day (the start of the next).</summary>
	public DateTime EndDateTime() => StartDateTime().AddDays(1);

	public DateOnly ToDateOnly() => _value;

	public override string ToString() => _value.ToString(Format, CultureInfo.InvariantCulture);

	public bool Equals(Date other) => _value == other._value;

	public override bool Equals(object? obj) => obj is Date other && Equals(other);

	public override int GetHashCode() => _value.GetHashCode();

	public int CompareTo(Date other) => _value.CompareTo(other._value);

	public static bool operator ==(Date a, Date b) => a._value == b._value;

	public static bool operator !=(Date a, Date b) => a._value != b._value;

	public static bool operator <(Date a, Date b) => a._value < b._value;

	public static bool operator >(Date a, Date b) => a._value > b._value;

	public static bool operator <=(Date a, Date b) => a._value <= b._value;

	public static bool operator >=(Date a, Date b) => a._value >= b._value;

	public sealed class Converter : JsonConverter
	{
		public override bool CanConvert(Type objectType) => objectType == typeof(Date) || objectType == typeof(Date?);

		public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
		{
			writer.WriteValue(value?.ToString());
		}

		public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
		{
			// A JSON null gives default(Date) for a non-nullable target and null for Date?. A
			// DateTime token is converted directly. Anything else is parsed from its text by
			// ToDate.
			return reader.Value switch
			{
				null => objectType == typeof(Date) ? default(Date) : null,
				DateTime dateTime => new Date(dateTime),
				var value => value.ToString()!.ToDate()
			};
		}
	}
}
