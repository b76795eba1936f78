using Oblatix.ManicTime.Shared.Tags.Labels;

namespace Oblatix.ManicTime.Shared.Tags.Validation;

/// <summary>
/// Which tags a user may tag with: with no tag combination list, any; with one, the tags of one of its combinations
/// (labels such as billable aside, any casing).
/// </summary>
public class ApprovedTagsContainer
{
	private readonly ApprovedTagCombination[]? _approved;

	public ApprovedTagsContainer(ApprovedTagCombination[]? approved)
	{
		_approved = approved;
	}

	public bool IsApproved(IEnumerable<string> tags)
	{
		// A null or empty list approves every tag combination.
		if (_approved == null || _approved.Length == 0)
		{
			return true;
		}

		var names = WithoutLabels(tags);
		// This is a set comparison: order, repeats, casing and labels do not count, so "B, a,
		// :billable" matches ["a", "b"]. A subset of a combination does not match.
		return _approved.Any(a => WithoutLabels(a.Tags).SetEquals(names));
	}

	private static HashSet<string> WithoutLabels(IEnumerable<string> tags)
	{
		return tags.Select(a => a.Trim()).Where(a => a.Length > 0 && !TagLabels.IsLabel(a)).ToHashSet(StringComparer.OrdinalIgnoreCase);
	}
}
