/*
 * Serves the usage-details drill-down of the analytics reports. Two GET endpoints each build three
 * inputs: a set of report timelines, a set of schema names and a set of group key hashes. One
 * builds them from a group type plus comma-separated group keys, the other from a server folder's
 * category groups. Both pass them to GetDetailsAsync. It reads the activities in the date range,
 * keeps those matching the hashes and the day-of-week and hour-of-day filters, pages them, and
 * returns them grouped by calendar day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.Usage;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage
{
    [Route("ui-api/analytics/usageDetails")]
    public partial class UsageDetailsController : Controller
    {
        private readonly AnalyticsService _analyticsService;
        private readonly IActivityReader _activityReader;
        private readonly ICategoryDatabase _categoryDatabase;
        private readonly ITimelineService _timelineService;
        private readonly GlobalAppSettings _globalAppSettings;

        public UsageDetailsController(
            AnalyticsService analyticsService,
            IActivityReader activityReader,
            ICategoryDatabase categoryDatabase,
            ITimelineService timelineService,
            GlobalAppSettings globalAppSettings)
        {
            _analyticsService = analyticsService;
            _activityReader = activityReader;
            _categoryDatabase = categoryDatabase;
            _timelineService = timelineService;
            _globalAppSettings = globalAppSettings;
        }

        [Authorize]
        [HttpGet]
        [Route("getDetails")]
        public async Task<DetailsByDay[]> GetDetails(
            int type, 
            string /*url encoded group keys separated by comma*/ groupKeys, 
            string from, 
            string to, 
            int? teamId, 
            string[] userIds, 
            int groupByUnit, 
            int page, 
            int pageSize,
            string /*Days of week to filter*/ daysOfWeek,
            string hoursOfDay)
        {
            // The int type is cast to ReportGroupType, and its schema name becomes the only schema
            // whose timelines GetDetailsAsync will read.
            var query = await _analyticsService.CreateReportQueryAsync((ReportGroupType)type, teamId, userIds, default, false);
            var schemaName = ReportGroupTypeMap.GetSchemaName(query.GroupType.Value);
            // Each comma-separated key is URL-decoded and then hashed, because GetDetailsAsync
            // matches activities by hashing their group keys the same way.
            var groupKeyHashes = groupKeys.Split(',').Select(QueryStringHelper.UrlDecode).Select(ReportHelper.CreateKeyHash).ToArray();

            // An ArgumentException raised while building or reading the details, such as
            // ToDictionary meeting two timelines with the same publish key, is logged and the
            // endpoint returns null.
            try
            {
                return await GetDetailsAsync(query.Timelines.ToDictionary(a => a.TimelinePublishKey), new []{schemaName}, groupKeyHashes, from, to, page, pageSize, daysOfWeek, hoursOfDay, default);
            }
            catch (ArgumentException e)
            {
                ApplicationLog.WriteError(e);
                return null;
            }
        }

        [Authorize]
        [HttpGet]
        [Route("getServerFolderDetails")]
        public async Task<DetailsByDay[]> GetServerFolderDetails(string serverFolderName, string from, string to, int? teamId, string[] userIds, int groupByUnit, int page, int pageSize, string daysOfWeek, string hoursOfDay)
        {
            // The folder's groups can span several group types, so their timelines are gathered
            // per type below.
            var groups = await _categoryDatabase.GetCategoryGroupsAsync(QueryStringHelper.UrlDecode(serverFolderName), default);
            var groupTypes = groups.Select(a => a.GroupType).Distinct();

            var timelines = new Dictionary<string, CommonReportTimeline>();
            // Runs one report query per distinct group type and merges the timelines by publish
            // key. The first timeline seen for a key is kept, so overlapping queries add no
            // duplicates.
            foreach (var groupType in groupTypes)
            {
                var query = await _analyticsService.CreateReportQueryAsync(groupType, teamId, userIds, default, false);
                query.Timelines.Each(a => { if (!timelines.ContainsKey(a.TimelinePublishKey)) timelines.Add(a.TimelinePublishKey, a); });
            }

            try
            {
                // Schema names and key hashes are passed as two separate lists. An activity
                // matches if its timeline type is any listed type and its key hash is any listed
                // hash, not as matched pairs.
                return await GetDetailsAsync(timelines, groups.Select(a => a.CategoryGroupKey.TimelineType).ToArray(), groups.Select(a => a.CategoryGroupKey.GroupKeyHash).ToArray(), from, to, page, pageSize, daysOfWeek, hoursOfDay, default);
            }
            catch (ArgumentException e)
            {
                ApplicationLog.WriteError(e);
                return null;
            }
        }

        /// <summary>
        /// An empty groupKeyHashes returns an empty array without reading any activity.
        /// </summary>
        private async Task<DetailsByDay[]> GetDetailsAsync(Dictionary<string, CommonReportTimeline> commonTimelines, string[] schemaNames, string[] groupKeyHashes, string from, string to, int page, int pageSize, string daysOfWeek, string hoursOfDay, CancellationToken cancellationToken)
        {
            var dateFrom = from.ToDate();
            var dateTo = to.ToDate();

            var query = new UsageSingleGetDetailsQuery(AnalyticsService.ParseDaysOfWeek(daysOfWeek), AnalyticsService.ParseHoursOfDay(hoursOfDay));

            // Keeps only timelines that belong to the report query and whose schema type is one of
            // the requested schemas.
            var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken))
                .Where(a => commonTimelines.Keys.Contains(a.PublishKey))
                .Where(a => schemaNames.Contains(a.Schema.Type.Name))
                .ToArray();

            // The day-start shift from the global settings offsets both ends of the read range, so
            // report days begin at the shifted hour rather than at midnight.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // paging
            var pageFrom = page * pageSize;
            // Page is zero-based, so page 2 with pageSize 50 gives pageFrom 100 and pageTo 150,
            // and Take gets 50. Paging counts activities after the key match, not days.
            var pageTo = pageFrom + pageSize;

            var activities = Array.Empty<ActivityReportActivity>();

            if (groupKeyHashes.Length > 0)
            {
                // This filter runs inside the reader. It drops activities without a group and
                // those outside the requested weekdays, which are judged with the day-start shift,
                // or outside the requested hours.
                var options = GetActivitiesOptions.Default with
                {
                    Filter = a => a.GroupId != null && IsWithinDayOfWeek(a, query, dayStartShift) && IsWithinHourOfDay(a, query),
                };

                // The range runs from the start of dateFrom to the end of dateTo, each offset by
                // the shift. With a 4-hour shift, a one-day request covers 04:00 that day to the
                // end of the next day's 04:00 hour.
                var reportToCorrectServerTimeQuery = new GetActivitiesQuery.General(timelines.Select(a => a.TimelineKey).ToArray(), dateFrom.StartDateTime().Add(dayStartShift), dateTo.EndDateTime().Add(dayStartShift));

                activities = await _activityReader.GetAsync(reportToCorrectServerTimeQuery, options, cancellationToken)
                    .Where(a => groupKeyHashes.Contains(ReportHelper.CreateKeyHash(a.Group.Key)))
                    .Skip(pageFrom)
                    .Take(pageTo - pageFrom)
                    .ToArrayAsync(cancellationToken)
                    .ConfigureAwait(false);
            }

            // Rows are grouped by the date of their start in client time, so an activity crossing
            // midnight stays on its start day. Rows are sorted by start within each day, and days
            // by date. A schema without a mapping falls back to Application.
            var result = activities
                .Select(a => new
                {
                    Timeline = new DetailRow
                    {
                        DisplayName = commonTimelines[a.TimelinePublishKey].Owner.DisplayName,
                        ClientName = commonTimelines[a.TimelinePublishKey].DeviceName,
                        Group = a.Group.Name,
                        GroupKey = a.Group.Key,
                        GroupType = ReportGroupTypeMap.GetReportGroupType(commonTimelines[a.TimelinePublishKey].SchemaName) ?? ReportGroupType.Application,
                        Title = a.Name,
                        Start = a.StartTime.DateTime, // Note: DateTime is in client's time
                        End = a.EndTime.DateTime // Note: DateTime is in client's time
                    },
                })
                .GroupBy(a => a.Timeline.Start.Date)
                .Select(a => new DetailsByDay
                {
                    Date = a.Key,
                    DetailRows = a.Select(b => b.Timeline).OrderBy(a => a.Start).ToArray()
                })
                .OrderBy(a => a.Date);

            return result.ToArray();
        }
    }
}
