/*
 * Builds work-report parameters for a query. It loads work-free days, leave types and leaves, and
 * keeps only the days and leaves that fall in the query's date range. Expected worktime, day start
 * and active-time source all come from one app-settings snapshot taken per call. Disabled expected
 * hours become zero, and missing custom hours become an empty map.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public class WorkSettingsParametersReader
{
	private readonly LeaveDatabase _leaveDatabase;
	private readonly LeaveTypeDatabase _leaveTypeDatabase;
	private readonly WorkFreeDaysService _workFreeDayService;
	private readonly GlobalAppSettings _appSettings;

	public WorkSettingsParametersReader(LeaveDatabase leaveDatabase, LeaveTypeDatabase leaveTypeDatabase, WorkFreeDaysService workFreeDayService, GlobalAppSettings appSettings)
	{
		_leaveDatabase = leaveDatabase;
		_leaveTypeDatabase = leaveTypeDatabase;
		_workFreeDayService = workFreeDayService;
		_appSettings = appSettings;
	}

	public async Task<WorkSettingsByUserIdParameters> GetByUserAsync(WorkSettingsParametersQuery query,
		CancellationToken cancellationToken = default)
	{
		// Both ends are inclusive, so a work-free day dated exactly query.To is kept.
		var workFreeDays = (await _workFreeDayService.GetAsync(cancellationToken)).Where(a => a.Date >= query.From && a.Date <= query.To).ToArray();
		var leaveTypes = await _leaveTypeDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// Keeps any leave that overlaps the range at all: leave days 5–12 against query days 10–20
		// is kept because 5 <= 20 and 12 >= 10.
		var leaves = (await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a =>
			a.From <= query.To && a.To >= query.From).ToArray();

		var settings = _appSettings.GetSnapshot();
		var expectedWorkHours = settings.GetWorkTimeExpectedWorkHours();

		// Only enabled entries with hours set are included, keyed by owner; 7.5 hours becomes
		// 7h30m. A repeated OwnerId makes ToDictionary throw.
		var customWorkHours = settings.GetWorkTimeCustomWorkTime()?
			.Where(a => a.ExpectedWorkHours is { Enabled: true, Hours: { } })
			.ToDictionary(a => a.OwnerId, a => (TimeSpanSeconds)TimeSpan.FromHours(a.ExpectedWorkHours!.Hours!.Value));


		return new WorkSettingsByUserIdParameters(
			UserIds: query.UserIds,
			From: query.From,
			To: query.To,
			DayStartShift: settings.GetDayStartShift(),
			ExpectedWorkDayWorktime: expectedWorkHours.Enabled ? (TimeSpanSeconds)TimeSpan.FromHours(expectedWorkHours.Hours) : TimeSpanSeconds.Zero,
			CustomExpectedWorkDayWorktimes: customWorkHours is not { Count: > 0 } ? EmptyCustomWorkSettings : customWorkHours,
			ActiveTimeSource: settings.GetWorkTimeActiveTime().Source,
			WorkFreeDays: workFreeDays,
			Leaves: leaves,
			LeaveTypes: leaveTypes
		);
	}

	/// <summary>
	/// Shared instance returned when no custom hours remain, so callers never receive null.
	/// </summary>
	private static readonly Dictionary<int, TimeSpanSeconds> EmptyCustomWorkSettings = new();
}
