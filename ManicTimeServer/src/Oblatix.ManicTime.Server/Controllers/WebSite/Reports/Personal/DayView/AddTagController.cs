/*
 * Builds the data for the personal day view's add-tag dialog. Get picks the target user, or the
 * caller when none is resolved, and loads that user's server tag timeline. It gives the Activity
 * report up to five seconds to catch up with the timeline's latest change. It then keeps only
 * recent tag combinations that the user's approved tags allow, colors each one from its group list
 * and groups, and returns them along with all approved tags. The classes below are the request and
 * response shapes, with TimeInterval turning millisecond timestamps into dates.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.ServerTagging.Validation;
using Oblatix.ManicTime.Server.TagCombinationLists;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.RecentTags;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Tags.Validation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView
{
    [Route("ui-api/personal/addTag")]
    public class AddTagController : Controller
    {
        private readonly RecentTagsReport _recentTagsReport;
        private readonly ReportService _reportService;
        private readonly RequestStore _requestStore;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly ApprovedTagsService _approvedTagsService;
        private readonly TagCombinationListService _tagCombinationListService;
        private readonly IActivityReportDatabase _activityReportDatabase;
        private readonly TagEditingUserHelper _tagEditingUserHelper;

        public AddTagController(RecentTagsReport recentTagsReport, ReportService reportService, RequestStore requestStore,
          ServerTagTimelineService serverTagTimelineService, ApprovedTagsService approvedTagsService,
          TagCombinationListService tagCombinationListService, IActivityReportDatabase activityReportDatabase, TagEditingUserHelper tagEditingUserHelper)
        {
            _recentTagsReport = recentTagsReport;
            _reportService = reportService;
            _requestStore = requestStore;
            _serverTagTimelineService = serverTagTimelineService;
            _approvedTagsService = approvedTagsService;
            _tagCombinationListService = tagCombinationListService;
            _activityReportDatabase = activityReportDatabase;
            _tagEditingUserHelper = tagEditingUserHelper;
        }

        [HttpGet, Route("get")]
        [Authorize]
        public async Task<object> Get(int? userId, CancellationToken cancellationToken)
        {
            // A null user means the request's own user is used, both for the timeline lookup and
            // for the tag combinations below.
            ServerUser? user = await _tagEditingUserHelper.GetUserForTagEditingAsync(userId, CancellationToken.None); 

            var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(user?.UserId ?? _requestStore.User.UserId, cancellationToken);
            // Without a server tag timeline there is nothing to report, so the response body is
            // null.
            if (serverTagTimeline == null)
                return null;

            var serverChangeId = serverTagTimeline.GetLastChangeId();
            if (serverChangeId != null)
            {
                // This runs only when the timeline has a last change id. It waits up to five
                // seconds for the Activity report to reach that change, so the recent tags read
                // below include the latest edits.
                await _reportService.WaitForReportAsync(
                  "Activity", serverTagTimeline.PublishKey, serverChangeId.Value, TimeSpan.FromSeconds(5), cancellationToken);
            }

            (string hash, string[]? tagCombinations) currentUserTagCombinationsWithHash = user is null
                ? await _tagCombinationListService.GetUserTagCombinationsAsync(_requestStore.User.UserId, _requestStore.User.Username, cancellationToken)
                : await _tagCombinationListService.GetUserTagCombinationsAsync(user.UserId, user.Username, cancellationToken);

            // The container is built from the user's tag combinations and their hash. It decides
            // which recent tags pass the filter below.
            var approvedTagsContainer = _approvedTagsService.GetApprovedTagsContainer(currentUserTagCombinationsWithHash);

            RecentTagsReportResult[] recentTagsReportResults = await _recentTagsReport.GetAsync(new GetRecentTagsQuery(new[] { serverTagTimeline.PublishKey }), cancellationToken);

            // Each result is reduced to its single tags in one casing, together with its notes and
            // change sequence, and only approved sets are kept. The raw TagCombination string is
            // kept alongside as the key for the group-list lookups.
            var allowedRecentTagList = recentTagsReportResults
                    .Select(a => new {TagCombination = a.TagCombination, Value = 
                        new TagCombinationWithTimestamp(a.TagCombination.GetAllSingleTagsInSingleCasingFromTagCombination(), a.Notes, a.ChangeSequence)})
                    .Where(a => approvedTagsContainer.IsApproved(a.Value.Tags)).ToArray();

            // Group lists are fetched once for the distinct combinations and keyed
            // case-insensitively, so lookups by a combination string in any casing still match.
            var groupListsByKey = (await _activityReportDatabase.EntityReportDatabase.GetGroupListsAsync(serverTagTimeline.PublishKey, allowedRecentTagList.Select(a => a.TagCombination).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), cancellationToken))
                .ToDictionary(a => a.Key, StringComparer.OrdinalIgnoreCase);

            // The groups behind every list are fetched once, with duplicate ids removed, so each
            // list's members can be resolved by id.
            var groupsById = (await _activityReportDatabase.EntityReportDatabase.GetGroupsAsync(serverTagTimeline.PublishKey, groupListsByKey.Values.SelectMany(a => a.GroupIds).Distinct().ToArray(), cancellationToken))
                .ToDictionary(a => a.GroupId);

            // The color comes from TagUtil.GetColor, which gets the list's own color and its
            // groups' colors and skip flags, with "#" prefixed. Billable status is read from the
            // combination's labels. Results are sorted by Order, highest first.
            var recentTags = allowedRecentTagList
              .Select(a => new RecentTagViewModel(a.Value.Tags.GetDisplayNameWithoutLabels(), a.Value.Notes, a.Value.UpdatedTimestamp, 
                  "#" + TagUtil.GetColor(groupListsByKey[a.TagCombination].Color, groupListsByKey[a.TagCombination].GroupIds.Select(c => groupsById[c]).ToArray(), d => d.Color, e => e.SkipColor),
                  TagLabels.IsBillable(a.TagCombination)))
              .OrderByDescending(a => a.Order)
              .ToArray();
            
            // ServerTags holds the display key of every approved tag, not just the recent ones.
            var serverTags = _approvedTagsService.GetApprovedTags(currentUserTagCombinationsWithHash).Select(a => a.Tags.GetDisplayKey()).ToArray();

            return new AddTagViewModel
            {
                RecentTags = recentTags,
                ServerTags = serverTags,
                BillableLabel = TagLabels.Billable.TrimStart(':')
            };
        }
    }

    /// <summary>
    /// Input model for tagging an activity. Every field is optional at the binding level.
    /// </summary>
    public class TagActivityModel
    {
        public int? ActivityId { get; set; }
        public string? TagCombination { get; set; }
        public string? Notes { get; set; }
        public TimeInterval[]? TimeIntervals { get; set; }
        public string? Date { get; set; }
        public bool IsBillable { get; set; }
        public int? UserId { get; set; }

        /// <summary>
        /// TimeIntervals must be set before this is read. Each From/To pair goes through
        /// ActivityTimeInterval.CreateValidOrNull.
        /// </summary>
        public ActivityTimeInterval[] ActivityTimeIntervals => 
            TimeIntervals!.Select(a => ActivityTimeInterval.CreateValidOrNull(a.From, a.To)).ToArray()!;
    }

    public class TimeInterval
    {
        /// <summary>
        /// Timestamps arrive as JSON millisecond values and are converted by JsonHelper.
        /// </summary>
        public long FromMilliSeconds { get; set; }
        public long ToMilliSeconds { get; set; }

        /// <summary>
        /// If the conversion returns null, reading Value throws InvalidOperationException.
        /// </summary>
        public DateTimeOffset From => JsonHelper.FromJsonDateTime(FromMilliSeconds)!.Value;
        public DateTimeOffset To => JsonHelper.FromJsonDateTime(ToMilliSeconds)!.Value;
    }

    /// <summary>
    /// Response of Get. Each property starts as null! and is always assigned there.
    /// </summary>
    public class AddTagViewModel
    {
        public RecentTagViewModel[] RecentTags { get; set; } = null!;
        public string[] ServerTags { get; set; } = null!;
        public string BillableLabel { get; set; } = null!;
    }
}
