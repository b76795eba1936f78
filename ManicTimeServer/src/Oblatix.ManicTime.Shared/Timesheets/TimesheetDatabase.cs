/*
 * Keeps timesheets in the Timesheets table, turning the Settings dictionary into a JSON column
 * with JsonSettings.Default and reading it back the same way. SaveAsync updates a row matched by
 * both id and owner, and inserts a new row with a fresh identity when the id is 0 or no row
 * matched. Every call is profiled and runs through Platform.Current.OnDatabaseContextAsync.
 */
using LinqToDB;
using LinqToDB.Async;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.Timesheets;

/// <summary>The saved timesheets in the Timesheets table.</summary>
public class TimesheetDatabase : ITimesheetDatabase
{
	public async Task<Timesheet[]> GetAllByOwnerIdAsync(int ownerId, CancellationToken cancellationToken)
	{
		using (Profiler.Task("TimesheetDatabase.GetAllByOwnerIdAsync"))
		{
			// Returns only the owner's rows, ordered by id.
			var records = await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<TimesheetRecord>()
				.Where(b => b.OwnerId == ownerId)
				.OrderBy(b => b.TimesheetId)
				.ToArrayAsync(cancellationToken)).ConfigureAwait(false);
			return records.Select(Create).ToArray();
		}
	}

	public async Task<Timesheet> SaveAsync(Timesheet timesheet, CancellationToken cancellationToken)
	{
		using (Profiler.Task("TimesheetDatabase.SaveAsync"))
		{
			var record = new TimesheetRecord
			{
				TimesheetId = timesheet.Id,
				OwnerId = timesheet.OwnerId,
				Settings = JsonConvert.SerializeObject(timesheet.Settings, JsonSettings.Default)
			};

			return await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var table = a.DataConnectionAdapter.GetTable<TimesheetRecord>();
				// The || short-circuits, so an Id of 0 never tries the update. For example, saving
				// Id 5 with owner 8 when row 5 belongs to owner 7 updates 0 rows. A new row is
				// then inserted, row 5 is left as it was, and the caller gets the new Id.
				if (record.TimesheetId == 0 || await table.UpdateAsync(
						b => b.TimesheetId == record.TimesheetId && b.OwnerId == record.OwnerId,
						b => new TimesheetRecord { OwnerId = record.OwnerId, Settings = record.Settings },
						cancellationToken).ConfigureAwait(false) == 0)
				{
					// Storing the new identity in the record lets Create return the Id the row was
					// kept with.
					record.TimesheetId = await a.DataConnectionAdapter.InsertWithInt32IdentityAsync(
						new TimesheetRecord { OwnerId = record.OwnerId, Settings = record.Settings }, token: cancellationToken).ConfigureAwait(false);
				}

				return Create(record);
			}).ConfigureAwait(false);
		}
	}

	public async Task DeleteAsync(int timesheetId, CancellationToken cancellationToken)
	{
		using (Profiler.Task("TimesheetDatabase.DeleteAsync"))
		{
			await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<TimesheetRecord>()
				.DeleteAsync(b => b.TimesheetId == timesheetId, cancellationToken)).ConfigureAwait(false);
		}
	}

	private static Timesheet Create(TimesheetRecord record)
	{
		return new Timesheet
		{
			Id = record.TimesheetId,
			OwnerId = record.OwnerId,
			Settings = JsonConvert.DeserializeObject<Dictionary<string, JToken>>(record.Settings, JsonSettings.Default) ?? new Dictionary<string, JToken>()
		};
	}
}
