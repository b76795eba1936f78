/*
 * Reads and changes the ServerRoleMembers rows through Platform.Current.OnDatabaseContextAsync;
 * each row pairs a formatted resource-role key with a member id. Every write method publishes a
 * ServerRoleMembersUpdated through the injected observer once its database work has finished, even
 * when no row changed, so listeners can reload membership. A failing database call skips that
 * notification. Adding compares against the existing members, setting replaces the members of one
 * key inside a transaction, and removing deletes either by key and ids or by member alone.
 */
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>The members of the server roles (the ServerRoleMembers table).</summary>
public class ServerRoleDatabase
{
	private readonly IObserver<ServerRoleMembersUpdated> _serverRoleMembersUpdatedObserver;

	public ServerRoleDatabase(IObserver<ServerRoleMembersUpdated> serverRoleMembersUpdatedObserver)
	{
		_serverRoleMembersUpdatedObserver = serverRoleMembersUpdatedObserver;
	}

	public async Task<ServerRoleMember[]> GetServerRoleMembersAsync(CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("ServerRoleDatabase.GetServerRoleMembersAsync"))
		{
			// Returns every row of every role and resource, unfiltered.
			return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.ServerRoleMembers.ToArrayAsync(cancellationToken)).ConfigureAwait(false);
		}
	}

	/// <summary>The ids of the users holding the role on the resource.</summary>
	public async Task<int[]> GetServerRoleMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken)
	{
		// Rows match on the formatted key string stored in the ResourceRoleKey column.
		var key = resourceRoleKey.Format();
		return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.ServerRoleMembers.Where(b => b.Key == key).Select(b => b.MemberId).ToArrayAsync(cancellationToken)).ConfigureAwait(false);
	}

	public async Task AddMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds)
	{
		using (Profiler.Task("ServerRoleDatabase.AddMembersAsync"))
		{
			var key = resourceRoleKey.Format();
			await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var existing = await a.DataConnectionAdapter.ServerRoleMembers.Where(b => b.Key == key).Select(b => b.MemberId).ToArrayAsync(cancellationToken).ConfigureAwait(false);
				// Except yields each id once and drops current members; for example, existing {3}
				// with memberIds {3, 5, 5} inserts only 5.
				foreach (var memberId in memberIds.Distinct().Except(existing))
				{
					await a.DataConnectionAdapter.InsertAsync(new ServerRoleMember { Key = key, MemberId = memberId }, token: cancellationToken).ConfigureAwait(false);
				}
			}).ConfigureAwait(false);
			// Sent even when nothing was inserted, for example when memberIds is empty.
			_serverRoleMembersUpdatedObserver.OnNext(new ServerRoleMembersUpdated());
		}
	}

	/// <summary>Makes <paramref name="memberIds"/> the only holders of the role on the resource.</summary>
	public async Task SetMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds)
	{
		using (Profiler.Task("ServerRoleDatabase.SetMembersAsync"))
		{
			var key = resourceRoleKey.Format();
			await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				// The delete and the inserts commit together; leaving the block without
				// CommitAsync undoes the delete.
				await using var transaction = await a.DataConnectionAdapter.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
				await a.DataConnectionAdapter.ServerRoleMembers.DeleteAsync(b => b.Key == key, cancellationToken).ConfigureAwait(false);
				// An empty memberIds leaves the role with no holders on that resource.
				foreach (var memberId in memberIds.Distinct())
				{
					await a.DataConnectionAdapter.InsertAsync(new ServerRoleMember { Key = key, MemberId = memberId }, token: cancellationToken).ConfigureAwait(false);
				}

				await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			}).ConfigureAwait(false);
			_serverRoleMembersUpdatedObserver.OnNext(new ServerRoleMembersUpdated());
		}
	}

	public async Task RemoveMembersAsync(ResourceRoleKey resourceRoleKey, CancellationToken cancellationToken, params int[] memberIds)
	{
		using (Profiler.Task("ServerRoleDatabase.RemoveMembersAsync"))
		{
			var key = resourceRoleKey.Format();
			// Deletes only the rows of this key whose member is listed; an empty memberIds deletes
			// nothing.
			await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.ServerRoleMembers.DeleteAsync(b => b.Key == key && memberIds.Contains(b.MemberId), cancellationToken)).ConfigureAwait(false);
			_serverRoleMembersUpdatedObserver.OnNext(new ServerRoleMembersUpdated());
		}
	}

	public async Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
	{
		using (Profiler.Task("ServerRoleDatabase.RemoveUserFromAllServerRolesAsync"))
		{
			// Matches on MemberId alone, removing the user from every role on every resource.
			await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.ServerRoleMembers.DeleteAsync(b => b.MemberId == userId, cancellationToken)).ConfigureAwait(false);
			_serverRoleMembersUpdatedObserver.OnNext(new ServerRoleMembersUpdated());
		}
	}
}
