using Oblatix.ManicTime.Shared.Timelines.Schema;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

/// <summary>The timeline schemas the server keeps, the ones desktop clients publish.</summary>
public static class ChangeLogSchemas
{
	public static readonly TimelineSchema Tag = Create("ManicTime/Tags");
	public static readonly TimelineSchema AutoTag = Create("ManicTime/AutoTags");
	public static readonly TimelineSchema ComputerUsage = Create("ManicTime/ComputerUsage");
	public static readonly TimelineSchema Application = Create("ManicTime/Applications");
	public static readonly TimelineSchema Document = Create("ManicTime/Documents");
	public static readonly TimelineSchema Location = Create("ManicTime/Locations");
	public static readonly TimelineSchema PhoneCall = Create("ManicTime/PhoneCalls");

	/// <summary>Groups of activities; the base of external timelines such as a calendar (not one clients publish).</summary>
	public static readonly TimelineSchema Group = Create("ManicTime/Groups");

	/// <summary>
	/// Group is left out of All, so Find and GetDisplayName return null for "ManicTime/Groups".
	/// </summary>
	public static readonly TimelineSchema[] All = { Tag, AutoTag, ComputerUsage, Application, Document, Location, PhoneCall };

	/// <summary>The schema of that type name; null for one the server does not keep.</summary>
	public static TimelineSchema? Find(string? name)
	{
		// An exact, case-sensitive match on the type name; a null name matches none.
		return All.FirstOrDefault(a => a.Type.Name == name);
	}

	/// <summary>The name a timeline type is shown with: "Tags" for "ManicTime/Tags"; null for a type the server does not keep.</summary>
	public static string? GetDisplayName(string? name)
	{
		// The part after the last '/': "ManicTime/PhoneCalls" gives "PhoneCalls".
		return Find(name)?.Type.Name.Split('/').Last();
	}

	private static TimelineSchema Create(string name)
	{
		return new TimelineSchema(new TimelineType(name));
	}
}
