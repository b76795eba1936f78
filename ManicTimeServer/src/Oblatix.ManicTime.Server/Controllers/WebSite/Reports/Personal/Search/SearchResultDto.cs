/*
 * The search page as the web UI receives it: display-form activities plus next-page query.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

public record SearchResultDto(SearchActivityDto[] Activities, SearchQuery? NextSearchQuery);
