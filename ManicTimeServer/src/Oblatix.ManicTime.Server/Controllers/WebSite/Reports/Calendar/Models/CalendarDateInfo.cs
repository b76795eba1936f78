using Oblatix.ManicTime.Server.WorkFreeDays.Models;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Calendar.Models;

/// <summary>A day of the calendar: the work-free day on it, if any, and whether it is a weekend.</summary>
public record CalendarDateInfo(DateTime Date, WorkFreeDay? WorkFreeDay, bool IsWeekend);
