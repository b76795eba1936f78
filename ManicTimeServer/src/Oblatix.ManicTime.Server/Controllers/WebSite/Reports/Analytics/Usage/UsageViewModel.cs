/*
 * Combines the per-group grid, the chart data and, when requested, the per-date details grid into
 * one usage response, along with overall averages across every group's day entries.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Time;
using System;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage
{
	public class UsageViewModel
	{
		public int? AverageActiveTime { get; set; }
		public int? AverageAwayTime { get; set; }
		public double? AvgInterruptions { get; set; }
		public UsageGridData UsageGridData { get; set; }
		public UsageChartData UsageChartData { get; set; }
		public UsageDetailsGridData UsageDetailsGridData { get; set; }
			
		public static UsageViewModel CreateFromResult(ActiveDaysResult result, bool includeDetails, DayStartShift shiftDayStart, RangeService rangeService, DayOfWeek[]? daysOfWeek)
		{
			var usageGridData = UsageGridData.CreateFromResult(result);

			// Averages divide by the number of day entries across all groups, not by distinct
			// dates, and are null when there are no entries.
			var activeDays = result.Groups.SelectMany(a => a.ActiveDays).ToArray();
			var startEnd = RangeService.GetStartAndEndTime(result);
			// For times, the summed seconds are cast to int before integer division, so 7200.9
			// seconds over 2 entries gives 7200 / 2 = 3600. Interruptions divide as doubles.
			var data = new UsageViewModel
			{
				AvgInterruptions = activeDays.Any() ? activeDays.Sum(a => a.AwayCount) / (double)activeDays.Length : (double?)null,
				AverageAwayTime = activeDays.Any() ? (int)activeDays.Sum(a => a.AwayTotalTime.TotalSeconds) / activeDays.Length : (int?)null,
				AverageActiveTime = activeDays.Any() ? (int)activeDays.Sum(a => a.ActiveTotalTime.TotalSeconds) / activeDays.Length : (int?)null,
				UsageGridData = usageGridData,
				UsageChartData = UsageChartData.CreateFromResult(result, shiftDayStart),
				
				// Details
				UsageDetailsGridData = includeDetails ? UsageDetailsGridData.CreateFromResult(result, rangeService, daysOfWeek) : null,

			};
			return data;
		}
	}	
}
