namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar.Models;

/// <summary>A user pinned to the top of the calendar.</summary>
public record PinnedItem(int UserId);
