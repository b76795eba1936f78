/*
 * Resolves which user a tag edit acts on: the caller by default, or another user looked up by id.
 * When the target is a different user, the caller must also pass the EditContent authorization
 * check.
 */
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

public class TagEditingUserHelper
{
    private readonly RequestStore _requestStore;
    private readonly IUserDatabase _userDatabase;
    private readonly IAuthorizer _authorizer;

    public TagEditingUserHelper(
        RequestStore requestStore,
        IUserDatabase userDatabase,
        IAuthorizer authorizer)
    {
        _requestStore = requestStore;
        _userDatabase = userDatabase;
        _authorizer = authorizer;
    }

    public async Task<ServerUser> GetUserForTagEditingAsync(int? userId, CancellationToken cancellationToken)
    {
        // Single throws if the non-archived lookup finds no user or more than one, so an unknown
        // or archived id ends the request with an exception.
        var serverUser = !userId.HasValue
            ? _requestStore.User
            : (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId.Value) with { IncludeArchived = false },
                cancellationToken)
                .ConfigureAwait(false)).Single();

        // Passing one's own id skips the check; only a different user id needs EditContent.
        if (serverUser.UserId != _requestStore.User.UserId)
        {
            await _authorizer.AssertAuthorizationAsync(Operation.EditContent, cancellationToken).ConfigureAwait(false);
        }

        return serverUser;
    }
}
