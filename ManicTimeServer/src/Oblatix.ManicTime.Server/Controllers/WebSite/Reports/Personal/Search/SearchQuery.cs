namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Search;

/// <summary>
/// What to search for: the user's activities on timelines of the type and device (environment id) given (all when empty) that run
/// from <see cref="From"/> to before <see cref="To"/> (local times) and hold <see cref="Filter"/>; the newest first, at most
/// <see cref="MaxCount"/> a page, a next page being those ending before <see cref="MaxEndTime"/>.
/// </summary>
public record SearchQuery(int UserId, string? Device, string? TimelineType, DateTime From, DateTime To, DateTime? MaxEndTime, string? Filter, int? MaxCount = null);
