/*
 * Builds one grid row per calendar date in the report range, optionally limited to chosen
 * weekdays, and pairs each date with its active-day entry if there is one.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using Oblatix.ManicTime.Shared;
using System;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage
{
	public class UsageDetailsGridData
	{
		public UsageDetailsGridDataItem[] Items { get; set; }

		public static UsageDetailsGridData CreateFromResult(ActiveDaysResult result, RangeService rangeService, DayOfWeek[]? daysOfWeek)
		{
			var allDays = result.FromDate.Through(result.ToDate);
			if (daysOfWeek != null)
			{
				allDays = allDays.Where(a => daysOfWeek.Contains(a.DayOfWeek));
			}
			var activeDays = result.Groups.SelectMany(a => a.ActiveDays).ToArray();
			var items = allDays.Select(date =>
			{
				// Matches across all groups, and SingleOrDefault throws if two groups hold an
				// entry for the same date. Dates with no entry get null Active, Away, PercentAway
				// and Interruptions but still get the work-free and weekend flags.
				var dao = activeDays.SingleOrDefault(@do => @do.Day.Equals(date));

				var active = (int?)dao?.ActiveTotalTime.TotalSeconds;
				var away = (int?)dao?.AwayTotalTime.TotalSeconds;
				var count = (int?)dao?.AwayCount;
				var item = new UsageDetailsGridDataItem
				{
					Date = date.StartDateTime(),
					Active = active,
					Away = away,
					IsWorkFreeDay = rangeService.IsWorkFreeDay(date),
					IsWeekend = rangeService.IsWeekend(date),
					PercentAway = dao == null ? null : (double?)(away!.Value) / (active!.Value + away.Value) * 100,
					Interruptions = count,
				};
				return item;
			}).ToArray();

			var data = new UsageDetailsGridData { Items = items };
			return data;
		}
	}
}
