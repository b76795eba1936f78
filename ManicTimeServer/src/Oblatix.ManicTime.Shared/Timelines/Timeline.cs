using Oblatix.ManicTime.Shared.Timelines.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// A timeline a desktop client publishes: its key, the user who owns it and the environment (computer) it comes from,
/// its <see cref="Schema"/>, name and properties, and its change log, whose last change is <see cref="GetLastChangeId"/>.
/// <see cref="Timestamp"/> is new with every update of the timeline; <see cref="PublishKey"/> names this publication
/// of it (a republished timeline gets a new one).
/// </summary>
public record Timeline(string TimelineKey, int OwnerId, string EnvironmentId)
{
	/// <summary>
	/// Empty until set; a republished timeline gets a new key.
	/// </summary>
	public string PublishKey { get; init; } = "";

	public string? Name { get; init; }

	public TimelineSchema Schema { get; init; } = null!;

	public TimelineProperty[] Properties { get; init; } = Array.Empty<TimelineProperty>();

	/// <summary>Where the activities of an external timeline come from; null for one with a change log.</summary>
	public TimelineSource? Source { get; init; }

	/// <summary>
	/// A client that sent an update with an old timestamp gets InvalidTimestamp
	/// (TimelineConcurrencyErrorCodes).
	/// </summary>
	public RandomSequence Timestamp { get; init; } = null!;

	public DateTime CreatedUtcTime { get; init; }

	/// <summary>
	/// Because of internal init, only this assembly sets it; other code reads it through
	/// GetLastChangeId.
	/// </summary>
	internal RandomSequence? LastChangeId { get; init; }

	/// <summary>The id of the last change of the timeline's change log; null while it has none.</summary>
	public RandomSequence? GetLastChangeId()
	{
		return LastChangeId;
	}
}
