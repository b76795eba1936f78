/*
 * Reads and writes the Users table through the platform's database context. Each read turns a
 * UserDatabaseQuery into filters. Each save or delete then drops the shared UserCache, so the
 * cache reloads from the table on its next read. Writes pass forceNonReadOnlyContext; reads do
 * not.
 */
using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Data.Dao;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users.Caching;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>The Users table.</summary>
public class UserDatabase : IUserDatabase
{
	/// <summary>
	/// The same cache the sign-in checks read; dropping it after each write keeps them in step with
	/// the table.
	/// </summary>
	private readonly UserCache _userCache;

	public UserDatabase(UserCache userCache)
	{
		_userCache = userCache;
	}

	public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("UserDatabase.GetAsync"))
		{
			return await Platform.Current.OnDatabaseContextAsync(a =>
			{
				var users = a.DataConnectionAdapter.Users.AsQueryable();
				// Filters compose, and an unset flag or a null field adds nothing. With
				// UserDatabaseQuery.All only the deleted filter applies, so archived users are
				// returned.
				if (!query.IncludeMarkedAsDeleted)
				{
					users = users.Where(b => !b.Deleted);
				}

				if (!query.IncludeArchived)
				{
					users = users.Where(b => b.ActiveStatus != ActiveStatuses.Archived);
				}

				// An empty id list is not null, so the filter stays and matches no rows:
				// GetUsersAsync called with no ids returns an empty array.
				if (query.UserIds != null)
				{
					users = users.Where(b => query.UserIds.Contains(b.UserId));
				}

				if (query.UserType != null)
				{
					users = users.Where(b => b.UserType == query.UserType && b.UserKey == query.UserKey);
				}

				return users.OrderBy(b => b.UserId).ToArrayAsync(cancellationToken);
			}).ConfigureAwait(false);
		}
	}

	public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default)
	{
		return GetAsync(UserDatabaseQuery.All, cancellationToken);
	}

	public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
	{
		return GetAsync(UserDatabaseQuery.All.WithUserIds(userIds) with { IncludeMarkedAsDeleted = true }, cancellationToken);
	}

	public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("UserDatabase.SaveAsync"))
		{
			var saved = await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				// UserId 0 marks a user not yet stored, as CreateNew leaves it. The returned copy
				// carries the identity the insert generated; the record passed in keeps 0.
				if (user.UserId == 0)
				{
					return user with { UserId = await a.DataConnectionAdapter.InsertWithInt32IdentityAsync(user, token: cancellationToken).ConfigureAwait(false) };
				}

				await a.DataConnectionAdapter.UpdateAsync(user, token: cancellationToken).ConfigureAwait(false);
				return user;
			}, forceNonReadOnlyContext: true).ConfigureAwait(false);
			// Reached only after the write completed; if the write throws, the cache stays as it
			// was.
			_userCache.Invalidate();
			return saved;
		}
	}

	public async Task DeleteAsync(int userId, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("UserDatabase.DeleteAsync"))
		{
			await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.Users.DeleteAsync(b => b.UserId == userId, cancellationToken), forceNonReadOnlyContext: true).ConfigureAwait(false);
			_userCache.Invalidate();
		}
	}
}
