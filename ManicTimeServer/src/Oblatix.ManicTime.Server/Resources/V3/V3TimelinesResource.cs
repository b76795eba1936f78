using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>A list of timelines.</summary>
public class V3TimelinesResource
{
	public V3TimelineResource[] Timelines { get; set; } = Array.Empty<V3TimelineResource>();

	public Dictionary<string, string>? Links { get; set; }

	/// <summary>
	/// The timelines, each with its environment from <paramref name="timelineEnvironments"/>, its owner from
	/// <paramref name="getUser"/> and, by timeline key, whether it is locked for update, is a server tag timeline and may
	/// have its content edited by the signed-in user.
	/// </summary>
	public static V3TimelinesResource Create(IUris uris, int userId, IEnumerable<Timeline> timelines, IEnumerable<TimelineEnvironment> timelineEnvironments,
		Func<TimelineProperty, V3TimelinePropertyResource> createProperty, Func<int, ServerUser> getUser, Func<string, bool> isLocked,
		Func<string, bool> isServerTagTimeline, Func<string, bool> hasEditContentAccess)
	{
		// ToDictionary throws on two environments with the same environment id, so each must
		// appear once.
		var environments = timelineEnvironments.ToDictionary(a => a.Environment.EnvironmentId);
		return new V3TimelinesResource
		{
			Timelines = timelines
				.Select(a => V3TimelineResource.Create(uris, userId, getUser(a.OwnerId), a, a.EnvironmentId == null ? null : environments.GetValueOrDefault(a.EnvironmentId),
					TimelineUpdateState.Get(isLocked(a.TimelineKey)), createProperty, null, isServerTagTimeline(a.TimelineKey), hasEditContentAccess(a.TimelineKey)))
				.ToArray(),
			Links = new Dictionary<string, string> { ["self"] = uris.Timelines() }
		};
	}
}
