namespace Oblatix.ManicTime.Server.Resources.V3;

/// <summary>The tag combination list: tag combinations as "Tag1, Tag2"; null when there is no list.</summary>
public class V3TagCombinationListResource
{
	/// <summary>
	/// Null means there is no list, which is distinct from an empty list.
	/// </summary>
	public string[]? TagCombinations { get; set; }
}
