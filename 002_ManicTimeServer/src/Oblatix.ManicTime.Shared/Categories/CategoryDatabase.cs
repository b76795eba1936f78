using LinqToDB;
using LinqToDB.Async;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.Categories;

/// <summary>The Categories table.</summary>
public class CategoryDatabase : ICategoryDatabase
{
	public async Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CategoryDatabase.GetAllCategoriesAsync"))
		{
			return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<Category>().OrderBy(b => b.CategoryId).ToArrayAsync(cancellationToken)).ConfigureAwait(false);
		}
	}

	public async Task<Category> CreateCategoryAsync(Category category, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CategoryDatabase.CreateCategoryAsync"))
		{
			return await Platform.Current.OnDatabaseContextAsync(async a =>
				category with { CategoryId = await a.DataConnectionAdapter.InsertWithInt32IdentityAsync(category, token: cancellationToken).ConfigureAwait(false) },
				forceNonReadOnlyContext: true).ConfigureAwait(false);
		}
	}

	public async Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CategoryDatabase.UpdateCategoryAsync"))
		{
			await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.UpdateAsync(category, token: cancellationToken), forceNonReadOnlyContext: true).ConfigureAwait(false);
		}
	}

	public async Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CategoryDatabase.DeleteCategoryAsync"))
		{
			await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<Category>().DeleteAsync(b => b.CategoryId == categoryId, cancellationToken), forceNonReadOnlyContext: true).ConfigureAwait(false);
		}
	}

	public async Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CategoryDatabase.GetCategoryGroupsAsync"))
		{
			return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<CategoryGroup>()
				.Where(b => b.CategoryName == categoryName)
				.ToArrayAsync(cancellationToken)).ConfigureAwait(false);
		}
	}
}
