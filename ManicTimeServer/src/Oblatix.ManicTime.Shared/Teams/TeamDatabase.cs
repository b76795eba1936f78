/*
 * Reads and writes the Teams table, running each query inside a database context the platform
 * provides.
 */
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>The Teams table.</summary>
public class TeamDatabase
{
	public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TeamDatabase.GetAllAsync"))
		{
			// Sorted by name for listing.
			return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.Teams.OrderBy(b => b.Name).ToArrayAsync(cancellationToken)).ConfigureAwait(false);
		}
	}

	public async Task<Team?> GetAsync(int teamId, CancellationToken cancellationToken = default)
	{
		// Null when no team has the id.
		return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.Teams.FirstOrDefaultAsync(b => b.TeamId == teamId, cancellationToken)).ConfigureAwait(false);
	}

	/// <summary>Inserts a new team (<see cref="Team.TeamId"/> 0) or updates one; returns it as stored.</summary>
	public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("TeamDatabase.SaveAsync"))
		{
			// Asks for a context that is not read-only because both branches write.
			return await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				// Id 0 marks a team never stored: the insert returns the new identity, which is
				// copied into the returned record, while the passed record keeps 0.
				if (team.TeamId == 0)
				{
					return team with { TeamId = await a.DataConnectionAdapter.InsertWithInt32IdentityAsync(team, token: cancellationToken).ConfigureAwait(false) };
				}

				// An update returns the same record, as its id already matches the row.
				await a.DataConnectionAdapter.UpdateAsync(team, token: cancellationToken).ConfigureAwait(false);
				return team;
			}, forceNonReadOnlyContext: true).ConfigureAwait(false);
		}
	}
}
