namespace Oblatix.ManicTime.Shared.Categories;

/// <summary>The categories (server folders).</summary>
public interface ICategoryDatabase
{
	Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken = default);

	/// <summary>Inserts a new category (<see cref="Category.CategoryId"/> 0); returns it as stored.</summary>
	Task<Category> CreateCategoryAsync(Category category, CancellationToken cancellationToken = default);

	Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken = default);

	Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken = default);

	/// <summary>The groups put in the category of that name.</summary>
	Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken = default);
}
