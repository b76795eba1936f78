using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Links;

/// <summary>Absolute links to the desktop-client API (under "/api/") that API resources hand out.</summary>
public interface IUris
{
	string Home();

	string Timelines();

	string Token();

	string Environments();

	string Environment(string environmentId);

	string Screenshots();

	string ScreenshotsEnvironment(string environmentId);

	string ScreenshotsByQuery(string environmentId);

	string Timeline(string timelineKey);

	string TimelineChanges(string timelineKey);

	string TimelineActivities(string timelineKey);

	string TimelineActivityUpdates(string timelineKey);

	string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence updatedAfterTimestamp);

	string TimelineProperties(string timelineKey);

	string TagCombinationList();

	string ClientState();

	string ClientSettings();
}
