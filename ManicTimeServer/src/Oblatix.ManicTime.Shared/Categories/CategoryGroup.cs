using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Shared.Categories;

/// <summary>A group (an application, a document, ...) of a timeline type put in a category; a row of the CategoryGroups table.</summary>
[Table("CategoryGroups")]
public record CategoryGroup
{
	[PrimaryKey, Identity]
	public int CategoryGroupId { get; init; }

	/// <summary>The name of the category the group is in.</summary>
	[Column, NotNull]
	public string CategoryName { get; init; } = "";

	/// <summary>The timeline type (schema name) of the group.</summary>
	[Column, NotNull]
	public string TimelineType { get; init; } = "";

	/// <summary>The hash of the group's key.</summary>
	[Column, NotNull]
	public string GroupKeyHash { get; init; } = "";

	/// <summary>The group's key, as shown (its display key).</summary>
	[Column]
	public string? GroupKey { get; init; }

	/// <summary>The group's name.</summary>
	[Column]
	public string? GroupName { get; init; }

	[Column, NotNull]
	public Reporting.ReportGroupType GroupType { get; init; }

	/// <summary>
	/// This key is not stored but rebuilt from the two columns, so groups with the same timeline
	/// type and hash share a key.
	/// </summary>
	[NotColumn]
	public CategoryGroupKey CategoryGroupKey => new(TimelineType, GroupKeyHash);

	/// <summary>A group not yet in a category.</summary>
	public static CategoryGroup CreateNew(CategoryGroupKey key, string groupKey, string? groupName, Reporting.ReportGroupType groupType)
	{
		// CategoryName stays empty and CategoryGroupId 0 until SetCategoryAsync stores the group
		// under a category.
		return new CategoryGroup { TimelineType = key.TimelineType, GroupKeyHash = key.GroupKeyHash, GroupKey = groupKey, GroupName = groupName, GroupType = groupType };
	}
}
