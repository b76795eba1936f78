/*
 * Reads and writes SharedReport rows through the platform's database context, each call timed by a
 * profiler task named after its method. Reads come back ordered by Id, or as the first match,
 * which is null when none matches. Saving inserts a report whose Id is 0 and writes the new
 * identity back to it; any other Id is updated in place. Writes ask for a context that is not
 * read-only.
 */
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.SharedReports;

/// <summary>The SharedReports table.</summary>
public class SharedReportsDatabase
{
	/// <summary>
	/// All owners' reports, lowest Id first.
	/// </summary>
	public async Task<SharedReport[]> GetSharedReportsAsync(CancellationToken cancellationToken)
	{
		using (Profiler.Task("SharedReportsDatabase.GetSharedReportsAsync"))
		{
			return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<SharedReport>().OrderBy(b => b.Id).ToArrayAsync(cancellationToken))
				.ConfigureAwait(false);
		}
	}

	public async Task<SharedReport[]> GetSharedReportByOwnerAsync(string ownerId, CancellationToken cancellationToken)
	{
		using (Profiler.Task("SharedReportsDatabase.GetSharedReportByOwnerAsync"))
		{
			// With a non-null ownerId, rows whose owner is null do not match, so the server's own
			// reports are left out.
			return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<SharedReport>().Where(b => b.OwnerId == ownerId).OrderBy(b => b.Id)
				.ToArrayAsync(cancellationToken)).ConfigureAwait(false);
		}
	}

	public async Task<SharedReport?> GetSharedReportAsync(int id, CancellationToken cancellationToken)
	{
		using (Profiler.Task("SharedReportsDatabase.GetSharedReportAsync"))
		{
			return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<SharedReport>().FirstOrDefaultAsync(b => b.Id == id, cancellationToken))
				.ConfigureAwait(false);
		}
	}

	/// <summary>The report its link opens; null for none.</summary>
	public async Task<SharedReport?> GetSharedReportByHashAsync(string hash, CancellationToken cancellationToken)
	{
		using (Profiler.Task("SharedReportsDatabase.GetSharedReportByHashAsync"))
		{
			// Finds a report from its link alone; this query does not look at the owner.
			return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<SharedReport>().FirstOrDefaultAsync(b => b.Hash == hash, cancellationToken))
				.ConfigureAwait(false);
		}
	}

	/// <summary>Adds the report (Id 0) or replaces the one with its Id; saves nothing for no report.</summary>
	public async Task SaveSharedReportAsync(SharedReport? report, CancellationToken cancellationToken)
	{
		if (report == null)
		{
			return;
		}

		using (Profiler.Task("SharedReportsDatabase.SaveSharedReportAsync"))
		{
			await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				// Id 0 marks a report that was never saved. After the insert, the same object
				// carries its new Id, so saving it again updates the row instead of inserting a
				// second one.
				if (report.Id == 0)
				{
					report.Id = await a.DataConnectionAdapter.InsertWithInt32IdentityAsync(report, token: cancellationToken).ConfigureAwait(false);
				}
				else
				{
					await a.DataConnectionAdapter.UpdateAsync(report, token: cancellationToken).ConfigureAwait(false);
				}

				// The returned true is not used by this method.
				return true;
			}, forceNonReadOnlyContext: true).ConfigureAwait(false);
		}
	}

	public async Task DeleteSharedReportAsync(int id, CancellationToken cancellationToken)
	{
		using (Profiler.Task("SharedReportsDatabase.DeleteSharedReportAsync"))
		{
			// An Id with no row deletes nothing and does not fail here.
			await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<SharedReport>().DeleteAsync(b => b.Id == id, cancellationToken),
				forceNonReadOnlyContext: true).ConfigureAwait(false);
		}
	}
}
