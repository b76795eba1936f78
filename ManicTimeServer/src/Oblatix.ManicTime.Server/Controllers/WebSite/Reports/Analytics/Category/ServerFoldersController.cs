/*
 * Exposes the server folder (category) list to the analytics UI and lets users assign, clear,
 * rename and delete folders. Read endpoints load every category from the category database and
 * project each one to CategoryViewModel. Write endpoints first return early when the caller holds
 * ModifyNotAllowed, and then require EditServerFolders. Assignments are keyed by a schema name
 * from the report group type plus a hash of the display key, so SetServerFolder and
 * ClearServerFolder address the same entry for equal inputs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Category
{
	[Route("ui-api/analytics/serverFolders")]
	public class ServerFoldersController : Controller
	{
		private readonly ICategoryDatabase _categoryDatabase;
		private readonly IAuthorizer _authorizer;

		public ServerFoldersController(
			ICategoryDatabase categoryDatabase,
			IAuthorizer authorizer)
		{
			_categoryDatabase = categoryDatabase;
			_authorizer = authorizer;
		}

		[Authorize]
		[HttpGet]
		[Route("getAll")]
		public async Task<object> GetAll(System.Threading.CancellationToken cancellationToken)
		{
			var results = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);

			return results.Select(a => new CategoryViewModel(a.CategoryId, a.Name));
		}

		[Authorize]
		[HttpGet]
		[Route("getDefaults")]
		public async Task<object> GetDefaults(System.Threading.CancellationToken cancellationToken)
		{
			var results = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);
			// Keeps only categories whose names match a default category name ignoring case, then
			// takes the name and order from DefaultCategories, so the stored casing is replaced by
			// the default's own spelling and order.
			var allResults = results.Where(a => DefaultCategories.GetNames().Contains(a.Name, StringComparer.OrdinalIgnoreCase))
				.Select(a => new CategoryViewModel(a.CategoryId, DefaultCategories.GetByName(a.Name).Name, DefaultCategories.GetByName(a.Name).Order)).ToList();

			// A Neutral entry with id 0 and order 5 is added even though no stored category backs
			// it, and then the whole list is sorted by order.
			allResults.Add(new CategoryViewModel(0, "Neutral", 5));

			return allResults.OrderBy(a => a.Order);
		}

		[Authorize]
		[HttpGet]
		[Route("getSingle")]
		public async Task<object> GetSingle(string displayKey, System.Threading.CancellationToken cancellationToken)
		{
			var results = await _categoryDatabase.GetAllCategoriesAsync(cancellationToken);

			// The display key is URL-decoded before a case-insensitive name match; no match gives
			// null, while more than one match makes SingleOrDefault throw.
			return results.Select(a => new CategoryViewModel(a.CategoryId, a.Name))
				.SingleOrDefault(a => a.Name.Equals(Oblatix.ManicTime.Shared.QueryStringHelper.UrlDecode(displayKey), StringComparison.OrdinalIgnoreCase));
		}

		[Authorize]
		[HttpPost]
		[Route("setServerFolder")]
		public async Task<CategoryViewModel> SetServerFolder(string folderName, int type, string displayKey, string name)
		{
			// A caller holding ModifyNotAllowed gets null and nothing changes, before the edit
			// permission is even checked.
			if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed)) { return null; }
			await _authorizer.AssertAuthorizationAsync(Operation.EditServerFolders);

			// The int is narrowed through byte in an unchecked cast, so 257 becomes 1 before it is
			// mapped to a report group type.
			var schemaName = ReportGroupTypeMap.GetSchemaName((ReportGroupType)(byte)type);
			var categoryGroup = CategoryGroup.CreateNew(new CategoryGroupKey(schemaName, ReportHelper.CreateKeyHash(displayKey)), displayKey, name, (ReportGroupType)(byte)type);
			var result = await _categoryDatabase.SetCategoryAsync(new[] { categoryGroup }, folderName);

			return new CategoryViewModel(result.CategoryId, result.Name);
		}

		[Authorize]
		[HttpPost]
		[Route("clearServerFolder")]
		public async Task ClearServerFolder(int type, string displayKey)
		{
			if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed)) { return; }
			await _authorizer.AssertAuthorizationAsync(Operation.EditServerFolders);

			var schemaName = ReportGroupTypeMap.GetSchemaName((ReportGroupType)(byte)type);
			// Rebuilds the same schema-and-hash key that SetServerFolder used, so a clear with the
			// same type and display key removes that assignment.
			await _categoryDatabase.ClearCategoryAsync(new[] { new CategoryGroupKey(schemaName, ReportHelper.CreateKeyHash(displayKey)) });
		}

		[Authorize]
		[HttpPost]
		[Route("updateServerFolder")]
		public async Task UpdateServerFolder(string displayKey, string newName)
		{
			if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed)) { return; }
			await _authorizer.AssertAuthorizationAsync(Operation.EditServerFolders);

			var results = await _categoryDatabase.GetAllCategoriesAsync();
			// Here displayKey is the folder name itself, trimmed and compared ignoring case; an
			// unknown name leaves the database untouched.
			var category = results.SingleOrDefault(a => a.Name.Equals(displayKey.Trim(), StringComparison.OrdinalIgnoreCase));
			if (category != null)
			{
				await _categoryDatabase.UpdateCategoryAsync(category.SetName(newName));
			}
		}

		[Authorize]
		[HttpPost]
		[Route("deleteServerFolder")]
		public async Task DeleteServerFolder(string displayKey)
		{
			if (await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed)) { return; }
			await _authorizer.AssertAuthorizationAsync(Operation.EditServerFolders);

			var results = await _categoryDatabase.GetAllCategoriesAsync();
			// Uses the same name lookup as the rename, so an unknown name is a no-op and a match
			// is deleted by its id.
			var category = results.SingleOrDefault(a => a.Name.Equals(displayKey.Trim(), StringComparison.OrdinalIgnoreCase));
			if (category != null)
			{
				await _categoryDatabase.DeleteCategoryAsync(category.CategoryId);
			}
		}
	}
}
