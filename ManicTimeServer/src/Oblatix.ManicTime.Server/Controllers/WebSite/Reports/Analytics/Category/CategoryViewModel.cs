/*
 * Holds a category's id, display name and sort order as returned to the analytics UI; order
 * defaults to 0 whenever a caller omits it, which every folder endpoint does except the defaults
 * list.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Category
{
	public class CategoryViewModel
	{
		public int CategoryId { get; set; }
		public string Name { get; set; }
		public int Order { get; set; }

		public CategoryViewModel(int categoryId, string name, int order = 0)
		{
			CategoryId = categoryId;
			Name = name;
			Order = order;
		}
	}
}
