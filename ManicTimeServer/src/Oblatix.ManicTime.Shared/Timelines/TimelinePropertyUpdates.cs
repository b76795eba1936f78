/*
 * Builds an immutable set of property changes, where each Set or Delete returns a new instance. A
 * later call for a name replaces any earlier one for that name, so a name sits in at most one
 * list. Apply removes the deleted and the set properties, then appends the set ones.
 */
namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>Properties to set and to delete on a timeline, applied together.</summary>
public class TimelinePropertyUpdates
{
	public static readonly TimelinePropertyUpdates Empty = new(Array.Empty<TimelineProperty>(), Array.Empty<string>());

	private readonly TimelineProperty[] _set;
	private readonly string[] _delete;

	private TimelinePropertyUpdates(TimelineProperty[] set, string[] delete)
	{
		_set = set;
		_delete = delete;
	}

	public TimelinePropertyUpdates Set(string name, string? value, string? valueHash)
	{
		// Calling Delete("a") and then Set("a", ...) leaves "a" only among the properties to set.
		return new TimelinePropertyUpdates(_set.Where(a => a.Name != name).Append(TimelineProperty.Create(name, value, valueHash)).ToArray(), _delete.Where(a => a != name).ToArray());
	}

	public TimelinePropertyUpdates Delete(string name)
	{
		return new TimelinePropertyUpdates(_set.Where(a => a.Name != name).ToArray(), _delete.Where(a => a != name).Append(name).ToArray());
	}

	/// <summary>The properties after these updates.</summary>
	public TimelineProperty[] Apply(IEnumerable<TimelineProperty> properties)
	{
		// Names are compared case-sensitively. For example, with [a=1, b=2], Set b=3 and Delete a,
		// the result is [b=3]: kept properties keep their order and set ones come last.
		return properties
			.Where(a => !_delete.Contains(a.Name) && _set.All(b => b.Name != a.Name))
			.Concat(_set)
			.ToArray();
	}
}
