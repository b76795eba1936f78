using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>
/// A timeline as a client publishes it (<see cref="TimelineKey"/>, <see cref="Name"/>, <see cref="Schema"/>,
/// <see cref="Properties"/>, <see cref="Republish"/>) and as the server tells it back: its owner and environment, its
/// timestamp and last change id, its update state, some of its changes, and its links.
/// </summary>
public class V3TimelineResource
{
	/// <summary>
	/// Also the key of the self, changes and properties links.
	/// </summary>
	public string? TimelineKey { get; set; }

	public string? Name { get; set; }

	public V3TimelineSchemaResource? Schema { get; set; }

	public V3TimelinePropertyResource[]? Properties { get; set; }

	/// <summary>In a publish request: replace the timeline of that key, if its owner may publish it anew.</summary>
	public bool? Republish { get; set; }

	public V3UserResource? Owner { get; set; }

	/// <summary>Whether the timeline is the signed-in user's.</summary>
	public bool? IsOwner { get; set; }

	public V3EnvironmentResource? Environment { get; set; }

	/// <summary>
	/// Formatted with Format; a client sends it back to name the timeline state it saw.
	/// </summary>
	public string? Timestamp { get; set; }

	/// <summary>
	/// Null when GetLastChangeId gives none.
	/// </summary>
	public string? LastChangeId { get; set; }

	public string? UpdateState { get; set; }

	public bool? IsServerTagTimeline { get; set; }

	public bool? HasEditContentAccess { get; set; }

	public V3ChangeResource[]? Changes { get; set; }

	public Dictionary<string, string>? Links { get; set; }

	/// <summary>
	/// Properties are built by createProperty, so the caller decides whether values are sent.
	/// </summary>
	public static V3TimelineResource Create(IUris uris, int userId, ServerUser owner, Timeline timeline, TimelineEnvironment? timelineEnvironment,
		TimelineUpdateState? updateState, Func<TimelineProperty, V3TimelinePropertyResource> createProperty, Change[]? changes,
		bool isServerTagTimeline, bool hasEditContentAccess)
	{
		return new V3TimelineResource
		{
			TimelineKey = timeline.TimelineKey,
			Name = timeline.Name,
			Schema = V3TimelineSchemaResource.Create(timeline.Schema),
			Properties = timeline.Properties.Select(createProperty).ToArray(),
			Owner = V3UserResource.Create(owner),
			IsOwner = timeline.OwnerId == userId,
			Environment = timelineEnvironment == null ? new V3EnvironmentResource { EnvironmentId = timeline.EnvironmentId } : V3EnvironmentResource.Create(timelineEnvironment),
			Timestamp = timeline.Timestamp.Format(),
			LastChangeId = timeline.GetLastChangeId()?.Format(),
			UpdateState = updateState?.Name,
			IsServerTagTimeline = isServerTagTimeline,
			HasEditContentAccess = hasEditContentAccess,
			Changes = changes?.Select(V3ChangeResource.Create).ToArray(),
			Links = new Dictionary<string, string>
			{
				["self"] = uris.Timeline(timeline.TimelineKey),
				["changes"] = uris.TimelineChanges(timeline.TimelineKey),
				["properties"] = uris.TimelineProperties(timeline.TimelineKey)
			}
		};
	}
}
