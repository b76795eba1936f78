namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>The report of time by category (server folder).</summary>
public class CategoriesReportService
{
}
