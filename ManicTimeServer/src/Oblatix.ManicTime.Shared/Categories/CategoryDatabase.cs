/*
 * Stores categories and the groups put in them through LinqToDB; each call runs in a database
 * context from Platform.Current and is timed by a Profiler task. Groups refer to their category by
 * name, not by id, so renaming or deleting a category also rewrites or deletes its group rows.
 * SetCategoryAsync finds or creates the category by name. It then clears the given groups from any
 * category by timeline type and key hash, and inserts them again under that category's stored
 * name.
 */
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
			// Ordered by id, so callers get a stable order.
			return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<Category>().OrderBy(b => b.CategoryId).ToArrayAsync(cancellationToken)).ConfigureAwait(false);
		}
	}

	public async Task<Category> CreateCategoryAsync(Category category, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CategoryDatabase.CreateCategoryAsync"))
		{
			// Returns a copy of the passed record with the id the database generated; the passed
			// record keeps its old id.
			return await Platform.Current.OnDatabaseContextAsync(async a =>
				category with { CategoryId = await a.DataConnectionAdapter.InsertWithInt32IdentityAsync(category, token: cancellationToken).ConfigureAwait(false) },
				forceNonReadOnlyContext: true).ConfigureAwait(false);
		}
	}

	public async Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CategoryDatabase.UpdateCategoryAsync"))
		{
			await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				// The stored row is read before the update so that its old name is known when the
				// groups are renamed.
				var current = await db.GetTable<Category>().FirstOrDefaultAsync(b => b.CategoryId == category.CategoryId, cancellationToken).ConfigureAwait(false);
				await db.UpdateAsync(category, token: cancellationToken).ConfigureAwait(false);
				// The name check is case-sensitive, so renaming "Work" to "work" still rewrites
				// the groups. If the id is not found, no groups are touched.
				if (current != null && current.Name != category.Name)
				{
					// Its groups are kept by the category's name.
					await db.GetTable<CategoryGroup>().Where(b => b.CategoryName == current.Name)
						.Set(b => b.CategoryName, category.Name).UpdateAsync(cancellationToken).ConfigureAwait(false);
				}

				return true;
			}, forceNonReadOnlyContext: true).ConfigureAwait(false);
		}
	}

	public async Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CategoryDatabase.DeleteCategoryAsync"))
		{
			await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				var db = a.DataConnectionAdapter;
				// Groups are deleted by the stored name before the category row; a missing id
				// deletes no groups, and the final delete removes zero rows.
				var current = await db.GetTable<Category>().FirstOrDefaultAsync(b => b.CategoryId == categoryId, cancellationToken).ConfigureAwait(false);
				if (current != null)
				{
					await db.GetTable<CategoryGroup>().DeleteAsync(b => b.CategoryName == current.Name, cancellationToken).ConfigureAwait(false);
				}

				return await db.GetTable<Category>().DeleteAsync(b => b.CategoryId == categoryId, cancellationToken).ConfigureAwait(false);
			}, forceNonReadOnlyContext: true).ConfigureAwait(false);
		}
	}

	public async Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CategoryDatabase.GetCategoryGroupsAsync"))
		{
			// Here the query compares names as the database does, whereas SetCategoryAsync
			// compares them in memory, ignoring case.
			return await Platform.Current.OnDatabaseContextAsync(a => a.DataConnectionAdapter.GetTable<CategoryGroup>()
				.Where(b => b.CategoryName == categoryName)
				.ToArrayAsync(cancellationToken)).ConfigureAwait(false);
		}
	}

	public async Task<Category> SetCategoryAsync(CategoryGroup[] groups, string categoryName, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CategoryDatabase.SetCategoryAsync"))
		{
			// The name is trimmed and compared ignoring case, so " Work " finds an existing "work"
			// and the groups are stored under "work".
			var category = (await GetAllCategoriesAsync(cancellationToken).ConfigureAwait(false))
				.FirstOrDefault(a => string.Equals(a.Name, categoryName.Trim(), StringComparison.OrdinalIgnoreCase))
				?? await CreateCategoryAsync(new Category { Name = categoryName.Trim() }, cancellationToken).ConfigureAwait(false);
			// Clearing by key first takes each group out of whatever category held it, so a group
			// does not stay in its previous category.
			await ClearCategoryAsync(groups.Select(a => a.CategoryGroupKey).ToArray(), cancellationToken).ConfigureAwait(false);
			await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				foreach (var group in groups)
				{
					// CategoryGroupId is reset to 0 so that the identity column assigns a new id,
					// and the name comes from the stored category rather than from the caller's
					// text.
					await a.DataConnectionAdapter.InsertAsync(group with { CategoryGroupId = 0, CategoryName = category.Name }, token: cancellationToken).ConfigureAwait(false);
				}

				return true;
			}, forceNonReadOnlyContext: true).ConfigureAwait(false);
			return category;
		}
	}

	public async Task ClearCategoryAsync(CategoryGroupKey[] keys, CancellationToken cancellationToken = default)
	{
		using (Profiler.Task("CategoryDatabase.ClearCategoryAsync"))
		{
			await Platform.Current.OnDatabaseContextAsync(async a =>
			{
				// Each key is deleted by its own statement; an empty array runs none, and a
				// duplicate key removes nothing the second time.
				foreach (var key in keys)
				{
					await a.DataConnectionAdapter.GetTable<CategoryGroup>()
						.DeleteAsync(b => b.TimelineType == key.TimelineType && b.GroupKeyHash == key.GroupKeyHash, cancellationToken).ConfigureAwait(false);
				}

				return true;
			}, forceNonReadOnlyContext: true).ConfigureAwait(false);
		}
	}
}
