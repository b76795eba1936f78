/*
 * Builds the timesheet analytics report and manages each user's saved timesheet definitions. Get
 * parses the query-string options into a TotalsColumnGenerator and a TimeSheetTreeBuilder, streams
 * every activity of each timeline in the report query through an optional filter into the builder,
 * applies rounding, and hands the finished tree to TimeSheetToText for a row-of-cells result. The
 * saved-timesheet endpoints read, save and delete records in ITimesheetDatabase, always scoped to
 * the requesting user's id from RequestStore. GetElapsedSecondsForDate supplies the builder with a
 * callback that measures how many seconds of an activity fall on a given date and hour window.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.CommonQueries;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.TimeSheet;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timesheets;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using TagNode = Oblatix.ManicTime.Shared.TimeSheet.TagNode;
using TotalType = Oblatix.ManicTime.Shared.TimeSheet.TotalType;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet
{
    /// <summary>
    /// The route prefix is shared by all four endpoints; each action adds its own suffix, and Get
    /// uses the empty suffix.
    /// </summary>
    [Route("ui-api/analytics/timesheet")]
    public class TimesheetController : Controller
    {
        private readonly TimeSheetActivityReader _timeSheetActivityReader;
        private readonly MTGrammarWrapper _queryParser;
        private readonly ITimesheetDatabase _timesheetDatabase;
        private readonly AnalyticsService _analyticsService;
        private readonly RequestStore _requestStore;
        private readonly IAuthorizer _authorizer;
        private readonly IUserDatabase _userDatabase;
        private readonly ITimelineService _timelineService;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ILogger<TimesheetController> _logger;

        public TimesheetController(
            TimeSheetActivityReader timeSheetActivityReader,
            MTGrammarWrapper queryParser,
            ITimesheetDatabase timesheetDatabase,
            AnalyticsService analyticsService, 
            RequestStore requestStore,
            IAuthorizer authorizer,
            IUserDatabase userDatabase, 
            ITimelineService timelineService,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            GlobalAppSettings globalAppSettings,
            ILogger<TimesheetController> logger)
        {
            _timeSheetActivityReader = timeSheetActivityReader;
            _queryParser = queryParser;
            _timesheetDatabase = timesheetDatabase;
            _analyticsService = analyticsService;
            _requestStore = requestStore;
            _authorizer = authorizer;
            _userDatabase = userDatabase;
            _timelineService = timelineService;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _globalAppSettings = globalAppSettings;
            _logger = logger;
        }

        /// <summary>
        /// The type parameter is accepted but not read by this method.
        /// </summary>
        [Authorize]
        [HttpGet][Route("")]
        public async Task<object> Get(
            int type, 
            string from, 
            string to,
            int? teamId,
            string[] userIds, 
            int totalBy, 
            string groupBy, 
            bool includeNotes,
            bool enableRounding,
            bool neverRoundToZero,
            double roundAccuracyInSeconds,
            int roundType,
            string filter,
            string daysOfWeek,
            string hoursOfDay,
            bool onlyBillable,
            CancellationToken cancellationToken)
        {
            // The day-start shift read here is used for activity enumeration, for the tree builder
            // and for the hour-window callback.
            var settingsSnapshot = _globalAppSettings.GetSnapshot(null, false);
            var dayStartShift = settingsSnapshot.GetDayStartShift();
            // An empty or null from or to falls back to today, so omitting both reports a single
            // day.
            var fromDate = string.IsNullOrEmpty(from) ? Date.Today : from.ToDate();
            var toDate = string.IsNullOrEmpty(to) ? Date.Today : to.ToDate();
            var totalByColumn = (TotalType)totalBy;
            var roundingType = (RoundingOption)roundType;
            // groupBy must be a comma-separated list of integer column types; a null value or a
            // non-numeric entry throws before any data is read.
            var groupingColumns = groupBy.Split(',').Select(int.Parse).Cast<ColumnType>().ToArray();
            // The inner join keeps the requested grouping order and drops any column type that has
            // no entry in ColumnOptions.Columns.
            var columnOptions = groupingColumns.Join(ColumnOptions.Columns, a => a, a => a.ColumnType, (a, c) => c).ToArray();

            // The totals generator spans whole days from the start of fromDate to the start of
            // toDate, and the same instance is later asked for the totals header names.
            var totalsColumnGenerator = new TotalsColumnGenerator(settingsSnapshot.GetGeneralFirstDayOfWeek(),
                totalByColumn, fromDate.StartDateTime(), toDate.StartDateTime(), AnalyticsService.ParseDaysOfWeek(daysOfWeek));
            var treeBuilder = new TimeSheetTreeBuilder(columnOptions, includeNotes, totalsColumnGenerator, dayStartShift,
                GetElapsedSecondsForDate(AnalyticsService.ParseHoursOfDayRange(hoursOfDay), dayStartShift));
            var commonReportQuery = await _analyticsService.CreateReportQueryAsync(ReportGroupType.TimeSheet, teamId, userIds, cancellationToken, false);
            // With no filter the matcher stays null and every enumerated activity is added to the
            // tree.
            var matcher = string.IsNullOrEmpty(filter) ? null : new QueryToActivityMatcher(_queryParser, filter);

            foreach (var commonTimeline in commonReportQuery.Timelines)
            {
                _logger.LogDebug("Getting timeline data for timeline '{timelineKey}'", commonTimeline.TimelineKey);

                // Single throws unless the lookup returns exactly one user for the timeline owner.
                var userInfo = (await _userDatabase.GetUsersAsync(cancellationToken, commonTimeline.Owner.UserId)).Single();
                var timeline = await _timelineService.GetTimelineAsync(commonTimeline.TimelineKey, cancellationToken);
                var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);

                var activityCount = 0;
                var matchCount = 0;
                // Activities are read from the start of fromDate to the end of toDate, so the last
                // day is fully included.
                await _timeSheetActivityReader.EnumerateActivitiesAsync(userInfo, timeline, timelineEnvironment, fromDate.StartDateTime(), toDate.EndDateTime(),
                    onlyBillable, dayStartShift, a =>
                    {
                        activityCount++;

                        // The second argument passed to IsSatisfiedBy is true; activityCount
                        // counts every activity, while matchCount counts only those that reach the
                        // builder.
                        if (matcher != null && !matcher.IsSatisfiedBy(a, true))
                            return;

                        matchCount++;
                        treeBuilder.AddActivity(a);
                    }, cancellationToken);

                _logger.LogDebug("Enumerated {activityCount} activities and matched {matchCount} activities for timeline '{timelineKey}'",
                    activityCount, matchCount, commonTimeline.TimelineKey);
            }

            // Rounding runs only after all timelines have been added, so the rounded totals cover
            // the complete tree; roundAccuracyInSeconds is truncated to whole seconds, so 90.9
            // becomes 90.
            treeBuilder.UpdateRoundedTotals(new TimeSheetRounding(enableRounding, 
                (int)roundAccuracyInSeconds, roundingType, neverRoundToZero));

            var treeNodes = treeBuilder.GetTreeList();
            // When nothing was added the response is null instead of a table with only a header
            // row.
            if (treeNodes.Any())
                return TimeSheetToText.GetText(treeNodes, treeBuilder.GetColumnNames(), totalsColumnGenerator.GetTotalsHeaderNames(), 
                    totalByColumn != TotalType.None, includeNotes);

            return null;
        }

        [Authorize]
        [HttpGet]
        [Route("getSavedTimesheets")]
        public async Task<Oblatix.ManicTime.Shared.Timesheets.Timesheet[]> GetSavedTimesheets(CancellationToken cancellationToken)
        {
            return await _timesheetDatabase.GetAllByOwnerIdAsync(_requestStore.User.UserId, cancellationToken);
        }

        [Authorize]
        [HttpPost]
        [Route("saveTimesheet")]
        public async Task<Oblatix.ManicTime.Shared.Timesheets.Timesheet> SaveTimesheet([FromBody] Oblatix.ManicTime.Shared.Timesheets.Timesheet timesheet)
        {
            // When the authorizer grants ModifyNotAllowed the caller gets null and nothing is
            // stored.
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
                return null;

            // The owner id is always overwritten with the requesting user's id before saving,
            // whatever the body contained.
            return await _timesheetDatabase.SaveAsync(timesheet.WithOwnerId(_requestStore.User.UserId), CancellationToken.None);
        }

        [Authorize]
        [HttpPost]
        [Route("deleteTimesheet")]
        public async Task DeleteTimesheet(int timesheetId)
        {
            if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None))
                return;

            // The delete only goes ahead when the id is among the caller's own timesheets; an
            // unknown id or another user's id returns silently.
            if ((await _timesheetDatabase.GetAllByOwnerIdAsync(_requestStore.User.UserId, CancellationToken.None)).All(a => a.Id != timesheetId))
                return;

            await _timesheetDatabase.DeleteAsync(timesheetId, CancellationToken.None);
        }

        /// <summary>
        /// With a null hoursOfDay the callback returns the activity's whole duration for the date;
        /// otherwise hoursOfDay[0] and hoursOfDay[1] bound a window that is moved back by the
        /// shift's Hours, then the activity is clipped to it. Example with no shift and hours 11 to
        /// 17: an activity from 10:00 to 12:00 is clipped to 11:00 to 12:00, so GetDateDuration
        /// receives that one-hour span, giving 3600 when it reports the full hour.
        /// </summary>
        private Func<TimeSheetActivity, DateTime, int> GetElapsedSecondsForDate(int[] hoursOfDay, DayStartShift dayStartShift)
        {
            int fromHour = 0;
            int toHour = 0;
            if(hoursOfDay != null)
            {
                fromHour = hoursOfDay[0] - dayStartShift.Hours;
                toHour = hoursOfDay[1] - dayStartShift.Hours;
            }

            return (activity, dateTime) =>
            {
                // Activity times are moved back by the day-start shift so they line up with the
                // date passed in, which is a day start.
                var activityStart = activity.StartTime.Subtract(dayStartShift);
                var activityEnd = activity.EndTime.Subtract(dayStartShift);

                if (hoursOfDay == null)
                {
                    return Convert.ToInt32((SharedDateTimeHelper.GetDateDuration(dateTime, activityStart.DateTime, activityEnd.DateTime)).TotalSeconds);
                }

                var dateFromHour = dateTime.AddHours(fromHour);
                var dateToHour = dateTime.AddHours(toHour);
                // An activity that ends at or before the window start, or starts at or after its
                // end, contributes zero seconds.
                if (activityStart.DateTime >= dateToHour || activityEnd.DateTime <= dateFromHour)
                {
                    return 0;
                }

                var startTime = dateFromHour > activityStart.DateTime ? dateFromHour : activityStart.DateTime;
                var endTime = dateToHour < activityEnd.DateTime ? dateToHour : activityEnd.DateTime;
                return Convert.ToInt32((SharedDateTimeHelper.GetDateDuration(dateTime, startTime, endTime)).TotalSeconds);
            };
        }
    }
}
