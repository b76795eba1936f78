/*
 * Groups dated alert entries under one group id and name, together with the threshold they were
 * checked against. Each static factory sets only the threshold matching its alert kind, so a
 * factory-built group has at most one threshold set. Absent-workday groups set none, which leaves
 * those groups without any threshold value.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Alerts {
	public class AlertGroupViewModel {
		public string GroupId { get; set; }
		public string Name { get; set; }
		public AlertGroupItemViewModel[] Alerts { get; set; }
		public int? ExpectedDuration { get; set; }
		public int? RequiredPresenceFromInSeconds { get; set; }
		public int? RequiredPresenceToInSeconds { get; set; }

		public AlertGroupViewModel(string groupId, string name, AlertGroupItemViewModel[] alerts, int? expectedDuration, int? requiredPresenceFromInSeconds, int? requiredPresenceToInSeconds) {
			GroupId = groupId;
			Name = name;
			Alerts = alerts;
			ExpectedDuration = expectedDuration;
			RequiredPresenceFromInSeconds = requiredPresenceFromInSeconds;
			RequiredPresenceToInSeconds = requiredPresenceToInSeconds;
		}

		/// <summary>
		/// Early leave is measured against the end of the required presence window, so only
		/// RequiredPresenceToInSeconds is set here.
		/// </summary>
		public static AlertGroupViewModel CreateEarlyLeaveAlertGroup(string groupId, string name, int requiredPresenceToInSeconds, AlertGroupItemViewModel[] alerts) => new AlertGroupViewModel(groupId, name, alerts, null, null, requiredPresenceToInSeconds);
		
		/// <summary>
		/// Late arrival uses the start of that window, so only RequiredPresenceFromInSeconds is
		/// set.
		/// </summary>
		public static AlertGroupViewModel CreateLateArrivalAlertGroup(string groupId, string name, int requiredPresenceFromInSeconds, AlertGroupItemViewModel[] alerts) => new AlertGroupViewModel(groupId, name, alerts, null, requiredPresenceFromInSeconds, null);
		
		public static AlertGroupViewModel CreateExpectedDurationAlertGroup(string groupId, string name, int expectedDuration, AlertGroupItemViewModel[] alerts) => new AlertGroupViewModel(groupId, name, alerts, expectedDuration, null, null);

		public static AlertGroupViewModel CreateAbsentWorkdaysAlertGroup(string groupId, string name, AlertGroupItemViewModel[] alerts) => new AlertGroupViewModel(groupId, name, alerts, null, null, null);
	}
}
