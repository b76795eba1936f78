/*
 * Holds one dated alert entry. Each static factory fills only the value its alert kind needs: end
 * time for early leave, start time for late arrival, or duration for expected duration. The other
 * values stay null.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Alerts {
	public class AlertGroupItemViewModel {
		public DateTime Date { get; set; }
		public int? StartTime  { get; set; }
		public int? EndTime  { get; set; }
		public int? Duration  { get; set; }
		
		public AlertGroupItemViewModel(DateTime date, int? startTime, int? endTime,  int? duration) {
			Date = date;
			StartTime = startTime;
			EndTime = endTime;
			Duration = duration;
		}

		public static AlertGroupItemViewModel CreateEarlyLeaveAlertItem(DateTime date, int endTime) => new AlertGroupItemViewModel(date, null, endTime, null);
		
		public static AlertGroupItemViewModel CreateLateArrivalAlertItem(DateTime date, int startTime) => new AlertGroupItemViewModel(date, startTime, null, null);
		
		public static AlertGroupItemViewModel CreateExpectedDurationAlertItem(DateTime date, int duration) => new AlertGroupItemViewModel(date, null, null, duration);

		/// <summary>
		/// An absent workday carries only its date, so all three values stay null.
		/// </summary>
		public static AlertGroupItemViewModel CreateAbsentWorkdaysAlertItem(DateTime date) => new AlertGroupItemViewModel(date, null, null, null);
	}
}
