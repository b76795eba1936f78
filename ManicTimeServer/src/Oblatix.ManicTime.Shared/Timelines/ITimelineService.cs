using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// Reads and changes timelines. Timeline.Timestamp is new after every update, so a Timeline read
/// before an update is out of date after it.
/// </summary>
public interface ITimelineService
{
	Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default);

	/// <summary>The timeline with that key; null when there is none.</summary>
	Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

	/// <summary>Creates the timeline; a <see cref="System.Data.DBConcurrencyException"/> when one with that key exists.</summary>
	Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken = default);

	/// <summary>Deletes the timeline with its change log, writing the reason and the environment that asked to the log.</summary>
	Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment? environment, CancellationToken cancellationToken = default);

	/// <summary>
	/// Up to <paramref name="maxChangeCount"/> changes of the timeline's change log after <paramref name="afterChangeId"/>
	/// (from its start when null). A <see cref="System.Data.DBConcurrencyException"/> when the log has no change with
	/// that id (the client's copy is not of this timeline's log); a <see cref="TimelineNotFoundException"/> when there is no such timeline.
	/// </summary>
	Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence? afterChangeId, int maxChangeCount, CancellationToken cancellationToken = default);

	/// <summary>
	/// Adds the changes to the timeline's change log, giving each its change id, and applies the property updates.
	/// When <paramref name="isAdmin"/>, <paramref name="environment"/> (the one sending the changes) becomes the timeline's environment.
	/// </summary>
	Task<Timeline> AddChangesAsync(Timeline timeline, Change[] changes, TimelinePropertyUpdates? propertyUpdates, SystemEnvironment? environment, bool isAdmin, CancellationToken cancellationToken = default);

	/// <summary>
	/// Applies only the property updates and adds no changes to the change log. It returns the
	/// timeline as it is after them.
	/// </summary>
	Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdates propertyUpdates, CancellationToken cancellationToken = default);
}
