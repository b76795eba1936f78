/*
 * Serves the day-view page's JSON endpoints under "ui-api/personal/dayView", both for the
 * signed-in user and, when a userId is passed, for another user. Every action reads the caller
 * from RequestStore, and most gate access through IAuthorizer before doing anything else. Tag
 * edits go through the user's server tag timeline: the timeline is ensured, access-checked, locked
 * for update, and the edit is then applied against its activity report. Deletions by day lock and
 * update each matching timeline in turn. Display order of devices is written through a
 * GlobalAppSettings updater that must be committed and then disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.Api;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.EnvironmentDisplay;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.ServerTagging.Validation;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.TranslationServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.UntaggedTime;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.TimelineEntities;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Tags.Validation;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using JetBrains.Annotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>
/// Its routes combine the class-level prefix with each action's own Route segment. All actions
/// carry [Authorize], so anonymous callers never reach them.
/// </summary>
[UsedImplicitly]
[Route("ui-api/personal/dayView")]
public class DayViewController : Controller
{
    /// <summary>
    /// Every dependency arrives through constructor injection and is kept in a read-only field. No
    /// work is done here beyond the assignments.
    /// </summary>
    public DayViewController(
        TagService tagService,
        TimelinesHandlerHelper timelinesHandlerHelper,
        ServerTagTimelineService serverTagTimelineService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        TimelineServiceHelper timelineServiceHelper,
        TimelineLockService timelineLockService,
        IActivityReader activityReader,
        RequestStore requestStore,
        TimelinesViewHelper timelineViewHelper,
        IActivityReportDatabase activityReportDatabase,
        IAuthorizer authorizer,
        UntaggedTimeReports untaggedTimeReports,
        ITimelineService timelineService,
        ActivityService activityService,
        ScreenshotsDeleteService screenshotsDeleteService,
        ReportService reportService,
        ApprovedTagsService approvedTagsService,
        GlobalAppSettings globalAppSettings,
        TranslationCache translationCache,
        IUserDatabase userDatabase,
        TagEditingUserHelper tagEditingUserHelper
    )
    {
        _tagService = tagService;
        _serverTagTimelineService = serverTagTimelineService;
        _requestStore = requestStore;
        _timelinesHandlerHelper = timelinesHandlerHelper;
        _timelineViewHelper = timelineViewHelper;
        _timelineLockService = timelineLockService;
        _activityReportDatabase = activityReportDatabase;
        _authorizer = authorizer;
        _activityReader = activityReader;
        _timelineServiceHelper = timelineServiceHelper;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _untaggedTimeReports = untaggedTimeReports;
        _timelineService = timelineService;
        _activityService = activityService;
        _screenshotsDeleteService = screenshotsDeleteService;
        _reportService = reportService;
        _approvedTagsService = approvedTagsService;
        _globalAppSettings = globalAppSettings;
        _translationCache = translationCache;
        _userDatabase = userDatabase;
        _tagEditingUserHelper = tagEditingUserHelper;
    }

    [Authorize]
    [HttpGet]
    [Route("getTimelines")]
    public async Task<PersonalTimelinesResult> GetTimelines(
        int? userId,
        CancellationToken cancellationToken
    )
    {
        // Looking at your own timelines needs no extra right. Passing another user's id requires
        // EditContent, and AssertAuthorizationAsync is expected to throw when that right is
        // missing.
        if (userId.HasValue && userId != _requestStore.User.UserId)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditContent, cancellationToken);
        }

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        // Only one user id is requested, so the result holds entries for that single user. The
        // "ManicTime/Tags" translation is passed through as a display label and may be null when
        // the mapper has no entry.
        var userDetailsViewModels = await _timelineViewHelper.GetUserEnvironmentsAsync(
                null,
                null,
                new[] { userId?.ToString() ?? _requestStore.User.UserId.ToString() },
                true,
                translation.Mapper.GetValueOrDefault("ManicTime/Tags"),
                userId.HasValue,
                cancellationToken
            )
            .ConfigureAwait(false);

        return new PersonalTimelinesResult
        {
            Users = userDetailsViewModels,
            ShiftDayStart = _globalAppSettings.GetSnapshot().GetDayStartShift(),
            ServerTimelineExists = userDetailsViewModels
                .SelectMany(a => a.Environments)
                .Any(a => a.EnvironmentType == "Server"),
        };
    }

    [Authorize]
    [HttpGet]
    [Route("getUsers")]
    public async Task<ChooseUserForTaggingViewModel[]> GetUsers(CancellationToken cancellationToken)
    {
        // Listing other users is only for callers with EditContent, which matches the check
        // GetTimelines applies when a different userId is given.
        await _authorizer.AssertAuthorizationAsync(Operation.EditContent, cancellationToken);

        var userDatabaseResult = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false },
            cancellationToken
        );

        // The caller is removed from the list, so it only offers other users to tag for. Archived
        // users are excluded by the query itself.
        return userDatabaseResult
            .Where(a => a.UserId != _requestStore.User.UserId)
            .Select(a => new ChooseUserForTaggingViewModel(a.Username, a.DisplayName, a.UserId.ToString()))
            .ToArray();
    }

    [Authorize]
    [HttpPost]
    [Route("createServerTagTimeline")]
    public async Task<object?> CreateServerTagTimeline(int? userId)
    {
        // A caller who holds the ModifyNotAllowed operation gets a null result and nothing is
        // created. SaveTag, DeleteTag and DeleteDataByDay use the same early exit.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
        {
            return null;
        }

        // The helper decides which user's timeline is used from the optional userId. That
        // decision, including any rights check for another user, happens inside the helper.
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, CancellationToken.None)
            .ConfigureAwait(false);

        return await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(
            user,
            CancellationToken.None
        );
    }

    [Authorize]
    [HttpPost]
    [Route("saveTag")]
    public async Task<ActionResult<
        TimelineDetailsViewModel>> SaveTag([FromBody] TagActivityModel tagActivityModel,
        CancellationToken cancellationToken
    )
    {
        // Read-only callers receive a null body instead of an error status.
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, cancellationToken))
        {
            return null!;
        }

        var date = tagActivityModel.Date.ToDate();

        // The day window starts at the date's midnight plus the configured day-start shift and
        // spans exactly 24 hours. For example, a 4-hour shift turns a date into a window running
        // from 04:00 that day to 04:00 the next day.
        var fromTime = date
            .StartDateTime()
            .Add(_globalAppSettings.GetSnapshot().GetDayStartShift());

        var toTime = fromTime.AddDays(1);

        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(tagActivityModel.UserId, CancellationToken.None)
            .ConfigureAwait(false);

        // Tags are always written to the user's server tag timeline, and that timeline is created
        // first if it does not exist yet.
        var timeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, cancellationToken);

        var timelineEnvironment = timeline.EnvironmentId == null ? null : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);

        // The access check asks for Read access on the tag timeline's owner and device. If the
        // check fails, a SecurityException is thrown before any tag is parsed or saved.
        var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(timelineEnvironment), timeline.EnvironmentId, TimelineAccessType.Read, CancellationToken.None);

        if (!hasAccess)
        {
            throw new SecurityException("Not allowed.");
        }

        // The submitted combination is normalised to a display key and split into single tags with
        // a single casing. Ticking billable appends the Billable label as one more tag.
        var tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(
            TagUtil.GetTagCombinationDisplayKeyFromName(tagActivityModel.TagCombination)
        );

        if (tagActivityModel.IsBillable)
        {
            tags = tags.Append(TagLabels.Billable).ToArray();
        }

        var approvedTagsContainer = await _approvedTagsService.GetApprovedTagsContainerForCurrentUserAsync(cancellationToken);

        // If the combination contains any tag that is not approved for the current user, the
        // response is 406 and nothing is locked or written.
        if (!approvedTagsContainer.IsApproved(tags))
        {
            return StatusCode(StatusCodes.Status406NotAcceptable);
        }

        // The display key is rebuilt from the final tag list, so the billable label added above
        // becomes part of the saved combination.
        var tagCombination = TagUtil.GetDisplayKey(tags);
        // The lock is held until the method returns, which covers reading the report, reading the
        // activities and saving. The 10-second value is passed as the lock timeout, while
        // cancellation is deliberately not wired to the request token.
        using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timeline.TimelineKey,
            TimeSpan.FromSeconds(10),
            CancellationToken.None
        );

        // The report is looked up by the publish key of the locked timeline instance, not the one
        // loaded before locking, so it matches the state that is about to be updated.
        var report = await _activityReportDatabase.GetReportAsync(timelineLock.Timeline.PublishKey, CancellationToken.None);

        // Only activities of the tag timeline that fall inside the shifted day window are read.
        // These are the activities the save works against.
        var readResult = await _activityReader.GetBatchAsync(new GetActivitiesQuery.General(new[] { timeline.TimelineKey, }, FromTime: fromTime, ToTime: toTime),
            cancellationToken
        ).ConfigureAwait(false);

        var result = await _tagService.SaveTagActivityAsync(
            timelineLock.Timeline,
            report,
            readResult,
            tagActivityModel.ActivityId,
            tagCombination,
            tagActivityModel.Notes,
            tagActivityModel.ActivityTimeIntervals,
            null
        );

        // The response describes the whole updated day: every group list becomes a group entry,
        // and every activity is linked to the groups of its group list.
        var viewModel = new TimelineDetailsViewModel
        {
            TimelineKey = timeline.TimelineKey, TimelineTypeName = timeline.Schema.Type.Name,
            TimelineTypeDisplayName = TimelinesViewHelper.GetTimelineTypeName(timeline),
            Groups = CreateGroups(result.ActivitiesAfterUpdate.GroupLists.Values,
                result.ActivitiesAfterUpdate.Groups
            ),
            Activities = result.ActivitiesAfterUpdate.Activities.Values.Select(a => new TimelineDetailsActivityViewModel(a,
                        result.ActivitiesAfterUpdate.GroupLists[a.GroupListId.Value].GroupIds.Select(d =>
                            result.ActivitiesAfterUpdate.Groups[d]),
                        a.StartTime < fromTime ? fromTime : a.StartTime,
                        a.EndTime > toTime ? toTime : a.EndTime
                    )
                )
                .OrderBy(a => a.StartTime)
                .ToArray(),
        };

        if (viewModel.Activities.Any())
        {
            // Rows are only assigned when at least one activity exists. The activities are already
            // ordered by clipped start time before this step.
            TimelinesViewHelper.AssignActivityRows(viewModel.Activities!);
        }

        return viewModel;
    }

    [Authorize]
    [HttpPost]
    [Route("deleteTag")]
    public async Task DeleteTag(int activityId, int? userId)
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
        {
            return;
        }

        // Deletion follows the same path as SaveTag: resolve the user, ensure the tag timeline,
        // check Read access, then lock. The difference is that no day window or activity read is
        // needed, because the activity id alone identifies what to remove.
        var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, CancellationToken.None)
            .ConfigureAwait(false);

        var timeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, CancellationToken.None);

        var timelineEnvironment = timeline.EnvironmentId == null ? null : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, CancellationToken.None);

        var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(timelineEnvironment), timeline.EnvironmentId, TimelineAccessType.Read, CancellationToken.None);

        if (!hasAccess)
        {
            throw new SecurityException("Not allowed.");
        }

        using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timeline.TimelineKey,
            TimeSpan.FromSeconds(10),
            CancellationToken.None
        );

        var report = await _activityReportDatabase.GetReportAsync(timelineLock.Timeline.PublishKey, CancellationToken.None);

        // Cancellation is not passed through here, so once the lock is taken, the delete runs to
        // completion even if the client disconnects.
        await _tagService.DeleteTagActivityAsync(
            timelineLock.Timeline,
            report,
            activityId,
            null,
            CancellationToken.None
        );
    }

    /// <summary>
    /// Each group list is turned into one view-model group; its GroupId is the group list id as a
    /// string. Name, billable flag and colour are derived from the groups the list references.
    /// Every referenced group id must exist in the groups dictionary, or the indexer throws. The
    /// colour returned by TagUtil is prefixed with "#" for the client.
    /// </summary>
    private TimelineDetailsGroupViewModel[] CreateGroups(IEnumerable<ReportGroupList> groupLists,
        IDictionary<int, ReportGroup> groups
    ) =>
        groupLists.Select(f => new
            {
                GroupList = f,
                Groups = f.GroupIds.Select(g => groups[g]).ToArray(),
            })
            .Select(i => new TimelineDetailsGroupViewModel
            {
                GroupId = i.GroupList.GroupListId.ToString(),
                DisplayName = TimelinesViewHelper.GetTagName(i.Groups),
                IsBillable = TimelinesViewHelper.IsTagBillable(i.Groups),
                Color = "#" +
                        TagUtil.GetColor(i.GroupList.Color, i.Groups,
                            a => a.Color!,
                            a => a.SkipColor
                        ),
            })
            .ToArray();

    [Authorize]
    [HttpPost]
    [Route("deleteDataByDay")]
    public async Task<TimelineLastChangeViewModel[]> DeleteDataByDay(
        [FromBody] DeleteDataByDayModel deleteDataByDayModel
    )
    {
        if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
        {
            return null!;
        }

        // Deleting another user's data needs EditContent. When UserId is null, the deletion acts
        // on the caller's own environments.
        if (deleteDataByDayModel.UserId is not null && deleteDataByDayModel.UserId != _requestStore.User.UserId)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditContent, CancellationToken.None);
        }

        // Each submitted interval is converted from its local start and end into a
        // second-precision interval. The same selections are applied to every timeline and also to
        // the screenshot marking.
        var selections = deleteDataByDayModel.ActivityTimeIntervals
            .Select(a => Interval.Create((DateTimeSeconds)a.StartLocal, (DateTimeSeconds)a.EndLocal))
            .ToArray();

        var changedTimelines = new List<TimelineLastChangeViewModel>();
        foreach (var environmentId in deleteDataByDayModel.EnvironmentIds)
        {
            // Timelines are fetched per requested environment. The third argument is true only
            // when no UserId was given.
            var timelines = await _timelinesHandlerHelper
                .GetTimelinesAsync(null, deleteDataByDayModel.UserId == null, environmentId, null, false,
                    CancellationToken.None
                );
            if (deleteDataByDayModel.UserId != null)
            {
                // For another user, only timelines owned by that user are kept. The environments
                // and users of the lookup result are carried over unchanged.
                timelines = new GetTimelinesResult(timelines.Timelines
                        .Where(a => a.OwnerId == deleteDataByDayModel.UserId)
                        .ToArray()!,
                    timelines.TimelineEnvironments,
                    timelines.Users
                );
            }

            foreach (var timeline in timelines.Timelines)
            {
                // Each timeline is locked on its own for the duration of one loop iteration, so
                // the timelines are not all locked together. A failure partway through leaves the
                // earlier timelines already changed.
                using var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(
                    timeline.TimelineKey,
                    TimeSpan.FromSeconds(10),
                    CancellationToken.None
                );

                var deleteResult = await _activityService.DeleteActivitiesAsync(timelineLock.Timeline, selections,
                    CancellationToken.None
                );

                // A timeline is reported only if the delete produced change records. Its
                // LastChange is the id of the final record, so the client can see which timelines
                // moved and to which change.
                if (deleteResult.Item2.Any())
                {
                    changedTimelines.Add(new TimelineLastChangeViewModel
                    {
                        TimelineKey = deleteResult.Item1.TimelineKey,
                        LastChange = deleteResult.Item2.Last().ChangeId.Format(),
                    });
                }
            }
        }

        // Screenshot marking starts without being awaited, so the response does not wait for it
        // and a failure there does not reach this caller. The owner is the requested user, or the
        // caller when no user was given.
        _screenshotsDeleteService.MarkScreenshotsForDeletionByIntervalAsync(deleteDataByDayModel.UserId ?? _requestStore.User.UserId, deleteDataByDayModel.EnvironmentIds, selections).Forget();

        return changedTimelines.ToArray();
    }

    [Authorize]
    [HttpGet]
    [Route("untagged")]
    public async Task<object> GetUntagged(string dayDate, int? userId, CancellationToken cancellationToken)
    {
        if (userId is not null && userId != _requestStore.User.UserId)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditContent, cancellationToken);
        }

        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        // An empty or missing dayDate means today.
        var date = string.IsNullOrEmpty(dayDate) ? Date.Today : dayDate.ToDate();

        var timelines = await GetTimelinesAsync(userId ?? _requestStore.User.UserId, cancellationToken);

        // Before the untagged-time query runs, each tag or category timeline that has a last
        // change id waits up to 5 seconds for its Activity report to catch up to that change. The
        // waits run in parallel through WhenAll, and timelines with no changes are skipped.
        var reports = timelines
            .Where(a => a.GetLastChangeId() != null)
            .Select(a => _reportService.WaitForReportAsync("Activity", a.PublishKey, a.GetLastChangeId().Value,
                TimeSpan.FromSeconds(5), cancellationToken
            ))
            .ToArray();

        await Task.WhenAll(reports);

        // Passing the same date as both start and end, together with the day-start shift, limits
        // the query to one shifted day.
        var result = await _untaggedTimeReports
            .GetAsync(new GetUntaggedTimeQuery(date, date, dayStartShift, userId ?? _requestStore.User.UserId),
                cancellationToken
            )
            .ConfigureAwait(false);

        return DayViewUntaggedTimeViewModel.CreateFromResult(result, dayStartShift);
    }

    /// <summary>
    /// Returns only the given user's timelines whose schema type name is one of those mapped from
    /// the Tag and Category report group types. All timelines are loaded first, and the filtering
    /// happens in memory.
    /// </summary>
    private async Task<Timeline[]> GetTimelinesAsync(int userId,
        CancellationToken cancellationToken
    )
    {
        var schemaNames = new[] { ReportGroupType.Tag, ReportGroupType.Category, }
            .Select(ReportGroupTypeMap.GetSchemaName)
            .ToArray();

        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        return timelines
            .Where(a => schemaNames.Contains(a.Schema.Type.Name))
            .Where(a => a.OwnerId == userId)
            .ToArray();
    }

    [Authorize]
    [HttpPost]
    [Route("saveDeviceOrder")]
    public async Task<ActionResult> SaveDeviceOrder([FromBody] SaveEnvironmentDisplaySettingsModel? saveEnvironmentDisplaySettingsModel)
    {
        // The rights check runs before the null check; with a null body the condition
        // short-circuits and no authorization is asserted.
        if (saveEnvironmentDisplaySettingsModel?.UserId is not null && saveEnvironmentDisplaySettingsModel.UserId != _requestStore.User.UserId)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditContent, CancellationToken.None);
        }

        if (saveEnvironmentDisplaySettingsModel == null)
        {
            return BadRequest("Nothing to save.");
        }

        if (saveEnvironmentDisplaySettingsModel.SaveDeviceOrderViewModel.Any(a => string.IsNullOrEmpty(a.EnvironmentId)))
        {
            return BadRequest("EnvironmentId must have a value.");
        }

        var serverEnvironmentId = _globalAppSettings.GetSnapshot().GetEnvironmentEnvironmentId();
        // The server environment is excluded from ordering. Any item carrying its id rejects the
        // whole request before any setting is changed.
        if (saveEnvironmentDisplaySettingsModel.SaveDeviceOrderViewModel
            .Any(a => a.EnvironmentId == serverEnvironmentId))
        {
            return BadRequest("Cannot set order for server environment.");
        }

        var snapshot = _globalAppSettings.GetSnapshot();
        var settings = snapshot.GetEnvironmentDisplay();
        // The submitted order is kept as the array order. A visible item gets null visibility and
        // a hidden one gets Hidden.
        var environments = saveEnvironmentDisplaySettingsModel.SaveDeviceOrderViewModel.Select(a =>
                new EnvironmentDisplayItem(a.EnvironmentId, a.IsVisible ? null : EnvironmentVisibility.Hidden))
            .ToArray();

        var updater = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None).ConfigureAwait(false);

        try
        {
            // Without a UserId, the caller's own environment list is replaced and the other-user
            // settings are kept as they were. With a UserId, only that user's entry is removed and
            // re-added at the end; the main environment list stays as it was.
            if (saveEnvironmentDisplaySettingsModel.UserId == null)
            {
                updater.SetEnvironmentDisplay(new EnvironmentDisplaySettings(environments,
                    settings.OtherUsers
                ));
            }
            else
            {
                var otherUsers = (settings.OtherUsers ?? Array.Empty<EnvironmentDisplaySettingsForOtherUsers>()).Where(a =>
                    a.UserId != saveEnvironmentDisplaySettingsModel.UserId
                );

                var all = otherUsers.Append(new EnvironmentDisplaySettingsForOtherUsers(environments,
                    saveEnvironmentDisplaySettingsModel.UserId!.Value
                )).ToArray();

                updater.SetEnvironmentDisplay(new EnvironmentDisplaySettings(settings.Environments, all));
            }

            // The change only takes effect on commit. If validation fails, nothing is committed,
            // because all the BadRequest paths return before the updater is obtained.
            await updater.CommitAsync(CancellationToken.None).ConfigureAwait(false);

            return Ok();
        }
        finally
        {
            // The updater is disposed whether the commit succeeds or throws, since the finally
            // block always runs.
            updater.Dispose();
        }
    }

    /// <summary>
    /// These fields are set once in the constructor and are shared by all actions of a
    /// request-scoped controller instance.
    /// </summary>
    private readonly TagService _tagService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly RequestStore _requestStore;
    private readonly TimelinesHandlerHelper _timelinesHandlerHelper;
    private readonly TimelinesViewHelper _timelineViewHelper;
    private readonly TimelineLockService _timelineLockService;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly IAuthorizer _authorizer;
    private readonly IActivityReader _activityReader;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly UntaggedTimeReports _untaggedTimeReports;
    private readonly ITimelineService _timelineService;
    private readonly ActivityService _activityService;
    private readonly ScreenshotsDeleteService _screenshotsDeleteService;
    private readonly ReportService _reportService;
    private readonly ApprovedTagsService _approvedTagsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly TranslationCache _translationCache;
    private readonly IUserDatabase _userDatabase;
    private readonly TagEditingUserHelper _tagEditingUserHelper;
}
