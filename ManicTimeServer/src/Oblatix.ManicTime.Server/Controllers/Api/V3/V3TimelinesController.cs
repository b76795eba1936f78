/*
 * Exposes the timeline collection: GET lists the timelines visible to the caller and POST creates
 * one. GET fetches the timelines once, then precomputes key sets for edit-content access and
 * server tag status so the resource builder can answer per-timeline lookups from memory. POST
 * either creates a server-side Tag or AutoTag timeline when no key is given, or creates a server
 * master timeline for a client-supplied key. In the keyed case it takes the timeline lock and
 * rejects duplicates unless a permitted republish deletes the old timeline first. Both paths
 * finish by loading the timeline's environment and returning it as a V3 resource.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

[Route("api/timelines")]
[Authorize]
public class V3TimelinesController : Controller
{
    private readonly TimelinesHandlerHelper _timelinesHandlerHelper;
    private readonly TimelineLockService _timelineLockService;
    private readonly ITimelineService _timelineService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly ServerAutoTagTimelineService _serverAutoTagTimelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly IUris _uris;
    private readonly RequestStore _requestStore;
    private readonly IAuthorizer _authorizer;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly GlobalAppSettings _appSettings;

    public V3TimelinesController(TimelinesHandlerHelper timelinesHandlerHelper, TimelineLockService timelineLockService,
        ITimelineService timelineService, ServerTagTimelineService serverTagTimelineService,
        ServerAutoTagTimelineService serverAutoTagTimelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        IUris uris, RequestStore requestStore, IAuthorizer authorizer, TimelineServiceHelper timelineServiceHelper, GlobalAppSettings appSettings)
    {
        _timelinesHandlerHelper = timelinesHandlerHelper;
        _timelineLockService = timelineLockService;
        _timelineService = timelineService;
        _serverTagTimelineService = serverTagTimelineService;
        _serverAutoTagTimelineService = serverAutoTagTimelineService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _uris = uris;
        _requestStore = requestStore;
        _authorizer = authorizer;
        _timelineServiceHelper = timelineServiceHelper;
        _appSettings = appSettings;
    }

    /// <summary>
    /// The key, ownership, environment and schema filters go straight to the handler helper; this
    /// method only adds per-timeline flags.
    /// </summary>
    [HttpGet]
    [ApiVersion(3)]
    public async Task<V3TimelinesResource> Get(string timelineKey, bool ownedOnly, string environmentId, string schemaName, CancellationToken cancellationToken)
    {
        var timelines = await _timelinesHandlerHelper.GetTimelinesAsync(timelineKey, ownedOnly, environmentId, schemaName, true, cancellationToken);

        // A single batch authorization call covers all listed timelines. It becomes a key set, so
        // each lookup in the builder is a hash check instead of a new authorization.
        var editContentAccessTimelines = await _timelineServiceHelper.GetAuthorizedTimelinesAsync(timelines.Timelines,Operation.EditContent, cancellationToken);
        var timelinesWithEditContentAccess = editContentAccessTimelines.Select(a => a.TimelineKey).ToHashSet();

        // Server tag detection depends on this device's environment id, read from a snapshot of
        // the current settings.
        var deviceEnvironmentId = _appSettings.GetSnapshot().GetEnvironmentEnvironmentId();
        var serverTagTimelines = timelines.Timelines.Where(a => _serverTagTimelineService.IsServerTagTimeline(a, deviceEnvironmentId)).Select(a => a.TimelineKey).ToHashSet();

        // Lock state is queried live for each timeline through the lock service, unlike the
        // precomputed sets above.
        return V3TimelinesResource.Create(_uris, _requestStore.User.UserId, timelines.Timelines, timelines.TimelineEnvironments,
            V3TimelinePropertyResource.CreateDefault, a => timelines.Users[a], a => _timelineLockService.IsTimelineLocked(a),
            a => serverTagTimelines.Contains(a), a => timelinesWithEditContentAccess.Contains(a));
    }

    [HttpPost]
    [ApiVersion(3)]
    public async Task<IActionResult> Post([FromBody] V3TimelineResource timelineResource)
    {
        // A caller authorized for ModifyNotAllowed is treated as anonymous. It gets a 200 with a
        // message instead of an error, and nothing is created.
        var isAnonymousUser = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);
        if (isAnonymousUser)
        {
            return StatusCode((int)HttpStatusCode.OK, "Anonymous user. Modify not allowed.");
        }

        // Only the Tag branch sets this to true; AutoTag and keyed timelines are reported as not
        // server tag timelines.
        var isServerTagTimeline = false;
        // Null when the request has no properties; otherwise each resource property becomes a
        // TimelineProperty with its name, value and hash.
        var timelineProperties = timelineResource.Properties?.Select(a => TimelineProperty.Create(a.Name, a.Value, a.ValueHash)).ToArray();
        Timeline timeline;

        // Without a key the server creates the timeline itself, which is allowed only for the Tag
        // and AutoTag schemas.
        if (timelineResource.TimelineKey == null)
        {
            if (timelineResource.Schema?.Name == ChangeLogSchemas.Tag.Type.Name)
            {
                try
                {
                    timeline = await _serverTagTimelineService.CreateServerTagTimelineAsync(_requestStore.User, _requestStore.Environment, timelineProperties, CancellationToken.None);
                }
                catch (DBConcurrencyException e)
                {
                    // A concurrency failure during creation is reported as 409 Conflict with the
                    // database message.
                    return StatusCode((int)HttpStatusCode.Conflict, e.Message);
                }
                isServerTagTimeline = true;
            }
            else if (timelineResource.Schema?.Name == ChangeLogSchemas.AutoTag.Type.Name)
            {
                try
                {
                    timeline = await _serverAutoTagTimelineService.CreateServerAutoTagTimelineAsync(_requestStore.User, _requestStore.Environment, timelineProperties, CancellationToken.None);
                }
                catch (DBConcurrencyException e)
                {
                    return StatusCode((int)HttpStatusCode.Conflict, e.Message);
                }
            }
            else
            {
                return StatusCode((int)HttpStatusCode.BadRequest,
                    "TimelineKey can be null only for timelines of schema Tag and AutoTag!");
            }
        }
        else
        {
            // Waits up to 3 seconds for the lock on the requested key, so the existence check and
            // the creation below cannot interleave with another request holding the same lock.
            using (var timelineLock = await _timelineLockService.LockTimelineForUpdateAsync(timelineResource.TimelineKey, TimeSpan.FromSeconds(3), CancellationToken.None))
            {
                try
                {
                    var existingTimeline = await _timelineService.GetTimelineAsync(timelineResource.TimelineKey, CancellationToken.None);
                    if (existingTimeline != null)
                    {
                        // A republish replaces an existing timeline only when the helper allows it
                        // for this user. The old timeline is deleted here and recreated below
                        // under the same key.
                        if (timelineResource.Republish == true && _timelinesHandlerHelper.CanTimelineBeRepublished(existingTimeline, _requestStore.User.UserId))
                        {
                            await _timelineService.DeleteTimelineAsync(timelineResource.TimelineKey, "Republish", _requestStore.Environment, CancellationToken.None);
                        }
                        else
                        {
                            // Any other existing timeline with this key is a duplicate; it is
                            // logged with environment, user and key, then answered with 409.
                            ApplicationLog.WriteInfo($"Duplicate timeline: {_requestStore.Environment?.ToJson()},userId: {_requestStore.User.UserId},username: {_requestStore.User.Username},timelineKey: {timelineResource.TimelineKey}");
                            return StatusCode((int)HttpStatusCode.Conflict, "Timeline with the same key already exist.");
                        }
                    }

                    // This runs after a republish delete, so an unsupported schema returns 422
                    // after the old timeline has already been removed.
                    var schema = timelineResource.Schema?.CreateSchema();
                    if (schema == null)
                        return StatusCode((int)HttpStatusCode.UnprocessableEntity, "Unsupported schema.");

                    // Built from the client key, name, schema and properties, plus the current
                    // user id and the request environment.
                    var createTimeline = CreateTimeline.ServerMaster(timelineResource.TimelineKey, null, _requestStore.Environment,
                        _requestStore.User.UserId, timelineResource.Name, schema, timelineProperties, _requestStore.Environment);

                    timeline = await _timelineService.CreateTimelineAsync(createTimeline, CancellationToken.None);
                }
                catch (DBConcurrencyException e)
                {
                    // A concurrency failure here is logged to both the profiler and the
                    // application log, then reported like the duplicate case above.
                    Profiler.Error(e, "Duplicate timeline error.");
                    ApplicationLog.WriteError(e);
                    ApplicationLog.WriteInfo($"Duplicate timeline: {_requestStore.Environment?.ToJson()},userId: {_requestStore.User.UserId},username: {_requestStore.User.Username},timelineKey: {timelineResource.TimelineKey}");
                    return StatusCode((int)HttpStatusCode.Conflict, "Timeline with the same key already exist.");
                }
            }
        }

        // The environment is looked up by the created timeline's own environment id; for Tag and
        // AutoTag timelines that timeline comes from those services.
        var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, CancellationToken.None);
        // Edit-content access is reported as true for the creator, while the update state and one
        // further argument are left null.
        return new ObjectResult(V3TimelineResource.Create(_uris, _requestStore.User.UserId, _requestStore.User, timeline, timelineEnvironment, null,
            V3TimelinePropertyResource.CreateDefault, null, isServerTagTimeline, true));
    }
}
