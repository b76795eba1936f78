namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>Which tagged time a report counts by the tag label <see cref="Label"/> (e.g. <c>:billable</c>).</summary>
public record TagLabelFilter(string Label, TagLabelFilterType FilterType)
{
	/// <summary>Whether the time of the tag combination is counted.</summary>
	public bool IsSatisfiedBy(string tagCombination)
	{
		if (FilterType == TagLabelFilterType.All)
		{
			return true;
		}

		// The label must equal one of the combination's single tags, ignoring case.
		var hasLabel = Oblatix.ManicTime.Shared.Tags.TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tagCombination).Contains(Label, StringComparer.OrdinalIgnoreCase);
		// WithLabel keeps the combinations that have the label, and WithoutLabel those that lack
		// it.
		return hasLabel == (FilterType == TagLabelFilterType.WithLabel);
	}
}
