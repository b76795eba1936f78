/*
 * Turns a tag combination list into an ApprovedTagsContainer. For the current user, the list comes
 * from TagCombinationListService by the user id and name held in the request store. Each
 * combination is then split into its single tags, and combinations left with no tags are dropped.
 * The hash that comes with the list is not used here.
 */
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.TagCombinationLists;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Tags.Validation;

namespace Oblatix.ManicTime.Server.ServerTagging.Validation;

/// <summary>The tags a user may tag with on the server, after its tag combination list (<see cref="ApprovedTagsContainer"/>).</summary>
public class ApprovedTagsService
{
	private readonly RequestStore _requestStore;
	private readonly TagCombinationListService _tagCombinationListService;

	public ApprovedTagsService(RequestStore requestStore, TagCombinationListService tagCombinationListService)
	{
		_requestStore = requestStore;
		_tagCombinationListService = tagCombinationListService;
	}

	public async Task<ApprovedTagsContainer> GetApprovedTagsContainerForCurrentUserAsync(CancellationToken cancellationToken)
	{
		// Needs _requestStore.User to be set for the current scope, since both its id and name are
		// read here.
		var tagCombinations = await _tagCombinationListService.GetUserTagCombinationsAsync(_requestStore.User.UserId, _requestStore.User.Username, cancellationToken).ConfigureAwait(false);
		return GetApprovedTagsContainer(tagCombinations);
	}

	public ApprovedTagsContainer GetApprovedTagsContainer((string hash, string[]? tagCombinations) tagCombinations)
	{
		return new ApprovedTagsContainer(GetApprovedTags(tagCombinations));
	}

	/// <summary>The tag combinations of the list; none without a list.</summary>
	public ApprovedTagCombination[] GetApprovedTags((string hash, string[]? tagCombinations) tagCombinations)
	{
		// No list (null) gives an empty array; a line that yields no single tags is skipped rather
		// than kept as an empty combination.
		return (tagCombinations.tagCombinations ?? Array.Empty<string>())
			.Select(a => new ApprovedTagCombination(a.GetAllSingleTagsInSingleCasingFromTagCombination()))
			.Where(a => a.Tags.Any())
			.ToArray();
	}
}
