namespace Oblatix.ManicTime.Shared.Timesheets;

/// <summary>The saved timesheets.</summary>
public interface ITimesheetDatabase
{
	/// <summary>
	/// Gives only that owner's timesheets, ordered by Id in TimesheetDatabase.
	/// </summary>
	Task<Timesheet[]> GetAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken);

	/// <summary>Adds the timesheet (Id 0) or replaces the one with its Id; returns it as kept.</summary>
	Task<Timesheet> SaveAsync(Timesheet timesheet, CancellationToken cancellationToken);

	/// <summary>
	/// TimesheetDatabase deletes by Id alone, whatever the owner; an Id that does not exist deletes
	/// nothing.
	/// </summary>
	Task DeleteAsync(int timesheetId, CancellationToken cancellationToken);
}
