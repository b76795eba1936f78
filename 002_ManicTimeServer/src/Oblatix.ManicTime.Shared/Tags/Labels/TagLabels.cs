namespace Oblatix.ManicTime.Shared.Tags.Labels;

/// <summary>Labels a tag combination can carry besides its tags (written after a colon).</summary>
public static class TagLabels
{
	public const string Billable = ":billable";
}
