/*
 * Reads and writes the stored environments of timelines, mapping each row into a
 * TimelineEnvironment. SaveAsync first reads the row kept for the environment's id and writes only
 * when EnvironmentsEqual finds it unequal to the given one, so reporting an unchanged environment
 * again costs one read and no write. Each call runs inside a Profiler.Task and through
 * Platform.Current.OnDatabaseContextAsync.
 */
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Data.Dao;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

/// <summary>The TimelineEnvironments table: the environments of the timelines, one row an environment id.</summary>
public class TimelineEnvironmentDatabase
{
	public static bool EnvironmentsEqual(SystemEnvironment? first, SystemEnvironment? second)
	{
		// The static object.Equals is true when both are null or the same reference, else it calls
		// first.Equals(second), so what counts as equal is SystemEnvironment's own Equals.
		return Equals(first, second);
	}

	public async Task<TimelineEnvironment?> GetAsync(string? environmentId, CancellationToken cancellationToken)
	{
		using (Profiler.Task("TimelineEnvironmentDatabase.GetAsync"))
		{
			var dao = await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.TimelineEnvironments
				.FirstOrDefaultAsync(b => b.EnvironmentId == environmentId, cancellationToken)).ConfigureAwait(false);
			return dao == null ? null : Create(dao);
		}
	}

	public async Task<TimelineEnvironment[]> GetAllAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("TimelineEnvironmentDatabase.GetAllAsync"))
		{
			var daos = await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.TimelineEnvironments
				.ToArrayAsync(cancellationToken)).ConfigureAwait(false);
			return daos.Select(Create).ToArray();
		}
	}

	/// <summary>Keeps the environment as given, unless it is kept so already.</summary>
	public async Task SaveAsync(SystemEnvironment environment, CancellationToken cancellationToken)
	{
		using (Profiler.Task("TimelineEnvironmentDatabase.SaveAsync"))
		{
			// With no row stored, GetAsync gives null and the comparison with a non-null
			// environment is false, so a first save always writes.
			if (EnvironmentsEqual((await GetAsync(environment.EnvironmentId, cancellationToken).ConfigureAwait(false))?.Environment, environment))
			{
				return;
			}

			// Replaces any row already kept for the id, so a changed device or operating system
			// name overwrites the old one.
			await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.InsertOrReplaceAsync(new TimelineEnvironmentDao
			{
				EnvironmentId = environment.EnvironmentId,
				DeviceSystemName = environment.DeviceSystemName,
				OperatingSystemName = environment.OperatingSystemName
			}, token: cancellationToken)).ConfigureAwait(false);
		}
	}

	private static TimelineEnvironment Create(TimelineEnvironmentDao dao)
	{
		// Maps the columns back in the order SaveAsync writes them: id, device name, operating
		// system name.
		return new TimelineEnvironment(new SystemEnvironment(dao.EnvironmentId, dao.DeviceSystemName, dao.OperatingSystemName));
	}
}
