/*
 * Lets clients read and append timeline changes through api/timelines/{timelineKey}/changes. GET
 * returns up to 1000 public changes after a given change ID, wrapped in a timeline resource. POST
 * holds the update lock for this timeline key for the whole request. It applies a batch only when
 * the client's expected last change ID, schema type and environment match the stored timeline, and
 * it answers 409 otherwise. Both actions build the response the same way, from the timeline, its
 * environment, whether it is a server tag timeline, and whether the caller has EditContent access.
 */
using System;
using System.Data;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3
{
    [Route("api/timelines/{timelineKey}/changes")]
    [Authorize]
    public class V3TimelineChangesController : Controller
    {
        private readonly TimelineHandlerHelper _timelineHandlerHelper;
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly IUris _uris;
        private readonly RequestStore _requestStore;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly ServerTagTimelineService _serverTagTimelineService;

        public V3TimelineChangesController(
            TimelineHandlerHelper timelineHandlerHelper,
            ITimelineService timelineService,
            TimelineLockService timelineLockService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            IUris uris,
            RequestStore requestStore,
            GlobalAppSettings globalAppSettings,
            TimelineServiceHelper timelineServiceHelper,
            ServerTagTimelineService serverTagTimelineService)
        {
            _timelineHandlerHelper = timelineHandlerHelper;
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _uris = uris;
            _requestStore = requestStore;
            _globalAppSettings = globalAppSettings;
            _timelineServiceHelper = timelineServiceHelper;
            _serverTagTimelineService = serverTagTimelineService;
        }

        [HttpGet]
        [ApiVersion(3)]
        public async Task<IActionResult> Get(string timelineKey, string? afterChangeId, int? maxChangeCount, CancellationToken cancellationToken)
        {
            TimelineChanges changes;
            try
            {
                // The requested count is capped at 1000, and a missing count counts as 1000, so 50
                // stays 50 and 5000 becomes 1000.
                changes = await _timelineService
                    .GetNewPublicChangesAsync(
                        timelineKey,
                        RandomSequence.Parse(afterChangeId),
                        Math.Min(1000, (maxChangeCount ?? 1000)),
                        cancellationToken);
            }
            catch (DBConcurrencyException ex)
            {
                // A DBConcurrencyException while reading is returned as a 409 carrying the
                // exception message.
                return StatusCode(StatusCodes.Status409Conflict, ex.Message);
            }
            catch (TimelineNotFoundException)
            {
                // A missing timeline is turned into a NotFoundException with a fixed message.
                throw new NotFoundException("Timeline does not exist.");
            }

            // Read access is checked after the changes have been fetched, using the timeline
            // object the service returned with them.
            GetTimelineResult result = await _timelineHandlerHelper
                .GetTimelineAsync(changes.Timeline, TimelineAccessType.Read, false, cancellationToken);

            bool isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(result.Timeline);
            // The EditContent access result for the timeline and its environment is passed into
            // the resource as hasEditOtherUsersDataAccessToTimeline.
            bool hasEditOtherUsersDataAccessToTimeline =
                await _timelineServiceHelper.HasAccessToTimelineAsync(result.Timeline, result.TimelineEnvironment,
                    TimelineAccessType.EditContent, cancellationToken);

            // The fetched changes are embedded in the resource, and the update state comes from
            // the helper's IsUpdating flag.
            return new ObjectResult(V3TimelineResource
                .Create(_uris, _requestStore.User.UserId, result.Owner, result.Timeline,
                    result.TimelineEnvironment, TimelineUpdateState.Get(result.IsUpdating),
                    V3TimelinePropertyResource.CreateDefault, changes.Changes, isServerTagTimeline, hasEditOtherUsersDataAccessToTimeline));
        }

        [HttpPost]
        [ApiVersion(3)]
        public async Task<IActionResult> Post(string timelineKey, [FromBody] V3ChangesPostRequestResource changes)
        {
            // The lock is declared outside the try so that the finally below can dispose it. A
            // lock timeout returns before that try is entered, so there is nothing to dispose in
            // that case.
            IDisposable timelineLock;
            try
            {
                // Waits at most 3 seconds for the update lock on this timelineKey, and the wait is
                // not tied to the request's cancellation.
                timelineLock = await _timelineLockService
                    .LockTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(3), CancellationToken.None);
            }
            catch (TimeoutException)
            {
                ApplicationLog.WriteError($"Timeline update lock timeout for timeline '{timelineKey}'.");
                // A timeout means another update still holds the lock, so the request is refused
                // with 409.
                return StatusCode(StatusCodes.Status409Conflict, "Changes for timeline are already being processed.");
            }

            try
            {
                // The timeline is loaded while the lock is held, so its last change ID cannot move
                // between the comparison below and AddChangesAsync.
                GetTimelineResult result = await _timelineHandlerHelper
                    .GetTimelineAsync(timelineKey, TimelineAccessType.Write, false, CancellationToken.None);
                // The client must send the ID of the last change it saw. If another client has
                // appended changes since then, the IDs differ and the whole batch is refused. The
                // static Equals also compares correctly when either side is null.
                if (!Equals(result.Timeline.GetLastChangeId(), RandomSequence.Parse(changes.ExpectedLastChangeId)))
                {
                    // write info log, because conflicts probably shouldn't occur often, but it can be caused by multiple clients synchronizing the same timeline with the server
                    ApplicationLog.WriteInfo($"Invalid expected last change ID for timeline '{timelineKey}'. Expected '{changes.ExpectedLastChangeId}', but was '{result.Timeline.GetLastChangeId()?.Format()}'.");

                    return StatusCode(StatusCodes.Status409Conflict, "Invalid expected last change ID.");
                }

                // Only the owner may post changes, even when Write access was granted above;
                // anyone else gets a SecurityException.
                if (result.Timeline.OwnerId != _requestStore.User.UserId)
                    throw new SecurityException("User is not timeline owner.");

                // The posted schema must resolve to the same Type as the stored schema. A missing
                // schema resolves to null and is refused unless the stored type is also null.
                if (!Equals(changes.Schema?.CreateSchema()?.Type, result.Timeline.Schema.Type))
                    return StatusCode(StatusCodes.Status409Conflict, "Unsupported schema.");

                // The environment check is skipped when the client sends no expected environment
                // ID.
                if (!string.IsNullOrEmpty(changes.ExpectedEnvironmentId) &&
                    changes.ExpectedEnvironmentId != result.Timeline.EnvironmentId)
                    return StatusCode(StatusCodes.Status409Conflict, "Invalid expected environment ID.");

                // isAdmin is true when the request's environment is the timeline's environment, or
                // when the timeline's environment differs from the environment ID in the global
                // settings. For example, request environment X, timeline environment Y and global
                // setting Y give false.
                bool isAdmin = _requestStore.Environment?.EnvironmentId ==
                               result.Timeline.EnvironmentId ||
                               _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId() !=
                               result.Timeline.EnvironmentId;

                // Each posted change is converted with CreateChange. AddChangesAsync returns the
                // updated timeline, which the rest of the method uses.
                var timeline = await _timelineService.AddChangesAsync(
                    result.Timeline,
                    changes.Changes.Select(a => a.CreateChange()).ToArray(),
                    null,
                    _requestStore.Environment,
                    isAdmin,
                    CancellationToken.None);

                // Reuses the already loaded environment when it equals the request's environment;
                // otherwise the environment is reloaded by the updated timeline's EnvironmentId.
                var newTimelineEnvironment =
                    TimelineEnvironmentDatabase.EnvironmentsEqual(result.TimelineEnvironment?.Environment,
                        _requestStore.Environment)
                        ? result.TimelineEnvironment
                        : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId,
                            CancellationToken.None);

                bool isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);
                bool hasEditOtherUsersDataAccessToTimeline =
                    await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, newTimelineEnvironment,
                        TimelineAccessType.EditContent, CancellationToken.None);

                // The timeline is reported as not updating, and null is passed for changes, so the
                // response carries no change list.
                return new ObjectResult(V3TimelineResource
                    .Create(_uris, _requestStore.User.UserId, result.Owner, timeline,
                        newTimelineEnvironment, TimelineUpdateState.Get(false),
                        V3TimelinePropertyResource.CreateDefault, null, isServerTagTimeline, hasEditOtherUsersDataAccessToTimeline));
            }
            finally
            {
                // Releases the update lock on every path after it was acquired, including the
                // early 409 returns and any exception.
                timelineLock.Dispose();
            }
        }
    }
}
