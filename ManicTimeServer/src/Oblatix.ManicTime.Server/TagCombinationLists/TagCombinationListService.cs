using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.TagCombinationLists;

/// <summary>
/// The tag combination list ("tagCombinations.list"): the server's, and a user's (the server's unless the user's
/// settings scope has its own). Each comes with a hash of its content, which changes with it.
/// </summary>
public class TagCombinationListService
{
	private readonly GlobalAppSettings _appSettings;

	public TagCombinationListService(GlobalAppSettings appSettings)
	{
		_appSettings = appSettings;
	}

	/// <summary>The list the user tags with; null tag combinations when there is no list.</summary>
	public Task<(string hash, string[]? tagCombinations)> GetUserTagCombinationsAsync(int userId, string username, CancellationToken cancellationToken)
	{
		// The user's scope is keyed by the user id alone; its snapshot yields the server's list
		// when the scope has none of its own.
		return Task.FromResult(WithHash(_appSettings.GetSnapshot(new SettingsScope("User", userId.ToString())).GetTagCombinationsList()));
	}

	/// <summary>The server's list.</summary>
	public (string hash, string[]? tagCombinations) GetTagCombinationList()
	{
		return WithHash(_appSettings.GetSnapshotForGlobalScope().GetTagCombinationsList());
	}

	/// <summary>Saves the server's list: the given tag combinations trimmed, without empty and repeated ones; null removes the list.</summary>
	public async Task<(string hash, string[]? tagCombinations)> SetTagCombinationListAsync(string[]? tagCombinations, CancellationToken cancellationToken)
	{
		// Entries are trimmed before the empty check, so whitespace-only ones drop too; duplicates
		// compare case-insensitively and the first spelling stays, e.g. [" a", "A", ""] becomes
		// ["a"].
		var list = tagCombinations?
			.Select(a => a?.Trim())
			.Where(a => !string.IsNullOrEmpty(a))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToArray();
		using (var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
		{
			// A null list is passed on as null, which removes the server's list.
			updater.SetTagCombinationsList(list!);
			await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
		}

		// The hash is taken from the same array that was saved, so it matches the one a later read
		// computes over the same content.
		return WithHash(list!);
	}

	private static (string hash, string[]? tagCombinations) WithHash(string[]? tagCombinations)
	{
		// The hash covers the JSON of the array, so order and case change it; a null list
		// serializes to JSON null and still gets a hash.
		return (JsonConvert.SerializeObject(tagCombinations).GetHashAsBase64String(), tagCombinations);
	}
}
