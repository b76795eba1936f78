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

	[NotColumn]
	public CategoryGroupKey CategoryGroupKey => new(TimelineType, GroupKeyHash);
}
