namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>The groups (applications, documents, tags) the most time went to.</summary>
public class TopGroupsReportService
{
}
