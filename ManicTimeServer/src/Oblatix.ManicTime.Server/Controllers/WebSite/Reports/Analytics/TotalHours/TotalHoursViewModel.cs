/*
 * Builds one summary row per group of an active-days result, totalling each group's work time and
 * active user-days. Every row that has activity shares a single expected-time figure, which is
 * computed once for the whole range.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TotalHours
{
    public class TotalHoursViewModel
    {
        public string GroupId { get; set; }
        public string GroupName { get; set; }
        public int? TotalWorkTime { get; set; }
        public int? TotalWorkDays { get; set; }
        public int? ExpectedWorkTime { get; set; }

        public static TotalHoursViewModel[] CreateFromResult(
            ActiveDaysResult result,
            RangeService rangeService,
            double expectedUserWorkHours,
            DayOfWeek[] daysOfWeek,
            ActiveTimeSource activeTimeSource
            )
        {
            // Counts the dates that pass the weekday filter and are work days, then multiplies by
            // the daily expected seconds; for example 5 such days at 8 hours give 5 × 28800 =
            // 144000.
            var expectedWorkTime =
                result.FromDate.Through(result.ToDate)
                    .Where(date =>
                    {
                        return daysOfWeek == null || daysOfWeek.Any(c => c == date.DayOfWeek);
                    }).Where(rangeService.IsWorkDay).Count() * Convert.ToInt32(TimeSpan.FromHours(expectedUserWorkHours).TotalSeconds);
            var viewModels = result.Groups.Select(a =>
                {
                    var viewModel = new TotalHoursViewModel { GroupId = a.GroupId, GroupName = a.GroupName };
                    // A group with no active days keeps null totals, ExpectedWorkTime included,
                    // rather than zeros.
                    if (!a.ActiveDays.Any()) return viewModel;
                
                    viewModel.TotalWorkTime = a.ActiveDays.Sum(d => RangeService.GetTotalWorkTime(d, activeTimeSource));
                    // Adds up the active users of each day, so two users active on three days
                    // count as 6.
                    viewModel.TotalWorkDays = a.ActiveDays.Sum(e => e.NoOfActiveUsers);
                    viewModel.ExpectedWorkTime = expectedWorkTime;

                    return viewModel;
                })
                .ToArray();

            return viewModels;
        }
    }
}
