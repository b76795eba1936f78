using System.Globalization;
using Oblatix.ManicTime.Shared.Databases.Timelines;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The entities of a timeline's change log the reports read, and the names of their values:
/// a "Group" (an application, a document, a single tag: Name, Key, Color, SkipColor, Icon16 and Icon32 as base64 PNG), a "GroupList" (a tag combination:
/// GroupIds, the entity ids of its groups separated by commas, and Color) and an "Activity" (StartTime and EndTime as local
/// times, "yyyy-MM-ddTHH:mm:ss" with or without an offset, the entity id of its Group in GroupId or of its GroupList in
/// GroupListId, Name, Notes, and IsActive "false" for the away time of a computer usage timeline).
/// </summary>
public static class ActivityValues
{
	public const string ActivityEntity = "Activity";
	public const string GroupEntity = "Group";
	public const string GroupListEntity = "GroupList";

	public const string StartTime = "StartTime";
	public const string EndTime = "EndTime";
	public const string GroupId = "GroupId";
	public const string GroupListId = "GroupListId";
	public const string GroupIds = "GroupIds";
	public const string Name = "Name";
	public const string Key = "Key";
	public const string Notes = "Notes";
	public const string IsActive = "IsActive";
	public const string Color = "Color";
	public const string SkipColor = "SkipColor";
	public const string Icon16 = "Icon16";
	public const string Icon32 = "Icon32";

	/// <summary>
	/// Null when there are no values, when the name is missing, or when it is present with a null
	/// value.
	/// </summary>
	public static string? Get(EntityValues? values, string name)
	{
		return values != null && values.Values.TryGetValue(name, out var value) ? value : null;
	}

	/// <summary>The bytes a base64 value holds; null when it holds none.</summary>
	public static byte[]? GetBytes(EntityValues? values, string name)
	{
		var value = Get(values, name);
		// A value that is not valid base64 throws a FormatException.
		return string.IsNullOrEmpty(value) ? null : Convert.FromBase64String(value);
	}

	/// <summary>The local time the value holds (the clock time of one with an offset); null when it holds none.</summary>
	public static DateTime? GetTime(EntityValues? values, string name)
	{
		var value = Get(values, name);
		// AssumeUniversal applies only to a value without an offset, which then keeps its clock
		// time. A value with an offset keeps its clock time as written, and an unparsable or
		// missing value gives null.
		return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
			? DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified)
			: null;
	}

	/// <summary>The local time as it is kept in a value.</summary>
	public static string FormatTime(DateTime time)
	{
		// The T is quoted as a literal, and no offset or fraction is written: 10:15:30.7 becomes
		// "…T10:15:30".
		return time.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
	}
}
