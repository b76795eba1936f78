namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

/// <summary>The search form's choices of timeline types and devices, and whether found activities may be changed (tagged, deleted).</summary>
public record SearchInitDto(SearchOptionDto[] TimelineTypes, SearchOptionDto[] Devices, bool IsAdvancedEditor);
