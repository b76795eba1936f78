namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar.Models;

/// <summary>A person row of the calendar; pinned people come first.</summary>
public record CalendarUserViewModel(int UserId, string DisplayName, string Username, bool IsPinned);
