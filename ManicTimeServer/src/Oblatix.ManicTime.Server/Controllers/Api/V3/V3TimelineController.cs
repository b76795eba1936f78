/*
 * Serves reading and deleting a single timeline at api/timelines/{timelineKey} for authenticated
 * callers. GET loads the timeline through TimelineHandlerHelper with Read access and checks
 * whether it is a server tag timeline and whether the caller has EditContent access. It then
 * returns a V3TimelineResource with no change list. DELETE passes the key to the helper.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3
{
    [Route("api/timelines/{timelineKey}")]
    [Authorize]
    public class V3TimelineController : Controller
    {
        private readonly TimelineHandlerHelper _timelineHandlerHelper;
        private readonly IUris _uris;
        private readonly RequestStore _requestStore;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly ServerTagTimelineService _serverTagTimelineService;

        public V3TimelineController(
            TimelineHandlerHelper timelineHandlerHelper,
            IUris uris,
            RequestStore requestStore,
            TimelineServiceHelper timelineServiceHelper,
            ServerTagTimelineService serverTagTimelineService)
        {
            _timelineHandlerHelper = timelineHandlerHelper;
            _uris = uris;
            _requestStore = requestStore;
            _timelineServiceHelper = timelineServiceHelper;
            _serverTagTimelineService = serverTagTimelineService;
        }

        [HttpGet]
        [ApiVersion(3)]
        public async Task<object> Get(string timelineKey, bool includeAllPropertyValues, string? knownPropertyValueHashes, CancellationToken cancellationToken)
        {
            GetTimelineResult result = await _timelineHandlerHelper
                .GetTimelineAsync(timelineKey, TimelineAccessType.Read, true, cancellationToken);

            bool isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(result.Timeline);
            bool hasEditOtherUsersDataAccessToTimeline =
                await _timelineServiceHelper.HasAccessToTimelineAsync(result.Timeline, result.TimelineEnvironment,
                    TimelineAccessType.EditContent, cancellationToken);

            // When includeAllPropertyValues is set, the comma-separated knownPropertyValueHashes
            // is split into an array for CreateWithAllPropertyValues, so "a1,b2" becomes
            // ["a1","b2"], and an absent value passes null. Otherwise the default property factory
            // is used.
            return V3TimelineResource
                .Create(_uris, _requestStore.User.UserId, result.Owner, result.Timeline,
                    result.TimelineEnvironment, TimelineUpdateState.Get(result.IsUpdating),
                    includeAllPropertyValues ? V3TimelinePropertyResource.CreateWithAllPropertyValues(knownPropertyValueHashes?.Split(',')) : V3TimelinePropertyResource.CreateDefault, null, isServerTagTimeline, hasEditOtherUsersDataAccessToTimeline);
        }

        [HttpDelete]
        [ApiVersion(3)]
        public async Task Delete(string timelineKey)
        {
            // The action returns nothing, so a completed delete yields an empty success response.
            // With CancellationToken.None, a client disconnect does not cancel the deletion.
            await _timelineHandlerHelper
                .DeleteTimelineAsync(timelineKey, CancellationToken.None);
        }
    }
}
