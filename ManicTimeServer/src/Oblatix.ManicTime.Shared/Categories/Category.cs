using LinqToDB.Mapping;

namespace Oblatix.ManicTime.Shared.Categories;

/// <summary>A category (server folder) that applications, documents and other groups are put in; a row of the Categories table.</summary>
[Table("Categories")]
public record Category
{
	[PrimaryKey, Identity]
	public int CategoryId { get; init; }

	[Column, NotNull]
	public string Name { get; init; } = "";

	/// <summary>
	/// Returns a changed copy; this record is neither altered nor saved.
	/// </summary>
	public Category SetName(string name)
	{
		return this with { Name = name };
	}
}
