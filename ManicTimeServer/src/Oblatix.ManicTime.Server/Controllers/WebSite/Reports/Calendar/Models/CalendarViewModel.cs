namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar.Models;

/// <summary>The leave calendar of a range: the leaves in it, the people shown, and every day with its weekend and work-free day.</summary>
public record CalendarViewModel(CalendarLeaveViewModel[] Leaves, CalendarUserViewModel[] Users, CalendarDateInfo[] Dates);
