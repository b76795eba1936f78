namespace Oblatix.ManicTime.Server.WorkFreeDays.Models;

/// <summary>A work-free day as the reports show it on a day.</summary>
public record WorkFreeDayViewModel(DateTime Date, string Name)
{
	/// <summary>Null when the day is no work-free day.</summary>
	public static WorkFreeDayViewModel? Create(WorkFreeDay? workFreeDay) =>
		workFreeDay == null ? null : new WorkFreeDayViewModel(workFreeDay.Date.ToDateTime(TimeOnly.MinValue), workFreeDay.Name);
}
