/*
 * Reads one timeline's activities for a time range and streams them to a caller as time-sheet
 * rows. The whole result is loaded into an array first, then each activity is checked against
 * cancellation. Activities without a tag group list are skipped. When onlyBillable is set,
 * activities without the billable label are also skipped. The rest are turned into
 * TimeSheetActivity values. Each value is split by day using the day-start shift, and every piece
 * goes to the callback.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.TimeSheet;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Labels;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Timelines;
#nullable disable

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TimeSheet
{
    public class TimeSheetActivityReader
	{
		private readonly IActivityReader _activityReader;
		public TimeSheetActivityReader(IActivityReader activityReader)
		{
			_activityReader = activityReader;
		}

		/// <summary>
		/// Returns nothing; the rows reach the caller only through onActivityReady, in the order
		/// the reader returned the activities.
		/// </summary>
		public async Task EnumerateActivitiesAsync(ServerUser user, Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime fromTime, DateTime toTime, bool onlyBillable, DayStartShift dayStartShift, Action<TimeSheetActivity> onActivityReady, CancellationToken cancellationToken)
		{
			var activities = await _activityReader
				.GetAsync(new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, fromTime, toTime), cancellationToken)
				.ToArrayAsync(cancellationToken)
				.ConfigureAwait(false);

            foreach (var activity in activities)
			{
				// Checked once per activity, so cancellation stops the work between activities
				// rather than during the read above.
				cancellationToken.ThrowIfCancellationRequested();

				// Activities with no group list carry no tags and produce no row.
				if (!activity.GroupListId.HasValue)
				{
					continue;
				}

				var tagKeys = activity.GroupList.Groups.Select(a => a.Key).ToArray();
				// The labels found here drive the billable filter below and are also stored on the
				// row, where the Billable column reads them.
				var tagLabels = TagUtil.GetLabels(tagKeys);

				// The label comparison ignores case, so "billable" and "Billable" both pass.
				if (onlyBillable && !tagLabels.Contains(TagLabels.Billable, StringComparer.OrdinalIgnoreCase))
				{
					continue;
				}

				var sheetActivity = new TimeSheetActivity
				{
					DisplayName = TagUtil.GetTagCombinationDisplayName(TagUtil.GetDisplayKey(tagKeys)),
					StartTime = activity.StartTime,
                    EndTime = activity.EndTime,
                    DayStartShift = dayStartShift,
                    Notes = activity.Notes,
                    User = user.DisplayName,
                    Source = TimelineDevice.CreateName(timeline.GetDeviceDisplayName(timelineEnvironment), user.DisplayName),
                    Labels = tagLabels
                };

                // The callback receives the pieces returned by the split at the same shift used
                // for the date columns, not the unsplit activity.
                sheetActivity.GetActivitySplitByDays(dayStartShift).Each(onActivityReady);
			}
		}
	}
}
