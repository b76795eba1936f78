/*
 * Turns one active-days result into a per-day breakdown. Each date in the result's range,
 * optionally limited to chosen weekdays, gets a view model with its summed work time, the expected
 * daily time in seconds, and its weekend and work-free flags.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TotalHours;

public class TotalHoursDetailsViewModel
{
    public DateTime Date { get; set; }
    public int? TotalWorkTime { get; set; }
    public int? ExpectedWorkTime { get; set; }
        
    public WorkFreeDayViewModel WorkFreeDay { get; set; }
        
    public bool IsWorkFreeDay => WorkFreeDay != default;
        
    public bool IsWeekend { get; set; }

    public static TotalHoursDetailsViewModel[] CreateFromResult(ActiveDaysResult result, RangeService rangeService, double expectedUserWorkHours, DayOfWeek[] daysOfWeek, ActiveTimeSource activeTimeSource, WorkFreeDay[] workFreeDays)
    {
        // Single() requires exactly one group in the result and throws otherwise.
        var activeDays = result.Groups.Single().ActiveDays;
        var dates = result.FromDate
            .Through(result.ToDate)
            .Where(date =>
            {
                // A null daysOfWeek keeps every date, while an empty array keeps none.
                return daysOfWeek == null || daysOfWeek.Any(c => c == date.DayOfWeek);
            })
            .ToArray();

        var viewModels = dates.Select(date =>
        {
            var viewModel = new TotalHoursDetailsViewModel
            {
                Date = date.StartDateTime(),
                WorkFreeDay = WorkFreeDayViewModel.Create(workFreeDays.FirstOrDefault(e => e.Date.ToDate() == date)),
                IsWeekend = rangeService.IsWeekend(date)
            };

            // Null rather than zero marks a date with no active-day record, so a recorded day with
            // zero time stays distinguishable; several records for one date are added together.
            viewModel.TotalWorkTime = !activeDays.Any(r => r.Day == date)
                ? null
                : activeDays.Where(s => s.Day == date).Sum(t => RangeService.GetTotalWorkTime(t, activeTimeSource));
            // The same expected value goes on every date, weekends and work-free days included;
            // for example 7.5 hours gives 27000 seconds.
            viewModel.ExpectedWorkTime = Convert.ToInt32(TimeSpan.FromHours(expectedUserWorkHours).TotalSeconds);

            return viewModel;
        }).ToArray();

        return viewModels;
    }
}
