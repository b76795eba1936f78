using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>The names of the resources roles are granted on: a team's name; the server has none.</summary>
public class ResourceService
{
	private readonly TeamDatabase _teamDatabase;

	public ResourceService(TeamDatabase teamDatabase)
	{
		_teamDatabase = teamDatabase;
	}

	/// <summary>A name for every key asked for: null for the server and for a team that does not exist.</summary>
	public async Task<Dictionary<ResourceKey, string?>> GetResourceNamesAsync(IEnumerable<ResourceKey> resourceKeys, CancellationToken cancellationToken)
	{
		var keys = resourceKeys.Distinct().ToArray();
		// Teams are loaded only when a team key is asked for.
		var teamNames = keys.Any(a => a.Type == ResourceType.Team)
			? (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(a => a.TeamId.ToString(), a => a.Name)
			: new Dictionary<string, string>();

		// Ids match by text, so a team id that is not an existing team's id gives null.
		return keys.ToDictionary(a => a, a => a.Type == ResourceType.Team ? teamNames.GetValueOrDefault(a.Id) : null);
	}
}
