using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>What <see cref="ITimelineService.CreateTimelineAsync"/> creates.</summary>
public class CreateTimeline
{
	/// <summary>
	/// This is private, so a timeline is made only through ServerMaster or External. Source alone
	/// tells the two apart: it is null for one with a change log and set for an external one.
	/// </summary>
	private CreateTimeline(string timelineKey, string? publishKey, SystemEnvironment? homeEnvironment, int ownerId, string? name,
		TimelineSchema schema, TimelineProperty[]? properties, SystemEnvironment? createdByEnvironment, TimelineSource? source = null)
	{
		TimelineKey = timelineKey;
		PublishKey = publishKey;
		HomeEnvironment = homeEnvironment;
		OwnerId = ownerId;
		Name = name;
		Schema = schema;
		Properties = properties;
		CreatedByEnvironment = createdByEnvironment;
		Source = source;
	}

	/// <summary>
	/// A timeline is found by this key. Creating one with a key already in use fails with a
	/// DBConcurrencyException (ITimelineService.CreateTimelineAsync).
	/// </summary>
	public string TimelineKey { get; }

	/// <summary>The publish key; null for a new one.</summary>
	public string? PublishKey { get; }

	/// <summary>The environment (computer) the timeline's data comes from.</summary>
	public SystemEnvironment? HomeEnvironment { get; }

	public int OwnerId { get; }

	public string? Name { get; }

	public TimelineSchema Schema { get; }

	public TimelineProperty[]? Properties { get; }

	/// <summary>The environment that asks for the timeline, written to the log.</summary>
	public SystemEnvironment? CreatedByEnvironment { get; }

	/// <summary>Where the activities of an external timeline come from; null for one with a change log.</summary>
	public TimelineSource? Source { get; }

	/// <summary>A timeline whose change log is kept by the server and changed by clients.</summary>
	public static CreateTimeline ServerMaster(string timelineKey, string? publishKey, SystemEnvironment? homeEnvironment, int ownerId, string? name,
		TimelineSchema schema, TimelineProperty[]? properties, SystemEnvironment? createdByEnvironment)
	{
		// Source stays null because the change log is this timeline's data.
		return new CreateTimeline(timelineKey, publishKey, homeEnvironment, ownerId, name, schema, properties, createdByEnvironment);
	}

	/// <summary>A timeline whose activities are read from <paramref name="source"/> (an outside service), not kept in a change log.</summary>
	public static CreateTimeline External(string timelineKey, string? publishKey, SystemEnvironment? homeEnvironment, int ownerId, string? name,
		TimelineSchema schema, TimelineProperty[]? properties, SystemEnvironment? createdByEnvironment, TimelineSource source)
	{
		// Source is required here, since its name picks the reader that supplies the activities.
		return new CreateTimeline(timelineKey, publishKey, homeEnvironment, ownerId, name, schema, properties, createdByEnvironment, source);
	}
}
