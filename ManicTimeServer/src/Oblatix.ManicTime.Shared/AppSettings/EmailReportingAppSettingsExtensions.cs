/*
 * Reads and writes two arrays, the mailed report definitions and their sending state, kept under
 * separate root keys so writing one leaves the other untouched. Both getters return an empty array
 * rather than null when the key is missing or null.
 */
using Oblatix.ManicTime.Server.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>The mailed reports ("emailReporting.reports") and when each was last sent ("emailReportingState.reports").</summary>
public static class EmailReportingAppSettingsExtensions
{
	private const string ReportsKey = "emailReporting.reports";
	private const string StateReportsKey = "emailReportingState.reports";

	public static EmailReport[] GetEmailReportingReports(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<EmailReport[]>(ReportsKey) ?? Array.Empty<EmailReport>();

	public static void SetEmailReportingReports(this IGlobalAppSettingsUpdater updater, EmailReport[] value) =>
		updater.Update(ReportsKey, value);

	public static EmailReportState[] GetEmailReportingStateReports(this IGlobalAppSettingsSnapshot snapshot) =>
		snapshot.Get<EmailReportState[]>(StateReportsKey) ?? Array.Empty<EmailReportState>();

	public static void SetEmailReportingStateReports(this IGlobalAppSettingsUpdater updater, EmailReportState[] value) =>
		updater.Update(StateReportsKey, value);
}
