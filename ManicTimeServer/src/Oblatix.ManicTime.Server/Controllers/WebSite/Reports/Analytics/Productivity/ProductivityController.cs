/*
 * Serves an authorized API that builds a one-day productivity view across one or more timelines.
 * GetActivities first confirms that productivity is defined. It then parses timeline keys out of a
 * composite key, checks read access to each timeline and reads their activities for a day window
 * moved by the configured day start shift. Those activities are mapped onto the default
 * productivity categories through category groups, with overlapping intervals joined and clipped
 * to the window. Productive intervals that overlap an unproductive one are then moved to a second
 * row.
 */
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Productivity
{
    [Route("ui-api/analytics/productivity")]
    public class ProductivityController : Controller
    {
        private readonly ICategoryDatabase _categoryDatabase;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly IActivityReader _activityReader;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly ITimelineService _timelineService;
        private readonly TimelinesViewHelper _timelinesViewHelper;
        private readonly GlobalAppSettings _globalAppSettings;

        public ProductivityController(
            ICategoryDatabase categoryDatabase,
            ITimelineService timelineService,
            IActivityReader activityReader,
            TimelineServiceHelper timelineServiceHelper,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            TimelinesViewHelper timelinesViewHelper,
            GlobalAppSettings globalAppSettings)
        {
            _categoryDatabase = categoryDatabase;
            _timelineService = timelineService;
            _activityReader = activityReader;
            _timelineServiceHelper = timelineServiceHelper;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelinesViewHelper = timelinesViewHelper;
            _globalAppSettings = globalAppSettings;
        }

        [Authorize]
        [HttpGet]
        [Route("isDefined")]
        public async Task<bool> IsDefined(CancellationToken cancellationToken)
        {
            return await _timelinesViewHelper.IsProductivityDefinedAsync(cancellationToken);
        }

        [Authorize]
        [HttpGet]
        [Route("getActivities")]
        public async Task<TimelineDetailsViewModel?> GetActivities(string? timelineKey, string date, CancellationToken cancellationToken)
        {
            // This is checked again here so that callers skipping the isDefined endpoint still get
            // null when productivity is not set up.
            var isDefined = await _timelinesViewHelper.IsProductivityDefinedAsync(cancellationToken);
            if (!isDefined)
                return null;

            // A key that passes the check but names no timelines yields an empty array, which
            // leads to the null return after the timeline lookup.
            if (!TryGetTimelineKeysFromProductivityTimelineKey(timelineKey, out var timelineKeys))
                return null;

            var settings = _globalAppSettings.GetSnapshot();
            var shiftSettings = DayStartShiftAppSettingsExtensions.GetDayStartShift(settings);

            // The window starts at the given date's start moved by the day start shift and lasts
            // exactly one day. Every activity shown later is clipped to this window.
            var fromTime = date.ToDate().StartDateTime().Add(shiftSettings);
            var toTime = fromTime.AddDays(1);

            var timelines = await GetTimelinesForProductivityAsync(timelineKeys, cancellationToken);
            if (!timelines.Any())
                return null;

            var activities = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<CategoryGroupKey, ActivityReportActivity[]>>();

            // A single query covers all timelines at once. The results are split back per timeline
            // in the loop below.
            var query = new GetActivitiesQuery.General(timelines.Select(a => a.TimelineKey).ToArray(), fromTime, toTime);

            var activityMain = await _activityReader
                .GetAsync(query, cancellationToken)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (var timeline in timelines)
            {
                // Activities without a group are dropped. Each key pairs the timeline's schema
                // type name with the group hash, so equal hashes from different timeline types
                // stay separate.
                activityMain
                    .Where(a => a.Group is not null && a.TimelineKey == timeline.TimelineKey)
                    .GroupBy(a => a.Group.KeyHash)
                    .Select(a => new System.Collections.Generic.KeyValuePair<CategoryGroupKey, ActivityReportActivity[]>(new CategoryGroupKey(timeline.Schema.Type.Name, a.Key), a.ToArray()))
                    .Each(a => activities.Add(a));
            }

            // Entries from different timelines that produce the same key are merged into one array
            // here.
            var activitiesByCategoryGroupKey = activities.GroupBy(a => a.Key).ToDictionary(a => a.Key, a => a.SelectMany(c => c.Value).ToArray());

            var productivityGroups = new System.Collections.Generic.List<TimelineDetailsGroupViewModel>();

            var allProductivityActivities = new System.Collections.Generic.List<TimelineDetailsActivityViewModel>();
            // Each default category adds one group to the result, even when no activities match
            // it.
            var productivityCategories = DefaultCategories.Get();
            for (var index = 0; index < productivityCategories.Length; index++)
            {
                var productivityCategory = productivityCategories[index];

                // Only category groups whose key has activities in this window contribute
                // intervals. The rest are skipped by the ContainsKey filter.
                var categoryGroups = await _categoryDatabase.GetCategoryGroupsAsync(productivityCategory.Name, cancellationToken).ConfigureAwait(false);
                var categoryActivities = categoryGroups
                    .Where(a => activitiesByCategoryGroupKey.ContainsKey(a.CategoryGroupKey))
                    .SelectMany(a => activitiesByCategoryGroupKey[a.CategoryGroupKey])
                    .Select(a => new Interval<DateTimeOffset>(a.StartTime, a.EndTime));

                // Joining merges overlapping intervals, so time claimed by several groups or
                // timelines is counted once per category. The inner activity keeps the unclipped
                // times while the display times are clamped. For example, a joined interval that
                // begins before fromTime is shown starting at fromTime.
                var groupActivities = categoryActivities
                    .JoinIntervals()
                    .Select(a => new TimelineDetailsActivityViewModel(
                        new ActivityReportActivity
                        {
                            GroupId = (int)productivityCategory.Type,
                            Name = productivityCategory.Name,
                            StartTime = a.Start,
                            EndTime = a.End
                        },
                        a.Start < fromTime ? fromTime : a.Start,
                        a.End > toTime ? toTime : a.End,
                        false))
                    .OrderBy(a => a.StartTime)
                    .ToArray();

                allProductivityActivities.AddRange(groupActivities);
                productivityGroups.Add(new TimelineDetailsGroupViewModel
                {
                    GroupId = ((int)productivityCategory.Type).ToString(),
                    Color = productivityCategory.Color,
                    DisplayName = productivityCategory.Name,
                });
            }

            var result = new TimelineDetailsViewModel
            {
                TimelineKey = timelineKey,
                Groups = productivityGroups.ToArray(),
                Activities = allProductivityActivities.ToArray(),
            };

            // Row assignment only runs when there is at least one activity. It works on a copy
            // ordered by group and start time.
            if (result.Activities.Any()) 
                AssignProductivityRows(result.Activities.OrderBy(a => a.GroupId).ThenBy(a => a.StartTime).ToArray());

            return result;
        }

        /// <summary>
        /// Resolves each key to a timeline in input order. A SecurityException is thrown at the
        /// first timeline the caller may not read, so the whole request fails rather than silently
        /// dropping that timeline.
        /// </summary>
        private async Task<Timeline[]> GetTimelinesForProductivityAsync(string[] timelineKeys, System.Threading.CancellationToken cancellationToken)
        {
            var result = new System.Collections.Generic.List<Timeline>();

            foreach (var timelineKey in timelineKeys)
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken);
                // The environment is fetched only when the timeline has one. It is used solely to
                // supply the device display name for the access check.
                var timelineEnvironment = timeline.EnvironmentId != null ? await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false) : null;
                var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(timelineEnvironment), timeline.EnvironmentId, TimelineAccessType.Read, cancellationToken).ConfigureAwait(false);
                if (!hasAccess)
                    throw new SecurityException("Not allowed.");

                result.Add(timeline);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Each productive activity is compared against every unproductive activity, so the cost
        /// grows with the product of their counts. When any pair intersects, the productive one
        /// gets Row 1; all others keep their existing row. For example, productive from 10 to 12
        /// and unproductive from 11 to 13 intersect, so the productive entry moves to row 1.
        /// </summary>
        private void AssignProductivityRows(TimelineDetailsActivityViewModel[] activities)
        {
            var productiveId = ((int)DefaultCategoryType.Productive).ToString();
            var unproductiveId = ((int)DefaultCategoryType.Unproductive).ToString();
            activities
                .Where(f => f.GroupId == productiveId)
                .Each(activity =>
                {
                    if (activities.Where(c => c.GroupId == unproductiveId)
                        .Any(d => new Interval<long>(d.StartTime, d.EndTime)
                            .Intersects(new Interval<long>(activity.StartTime, activity.EndTime))))
                        activity.Row = 1;
                });
        }

        /// <summary>
        /// The key must contain "productivity" anywhere, ignoring case. Its second
        /// semicolon-separated segment holds comma-separated timeline keys. For example,
        /// "productivity;a,b" gives ["a","b"] and returns true, while null, empty, or a key without
        /// that word returns false with an empty array.
        /// </summary>
        private bool TryGetTimelineKeysFromProductivityTimelineKey(string? timelineKey, out string[] timelineKeys)
        {
            timelineKeys = new string[0];

            if (string.IsNullOrEmpty(timelineKey))
                return false;

            if (!timelineKey.Contains("productivity", System.StringComparison.OrdinalIgnoreCase))
                return false;

            var productivitySplit = timelineKey.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
            // A key with no second segment, such as "productivity" alone, is accepted but yields
            // no timeline keys. Any segments after the second are ignored.
            if (productivitySplit.Count() < 2)
                return true;

            timelineKeys = productivitySplit[1].Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);

            return true;
        }
    }
}
