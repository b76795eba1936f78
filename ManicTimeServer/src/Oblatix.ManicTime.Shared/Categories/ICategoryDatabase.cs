namespace Oblatix.ManicTime.Shared.Categories;

/// <summary>The categories (server folders).</summary>
public interface ICategoryDatabase
{
	/// <summary>
	/// Ordered by CategoryId.
	/// </summary>
	Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken = default);

	/// <summary>Inserts a new category (<see cref="Category.CategoryId"/> 0); returns it as stored.</summary>
	Task<Category> CreateCategoryAsync(Category category, CancellationToken cancellationToken = default);

	/// <summary>
	/// Renaming also moves the category's groups to the new name.
	/// </summary>
	Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken = default);

	/// <summary>
	/// Also removes the category's groups; an unknown id changes nothing.
	/// </summary>
	Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken = default);

	/// <summary>The groups put in the category of that name.</summary>
	Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken = default);

	/// <summary>Puts the groups in the category of that name (made when there is none), out of any other; returns the category.</summary>
	Task<Category> SetCategoryAsync(CategoryGroup[] groups, string categoryName, CancellationToken cancellationToken = default);

	/// <summary>Takes the groups out of their categories.</summary>
	Task ClearCategoryAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken = default);
}
