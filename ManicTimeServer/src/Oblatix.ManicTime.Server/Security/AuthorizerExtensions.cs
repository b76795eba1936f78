using System.Globalization;

namespace Oblatix.ManicTime.Server.Security;

public static class AuthorizerExtensions
{
	/// <summary>The teams (by id) on which the signed-in user may do the operation.</summary>
	public static async Task<int[]> GetAuthorizedTeamIdsAsync(this IAuthorizer authorizer, Operation operation, CancellationToken cancellationToken = default)
	{
		var ids = await authorizer.GetAuthorizedResourceIdsAsync(ResourceType.Team, operation, cancellationToken).ConfigureAwait(false);
		// Team ids are stored as decimal text. Any other id makes int.Parse throw FormatException.
		return ids.Select(a => int.Parse(a, CultureInfo.InvariantCulture)).ToArray();
	}
}
