namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>Reads the activities of timelines whose <see cref="Timeline.Source"/> is <see cref="SourceName"/>.</summary>
public interface IExternalSourceActivityReader
{
	/// <summary>
	/// TimelineSourceRegistry matches this name ignoring case. When two readers share a name, the
	/// first in the registry's list is used.
	/// </summary>
	string SourceName { get; }

	/// <summary>The timeline's activities between the two local times; <paramref name="timezoneOffset"/> is the web UI's offset from UTC.</summary>
	Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime fromTime, DateTime toTime, TimeSpan timezoneOffset, CancellationToken cancellationToken = default);
}
