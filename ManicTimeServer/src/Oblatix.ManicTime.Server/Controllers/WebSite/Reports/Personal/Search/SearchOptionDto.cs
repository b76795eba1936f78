namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

/// <summary>A choice of the search form: what is sent and what is shown.</summary>
public record SearchOptionDto(string Value, string Name);
