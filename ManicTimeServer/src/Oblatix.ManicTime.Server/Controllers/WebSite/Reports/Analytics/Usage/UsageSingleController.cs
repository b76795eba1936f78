/*
 * Returns a display title for a set of report groups by looking up their shared names in the
 * activity report database.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage
{
	[Route("ui-api/analytics/usageSingle")]
	public class UsageSingleController : Controller
	{
		private readonly IActivityReportDatabase _activityReportDatabase;

		public UsageSingleController(IActivityReportDatabase activityReportDatabase)
		{
			_activityReportDatabase = activityReportDatabase;
		}

		[Authorize]
		[HttpGet]
		[Route("getTitle")]
		public async Task<GroupInfo> GetTitle(int type, string groupKeys)
		{
			var groupInfo = new GroupInfo();
			// groupKeys is a comma-separated list whose parts are URL-decoded one by one, and type
			// is cast straight to ReportGroupType. The lookup runs with CancellationToken.None, so
			// an aborted request does not stop it.
			var titles = await _activityReportDatabase.GetCommonGroupsAsync((ReportGroupType)type, groupKeys.Split(',').Select(QueryStringHelper.UrlDecode).ToArray(), CancellationToken.None);
			groupInfo.Title = string.Join(",", titles.Select(a => a.Name));
			return groupInfo;

		}
	}
}
