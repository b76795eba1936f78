/*
 * Answers an authorized GET for one day's team analytics. By default the day is today. It awaits
 * several sources in turn, each with the request's cancellation token: last active time per
 * person, the global and per-user work-time settings, the users, and work summaries from the
 * earlier of week or month start up to that day. It then hands all of them, with the current
 * stopwatch states, to TodayAllViewModel.CreateFromResult. The teamId and userIds arguments narrow
 * both the analytics report query and the timeline filter on the summaries.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientStates;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today
{
    [Route("ui-api/analytics/todayAll")]
    public class TodayAllController : Controller
    {
        private readonly AnalyticsService _analyticsService;
        private readonly LastActiveTimeReport _lastActiveTimeReport;
        private readonly ClientStateContainer _clientStateContainer;
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
        private readonly DayWorkSummaryReader _dayWorkSummaryReader;
        private readonly IUserDatabase _userDatabase;

        public TodayAllController(
            AnalyticsService analyticsService,
            LastActiveTimeReport lastActiveTimeReport,
            ClientStateContainer clientStateContainer,
            RangeServiceProvider rangeServiceProvider,
            GlobalAppSettings globalAppSettings,
            ControllerTimelineFilterFactory controllerTimelineFilterFactory,
            DayWorkSummaryReader dayWorkSummaryReader,
            IUserDatabase userDatabase)
        {
            _analyticsService = analyticsService;
            _lastActiveTimeReport = lastActiveTimeReport;
            _clientStateContainer = clientStateContainer;
            _rangeServiceProvider = rangeServiceProvider;
            _globalAppSettings = globalAppSettings;
            _controllerTimelineFilterFactory = controllerTimelineFilterFactory;
            _dayWorkSummaryReader = dayWorkSummaryReader;
            _userDatabase = userDatabase;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public async Task<object> Get(
            int? teamId,
            string[] userIds,
            string dayDate,
            CancellationToken cancellationToken)
        {
            // A missing or empty dayDate falls back to today. Otherwise the string is parsed with
            // ToDate, and every range below is anchored on that day.
            var date = String.IsNullOrEmpty(dayDate) ? Date.Today : dayDate.ToDate();
            var settingsSnapshot = _globalAppSettings.GetSnapshot();
            var firstDayOfWeek = settingsSnapshot.GetGeneralFirstDayOfWeek();
            var weekStartDate = date.WeekStartDate(firstDayOfWeek);
            var monthStartDate = date.MonthStartDate();
            // Summaries start at the earlier of week start and month start, so one read covers
            // both the week-to-date and the month-to-date ranges. For example, on the 2nd of a
            // month whose week began on the previous month's 29th, reading starts on the 29th; on
            // the 20th it starts on the 1st.
            var startDate = (weekStartDate < monthStartDate) ? weekStartDate : monthStartDate;

            var groupTypes = _analyticsService.GetActiveTimeReportGroupTypes();

            // One report query, built from the group types and the team/user selection, is reused
            // to make the last-active-time query grouped per person.
            var reportQuery = await _analyticsService
                .CreateReportQueryAsync(groupTypes, teamId, userIds, cancellationToken);

            var lastActiveTimeGroups = await _lastActiveTimeReport.GetAsync(
                _analyticsService.CreateGetLastActiveTimeQuery(GroupByUnit.Person, reportQuery),
                cancellationToken);

            var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken);

            // The per-user expectations and the global work-time values are all read from the same
            // settings snapshot, so one response never mixes settings taken at different moments.
            var customWorkTimeExpectedPresenceSecondsByUser =
                CustomWorkTimeSettingsHelper.GetExpectedPresenceByUser(settingsSnapshot);
            var customWorkTimeExpectedWorkHoursByUser = CustomWorkTimeSettingsHelper.GetExpectedWorkHoursByUser(settingsSnapshot);
            var workTimeSettings = settingsSnapshot.GetWorkTimeRequiredPresence();

            var usersQuery = await _userDatabase.GetAllUsersAsync(cancellationToken)
                .ConfigureAwait(false);
            // Users are keyed by UserId so summary keys can be mapped to user objects below.
            // ToDictionary throws if two users share an id.
            var users = usersQuery.ToDictionary(a => a.UserId);

            // The with expression copies the per-user query for startDate..date and replaces only
            // its Filter. That filter is built for Operation.ViewTimelines from teamId and
            // userIds.
            var workSummaryQuery = DayWorkSummaryQuery.GroupByUser(
                startDate.ToDateOnly(),
                date.ToDateOnly(),
                true) with
            {
                Filter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(
                    Operation.ViewTimelines,
                    teamId,
                    userIds,
                    cancellationToken)
            };

            var summariesByUserWithKeys = await _dayWorkSummaryReader.GetAsync(
                workSummaryQuery,
                cancellationToken);

            // Every summary key must be a UserId present in users; an unknown key makes the
            // indexer throw KeyNotFoundException.
            var summariesByUser = summariesByUserWithKeys.ToDictionary(a => users[a.Key], a => a.Value);
            
            // Only client states that have a non-null stopwatch are passed. The required work
            // start time of day is passed as seconds, after the configured day start shift has
            // been applied.
            return TodayAllViewModel.CreateFromResult(
                date,
                weekStartDate,
                monthStartDate,
                lastActiveTimeGroups,
                workTimeSettings.Enabled,
                workTimeSettings.StartTimeOfDay.StartTimeSpanToSecondsWithDayStartShift(
                    settingsSnapshot.GetDayStartShift()),
                settingsSnapshot.GetWorkTimeExpectedWorkHours().Hours,
                _clientStateContainer.GetAll().Where(a => a.StopwatchState != null).ToArray(),
                rangeService,
                customWorkTimeExpectedPresenceSecondsByUser,
                customWorkTimeExpectedWorkHoursByUser,
                summariesByUser);
        }
    }
}
