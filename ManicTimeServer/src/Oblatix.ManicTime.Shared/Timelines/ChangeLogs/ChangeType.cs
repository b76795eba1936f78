namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>What a <see cref="Change"/> does to its entity.</summary>
public enum ChangeType
{
	Create,
	/// <summary>
	/// An update replaces only the values it names; values it does not name stay as they were.
	/// </summary>
	Update,
	Delete
}
