namespace Oblatix.ManicTime.Server.Categories;

/// <summary>The categories every server has, one a <see cref="DefaultCategoryType"/>, named and ordered after it.</summary>
public static class DefaultCategories
{
	/// <summary>
	/// The array is built once. Name is the enum identifier and Order is its numeric value. Get
	/// hands out this same array, so changes to it are seen by every caller.
	/// </summary>
	private static readonly DefaultCategory[] Categories = Enum.GetValues<DefaultCategoryType>()
		.Select(a => new DefaultCategory(a, a.ToString(), (int)a))
		.ToArray();

	public static DefaultCategory[] Get()
	{
		return Categories;
	}

	public static string[] GetNames()
	{
		return Categories.Select(a => a.Name).ToArray();
	}

	public static DefaultCategory GetByName(string name)
	{
		// Single throws when no default category has the name.
		return Categories.Single(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
	}
}
