using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

/// <summary>A page of found activities, and the query of the next page (null when there is none).</summary>
public record SearchResult(ActivityReportActivity[] Activities, SearchQuery? NextSearchQuery);
