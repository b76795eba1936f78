/*
 * Turns a single-group day work summary into one row per date, carrying weekend and work-free
 * flags plus work, expected work, overtime and average active start and end times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Overtime
{
    public class OvertimeDetailsViewModel
    {
        public DateTime Date { get; set; }
        public WorkFreeDayViewModel WorkFreeDay { get; set; }
        public bool IsWorkFreeDay => WorkFreeDay != null;
        public bool IsWeekend { get; set; }
        public int? StartTime { get; set; }
        public int? EndTime { get; set; }
        public int? WorkTime { get; set; }
        public int? ExpectedWorkTime { get; set; }
        public int? Overtime { get; set; }


        public static OvertimeDetailsViewModel[] CreateFromResult(RangeService rangeService, DayOfWeek[] daysOfWeek, WorkFreeDay[] workFreeDays,
            Dictionary<DayWorkSummaryGroup, Dictionary<System.DateOnly, GroupDayWorkSummary[]>> dayWorkSummaryMapWithUsernames, Date fromDate, Date toDate)
        {
            // Single throws unless the map holds exactly one group. Only dates where some summary
            // has work or expected work above zero are kept.
            var summaryWorkAndActiveDays = dayWorkSummaryMapWithUsernames.Single().Value.Where(a => a.Value.Any(c => c.WorkTime > TimeSpanSeconds.Zero || c.ExpectedWorkTime > TimeSpanSeconds.Zero)).ToArray();

            // When daysOfWeek is null every date is kept; otherwise only dates whose weekday is
            // listed.
            return fromDate.Through(toDate).Where(a => daysOfWeek == null || daysOfWeek.Any(c => c == a.DayOfWeek)).Select(date =>
            {
                var viewModel = new OvertimeDetailsViewModel
                {
                    Date = date.StartDateTime(),
                    WorkFreeDay = WorkFreeDayViewModel.Create(workFreeDays.FirstOrDefault(x => x.Date == date.ToDateOnly())),
                    IsWeekend = rangeService.IsWeekend(date)
                };

                // Dictionary keys are unique, so this matches at most one entry. With no match,
                // the work and time fields stay null.
                var activeDays = summaryWorkAndActiveDays.Where(day => day.Key == date.ToDateOnly()).ToArray();

                if (activeDays.Any())
                {
                    viewModel.WorkTime = activeDays.Sum(day => (int)(long)day.Value.Sum(c => c.WorkTime));
                    viewModel.ExpectedWorkTime = activeDays.Sum(day => (int)(long)day.Value.Sum(c => c.ExpectedWorkTime));
                    // For example, work of 30000 and expected work of 28800 give an overtime of
                    // 1200, and a negative value means undertime.
                    viewModel.Overtime = viewModel.WorkTime - viewModel.ExpectedWorkTime;

                    // Summaries without ActiveStart are ignored by the nullable Average, so the
                    // result is null only when none of them has one.
                    var averageActiveStartTime = activeDays.Average(day => (TimeSpanSeconds?)day.Value.Average(summary => summary.ActiveStart?.ToTimeSpanSeconds()));
                    viewModel.StartTime = (int?)averageActiveStartTime?.TotalSeconds;

                    var averageActiveEndTime = activeDays.Average(day => (TimeSpanSeconds?)day.Value.Average(summary => summary.ActiveEnd?.ToTimeSpanSeconds()));
                    viewModel.EndTime = (int?)averageActiveEndTime?.TotalSeconds;
                }

                return viewModel;
            }).ToArray();
        }
    }
}
