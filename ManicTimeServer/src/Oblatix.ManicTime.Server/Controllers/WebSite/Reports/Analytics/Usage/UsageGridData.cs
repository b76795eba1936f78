/*
 * Turns each report group into one summary row with total active and away seconds, the
 * interruption count and the day count.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;
using System;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage
{
	public class UsageGridData
	{
		public UsageGridDataItem[] Items { get; set; }

		public static UsageGridData CreateFromResult(ActiveDaysResult result)
		{
			var items = result.Groups.Select<ActiveDaysGroupViewModel, UsageGridDataItem>(a =>
			{
				// Each day's seconds are rounded by Convert.ToInt32 before summing, so 10.6 and
				// 20.4 become 11 and 20. A group with no days gets null totals and a day count of
				// zero.
				var totalActiveSeconds = a.ActiveDays.Any() ? (int?)a.ActiveDays.Sum(i => Convert.ToInt32(i.ActiveTotalTime.TotalSeconds)) : null;
				var totalAwaySeconds = a.ActiveDays.Any() ? (int?)a.ActiveDays.Sum(t => Convert.ToInt32(t.AwayTotalTime.TotalSeconds)) : null;
				var activeDayCount = a.ActiveDays.Count();
				var interruptions = a.ActiveDays.Any() ? (int?)a.ActiveDays.Sum(y => y.AwayCount) : null;
				
				return new UsageGridDataItem(a.GroupId, a.GroupName, totalActiveSeconds, totalAwaySeconds, interruptions, activeDayCount);
			}).ToArray();

			var data = new UsageGridData { Items = items };
			return data;
		}
	}
}
