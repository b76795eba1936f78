namespace Oblatix.ManicTime.Shared.Databases.Timelines;

/// <summary>The named values of a timeline entity (an activity, a group): name to value.</summary>
public class EntityValues
{
	/// <summary>
	/// Keeps the dictionary it is given, so later changes to it show through Values.
	/// </summary>
	public EntityValues(IReadOnlyDictionary<string, string?> values)
	{
		Values = values;
	}

	public IReadOnlyDictionary<string, string?> Values { get; }
}
