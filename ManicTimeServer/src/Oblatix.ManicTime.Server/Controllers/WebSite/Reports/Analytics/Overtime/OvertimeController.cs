/*
 * Serves the overtime analytics screen through two authorized GET endpoints under
 * ui-api/analytics/overtime. Both endpoints parse the requested range, pull the end back to
 * yesterday when the range reaches today, and build a timeline filter for the ViewTimelines
 * operation from the team and user selection. They then run the group day work summary report. Get
 * shapes that result into an overview, while Details also loads the range service and work-free
 * days to build one row per calendar date.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime
{
    [Route("ui-api/analytics/overtime")]
    public class OvertimeController : Controller
    {
        private readonly RangeServiceProvider _rangeServiceProvider;
        private readonly WorkFreeDaysService _workFreeDaysService;
        private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
        private readonly Shared.ControllerTimelineFilterFactory _controllerTimelineFilterFactory;

        public OvertimeController(RangeServiceProvider rangeServiceProvider, WorkFreeDaysService workFreeDaysService, GroupDayWorkSummaryReport groupDayWorkSummaryReport, Shared.ControllerTimelineFilterFactory controllerTimelineFilterFactory)
        {
            _rangeServiceProvider = rangeServiceProvider;
            _workFreeDaysService = workFreeDaysService;
            _groupDayWorkSummaryReport = groupDayWorkSummaryReport;
            _controllerTimelineFilterFactory = controllerTimelineFilterFactory;
        }

        [Authorize]
        [HttpGet("")]
        public async Task<object> Get(string from, string to, int? teamId, string[] userIds, int groupBy, string daysOfWeek, CancellationToken cancellationToken)
        {
            var fromDate = from.ToDate();
            // When the range starts before today and today lies on or before the requested end,
            // the end becomes yesterday so the unfinished current day is left out; for example,
            // from ten days ago to tomorrow queries ten days ago through yesterday. A range
            // starting today or later is left unchanged.
            var toDate = fromDate < Date.Today && Date.Today <= to.ToDate() ? DateTime.Today.AddDays(-1).ToDate() : to.ToDate();

            // The filter is built from the team and user selection for the ViewTimelines
            // operation, so it decides which users' data the report may read.
            var filter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken);

            // The groupBy integer is cast to GroupByUnit as is, and a null result from
            // ParseDaysOfWeek is passed as null rather than an empty set.
            var result = await _groupDayWorkSummaryReport.GetAsync(new GroupDayWorkSummaryQuery(
                    fromDate.ToDateOnly(),
                    toDate.ToDateOnly(),
                    filter,
                    (GroupByUnit)groupBy,
                    AnalyticsService.ParseDaysOfWeek(daysOfWeek)?.ToHashSet()),
                cancellationToken);

            return OvertimeViewModel.CreateFromResult(result);
        }

        [Authorize]
        [HttpGet("details")]
        public async Task<object> Details(string from, string to,
            int? teamId, string[] userIds, int groupBy, string daysOfWeek, CancellationToken cancellationToken)
        {
            Date fromDate = from.ToDate();
            // Same end-date rule as Get, so both endpoints report over the same span for the same
            // request.
            Date toDate = fromDate < Date.Today && Date.Today <= to.ToDate() ? DateTime.Today.AddDays(-1).ToDate() : to.ToDate();

            var parsedDaysOfWeek = AnalyticsService.ParseDaysOfWeek(daysOfWeek);

            // The range service and work-free days are only needed here, to mark weekend and
            // work-free days on each detail row.
            var rangeService = await _rangeServiceProvider.CreateAsync(cancellationToken);
            var workFreeDays = await _workFreeDaysService.GetAsync(cancellationToken);

            var filter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken);

            var result = await _groupDayWorkSummaryReport.GetAsync(new GroupDayWorkSummaryQuery(
                    fromDate.ToDateOnly(),
                    toDate.ToDateOnly(),
                    filter,
                    (GroupByUnit)groupBy,
                    AnalyticsService.ParseDaysOfWeek(daysOfWeek)?.ToHashSet()),
                cancellationToken);

            // The clamped dates are passed along so the generated rows stop at the same end date
            // the report was queried with.
            return OvertimeDetailsViewModel.CreateFromResult(rangeService, parsedDaysOfWeek, workFreeDays, result, fromDate, toDate);
        }
    }
}
