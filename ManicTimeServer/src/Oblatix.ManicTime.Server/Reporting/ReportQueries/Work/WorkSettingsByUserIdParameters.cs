/*
 * Immutable bundle of work-report inputs: users, date range, day-start shift, default and per-user
 * expected daily worktime, active-time source, work-free days, leaves and leave types.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays.Models;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record WorkSettingsByUserIdParameters(
	int[] UserIds,
	DateOnly From,
	DateOnly To,
	DayStartShift DayStartShift,
	TimeSpanSeconds ExpectedWorkDayWorktime,
	IReadOnlyDictionary<int, TimeSpanSeconds> CustomExpectedWorkDayWorktimes,
	ActiveTimeSource ActiveTimeSource,
	WorkFreeDay[] WorkFreeDays,
	Leave[] Leaves,
	LeaveType[] LeaveTypes
);
