/*
 * Finds a user by user type and key, or creates and saves one when none exists, and runs that
 * lookup over many sources. Each lookup holds a lock keyed on the formatted type and key, so
 * concurrent calls for the same identity run one after another. A new user is archived when the
 * license check says the user count is not below its limit. An existing user is saved again only
 * when its username differs from the source.
 */
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    
    /// <summary>
    /// Try to get a user from the database, or create a new user if it doesn't exist.
    /// If the user we get differs from what we expect (based on the user data we got from the external source),
    /// the user data is updated in the database.
    /// </summary>
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource,
        CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetOrCreateUserAsync"))
        {
            // The lock covers both the query and the save, so two callers for the same key cannot
            // both find no user and each insert one.
            using (var _ = await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
            {
                var query = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
                var users = await _userDatabase.GetAsync(query, cancellationToken).ConfigureAwait(false);
                // SingleOrDefault throws if more than one user matches the key.
                var user = users.SingleOrDefault();

                if (user == null)
                {
                    // This is an exact type match, so only a ManicTimeUser source throws here
                    // instead of creating a user.
                    if (userSource.GetType() == typeof(ManicTimeUser))
                    {
                        throw new UserNotFoundException();
                    }
                    
                    using (Profiler.Task("CreateUser"))
                    {
                        // A null Name from the details becomes an empty display name.
                        var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                        user = ServerUser.CreateNew(
                            userSource.UserType, 
                            userSource.UserKey, 
                            userSource.Username ?? "", 
                            userDetails.Name ?? "");

                        // The limit is checked before this new user is saved.
                        var isBeowLicense = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

                        if (!isBeowLicense)
                        {
                            user = user.Archive();
                        }
                        
                        user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
                        // False marks a newly created user, while the final return passes true for
                        // a user that already existed.
                        return new GetOrCreateUserResult(user, false);
                    }
                }
                else
                {
                    // A null source username counts as empty, so it only triggers a save if the
                    // stored username is not empty.
                    if (user.Username != (userSource.Username ?? ""))
                    {
                        user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                    }
                }

                return new GetOrCreateUserResult(user, true);
            }
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(
        IEnumerable<IUserSource> userSources,
        CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
        {
            var result = new List<ServerUser>();

            // Sources are handled one after another, and an exception from any of them ends the
            // loop and returns no partial array.
            foreach (var userSource in userSources)
            {
                result.Add((await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false)).ServerUser);
            }

            return result.ToArray();
        }
    }
}
