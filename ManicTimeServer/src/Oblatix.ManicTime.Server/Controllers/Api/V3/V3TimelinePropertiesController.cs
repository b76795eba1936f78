/*
 * Applies a batch of property sets and deletes to one timeline through HTTP POST. The request is
 * first turned into a TimelinePropertyUpdates value without touching storage. Then the timeline is
 * locked and its stored timestamp is compared with the one the client sent. Ownership is checked
 * next, and only then are the updates written. The response is the updated timeline rendered as a
 * V3 resource.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

[Route("api/timelines/{timelineKey}/properties")]
[Authorize]
public class V3TimelinePropertiesController : Controller
{
    private readonly TimelineHandlerHelper _timelineHandlerHelper;
    private readonly ITimelineService _timelineService;
    private readonly Oblatix.ManicTime.Shared.Timelines.Locking.TimelineLockService _timelineLockService;
    private readonly IUris _uris;
    private readonly RequestStore _requestStore;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly ServerTagTimelineService _serverTagTimelineService;

    public V3TimelinePropertiesController(TimelineHandlerHelper timelineHandlerHelper, ITimelineService timelineService, Oblatix.ManicTime.Shared.Timelines.Locking.TimelineLockService timelineLockService, IUris uris, RequestStore requestStore, TimelineServiceHelper timelineServiceHelper, ServerTagTimelineService serverTagTimelineService)
    {
        _timelineHandlerHelper = timelineHandlerHelper;
        _timelineService = timelineService;
        _timelineLockService = timelineLockService;
        _uris = uris;
        _requestStore = requestStore;
        _timelineServiceHelper = timelineServiceHelper;
        _serverTagTimelineService = serverTagTimelineService;
    }

    /// <summary>
    /// Returns the updated timeline; validation, concurrency and ownership failures surface as
    /// exceptions rather than as status codes.
    /// </summary>
    [HttpPost]
    [ApiVersion(3)]
    public async Task<V3TimelineResource> Post(string timelineKey, [FromBody] V3TimelinePropertiesPostRequestResource propertyUpdatesResource)
    {
        if (string.IsNullOrEmpty(propertyUpdatesResource.Timestamp))
            throw new ValidationException("No timestamp provided.");

        // An empty list of updates is rejected rather than treated as a no-op.
        if (!propertyUpdatesResource.Properties.Any())
            throw new ValidationException("No property updates provided.");

        // The result of each Set or Delete is reassigned, so updates accumulate in request order.
        var propertyUpdates = TimelinePropertyUpdates.Empty;
        foreach (var resourceProperty in propertyUpdatesResource.Properties)
        {
            // Actions compare case-insensitively, so "Delete" and "DELETE" both delete. A missing
            // action means set, while an empty string falls to the default case and fails.
            switch (resourceProperty.Action?.ToLowerInvariant())
            {
                case null:
                    propertyUpdates = propertyUpdates.Set(resourceProperty.Name, resourceProperty.Value, resourceProperty.ValueHash);
                    break;

                case "delete":
                    propertyUpdates = propertyUpdates.Delete(resourceProperty.Name);
                    break;

                default:
                    throw new ValidationException($"Invalid property update action '{resourceProperty.Action}'");
            }
        }

        // Waits up to 10 seconds for the update lock. The timestamp check and the write below both
        // run while it is held, so another lock holder cannot change the timeline between them.
        using (var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(10), CancellationToken.None))
        {
            var getTimelineResult = await _timelineHandlerHelper.GetTimelineAsync(timelineKey, TimelineAccessType.Write, true, CancellationToken.None);

            // The client must send the timestamp of the version it last read; any mismatch means
            // the timeline changed, and the request fails with the invalid-timestamp code.
            if (!RandomSequence.Parse(propertyUpdatesResource.Timestamp).Equals(getTimelineResult.Timeline.Timestamp))
                throw new ConcurrencyValidationException("Timeline timestamp different than provided timestamp.", TimelineConcurrencyErrorCodes.InvalidTimestamp);

            // Write access alone is not enough; only the owner may change properties.
            if (getTimelineResult.Timeline.OwnerId != _requestStore.User.UserId)
                throw new SecurityException("User is not timeline owner.");

            // The updates are applied to the timeline obtained with the lock, and the timeline
            // returned here is the one rendered in the response.
            var timeline = await _timelineService.SetPropertyUpdatesAsync(timelineLock.Timeline, propertyUpdates, CancellationToken.None);
            var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);

            // Computed against the updated timeline and its environment, and passed to the
            // resource so the client learns whether it may edit the content.
            var editContentAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, getTimelineResult.TimelineEnvironment, TimelineAccessType.EditContent, CancellationToken.None);
            return V3TimelineResource.Create(_uris, _requestStore.User.UserId, getTimelineResult.Owner, timeline, getTimelineResult.TimelineEnvironment, TimelineUpdateState.Get(false),V3TimelinePropertyResource.CreateDefault, null, isServerTagTimeline, editContentAccess);
        }
    }
}
