using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Server;

namespace Oblatix.ManicTime.Shared.Users.Caching;

/// <summary>The users not marked as deleted, kept in memory for sign-in checks; <see cref="UserDatabase"/> drops it on every change.</summary>
public class UserCache
{
	private readonly object _syncRoot = new();
	private ServerUser[]? _users;

	public ServerUser[] Users
	{
		get
		{
			lock (_syncRoot)
			{
				// Loads under the lock with a blocking wait. Concurrent readers wait for the first
				// load, and an Invalidate during a load waits too.
				return _users ??= Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.Users.Where(b => !b.Deleted).ToArrayAsync())
					.GetAwaiter().GetResult();
			}
		}
	}

	/// <summary>The user with the id, null when there is none (or it is marked as deleted).</summary>
	public ServerUser? Get(int userId)
	{
		return Users.FirstOrDefault(a => a.UserId == userId);
	}

	public void Invalidate()
	{
		lock (_syncRoot)
		{
			_users = null;
		}
	}
}
