/*
 * Brings the category database in line with DefaultCategories. One method deletes every category
 * whose name is not a default one; the other creates missing defaults and fixes their spelling.
 * Both compare names ignoring case.
 */
using Oblatix.ManicTime.Shared.Categories;

namespace Oblatix.ManicTime.Server.Categories;

/// <summary>Keeps the default categories: what is left when custom categories are turned off.</summary>
public class DefaultCategoriesSaver
{
	private readonly ICategoryDatabase _categoryDatabase;

	public DefaultCategoriesSaver(ICategoryDatabase categoryDatabase)
	{
		_categoryDatabase = categoryDatabase;
	}

	/// <summary>Deletes every category that is not a default one.</summary>
	public async Task DeleteCustomCategories(CancellationToken cancellationToken = default)
	{
		var defaultNames = DefaultCategories.GetNames();
		foreach (var category in await _categoryDatabase.GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false))
		{
			// Case is ignored, so "productive" counts as a default name and is kept.
			if (!defaultNames.Contains(category.Name, StringComparer.OrdinalIgnoreCase))
			{
				await _categoryDatabase.DeleteCategoryAsync(category.CategoryId, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	/// <summary>Makes every default category exist under its own name.</summary>
	public async Task CreateOrUpdateDefaultCategoriesAsync(CancellationToken cancellationToken)
	{
		// The list is read once, so categories created in the loop are not in it.
		var categories = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false);
		foreach (var defaultCategory in DefaultCategories.Get())
		{
			var category = categories.FirstOrDefault(a => a.Name.Equals(defaultCategory.Name, StringComparison.OrdinalIgnoreCase));
			if (category == null)
			{
				await _categoryDatabase.CreateCategoryAsync(new Category { Name = defaultCategory.Name }, cancellationToken).ConfigureAwait(false);
			}
			else if (category.Name != defaultCategory.Name)
			{
				// A name that matches only when case is ignored, such as "productive", is renamed
				// to "Productive".
				await _categoryDatabase.UpdateCategoryAsync(category.SetName(defaultCategory.Name), cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
