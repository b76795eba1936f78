/*
 * Works out which operations the current user may perform on other users, and creates users and
 * changes their email. Both permission methods read the authentication type from a settings
 * snapshot and check whether the user count is below the license limit. They pass both values,
 * with the current user id, into the same builder chain, so a single check agrees with the full
 * listing. User creation validates the input, protects the lock secret, saves the user and then
 * sets up leave records. The email change loads the user by id before saving new details.
 */
using Oblatix.ManicTime.Server.Authentication;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
	    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync( IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default )
	    {
	        var result = new Dictionary<int, IReadOnlySet<ServerUserOperation>>();
	        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
	        // The license check runs once per call and is shared by every user in the result.
	        var hasLicense = await IsUserCountBelowLicenseLimitAsync( cancellationToken ).ConfigureAwait( false );

	        var usersOperatinBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, hasLicense));

	        // Each user id maps to its own set of operations; an empty input gives an empty
	        // dictionary, and a duplicate UserId makes ToDictionary throw.
	        result = users.ToDictionary(x => x.UserId, x => usersOperatinBuilder.GetAllowedOperations( x ));
	        return result;
	    }

	    public async Task<bool> CheckAllowedOperationsAsync( ServerUser user, int currentUserId, ServerUserOperation serverUserOperation, CancellationToken cancellationToken = default )
	    {
	        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

	        var hasLicense = await IsUserCountBelowLicenseLimitAsync( cancellationToken ).ConfigureAwait( false );
	        var usersOperatinBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, hasLicense));
	        // The answer is true only when the requested operation is in the same set that
	        // GetAllowedOperationsAsync would list for this user.
	        var isValid = usersOperatinBuilder.GetAllowedOperations( user ).Contains( serverUserOperation );

	        return isValid;
	    }

	    public async Task<ServerUser> CreateUserAsync( IUserSource user, CancellationToken cancellationToken = default)
	    {
	        using var task = Profiler.Task("UserService.CreateUserAsync");

	        // A source that is not a ManicTimeUser fails here with an InvalidCastException before
	        // any validation runs.
	        var manicTimeUser = (ManicTimeUser)user;
	        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Username) || !manicTimeUser.ValidateEmail())
	        {
	            throw new ArgumentException("CreateUser arguments are invalid or missing.");
	        }

	        var lockSecret = LockSecretProtector.Protect(manicTimeUser.LockSecret);
	        var hasLicense = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

	        var newUser = ServerUser.CreateNew( "ManicTime", manicTimeUser.UserKey, manicTimeUser.Username, manicTimeUser.DisplayName, lockSecret: lockSecret );

	        // Once the license limit is reached, the user is still saved, but in archived form.
	        if (!hasLicense)
	        {
	            newUser = newUser.Archive();
	        }
	        
	        var newServerUser = await _userDatabase.SaveAsync(newUser, cancellationToken).ConfigureAwait(false);

	        // create all leave, so users don't have to a record yet, to use sick-leave status
	        await _leaveService.CreateLeaveForUser(newServerUser.UserId, cancellationToken).ConfigureAwait(false);
			
	        return newServerUser;
	    }

	    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken = default)
	    {
		    using var task = Profiler.Task("UserService.ChangeUserEmailAsync");

		    var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
		    // SingleOrDefault throws if more than one user matches the id.
		    var serverUser = users.SingleOrDefault();

		    if (serverUser == null)
		    {
			    throw new NotFoundException($"User with id {userId} could not be found.");
		    }

		    // Users of any other type are reported as not found.
		    if (serverUser.UserType != "ManicTime")
		    {
			    throw new UserNotFoundException();
		    }
		    
		    // The email becomes the username, and its lowercase form is passed as the third value.
		    // The password reset uses two newly generated tokens, each hashed with SHA-256.
		    await _userDatabase.SaveAsync(serverUser.Update(email, serverUser.DisplayName, email.ToLowerInvariant()).ResetPasswordHard(serverUser.Password, _tokenGenerator.Generate().ToSha256(),_tokenGenerator.Generate().ToSha256())).ConfigureAwait(false);

		   _logger.LogInformation($"User updated: {serverUser.UserId},{serverUser.UserKey},{serverUser.Username}");
	    }
	}
}
