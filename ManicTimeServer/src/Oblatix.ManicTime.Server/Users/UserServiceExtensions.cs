/*
 * Wraps the batch allowed-operations query so that it can be called for a single user.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public static class UserServiceExtensions
    {
        public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService, Shared.Users.ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
        {
            var result = await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
            // Single throws unless exactly one entry comes back; that entry's Value is the user's
            // set.
            return result.Single().Value;
        }
    }
}
