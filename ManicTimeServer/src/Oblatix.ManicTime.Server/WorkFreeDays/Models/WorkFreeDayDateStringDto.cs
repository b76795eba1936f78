namespace Oblatix.ManicTime.Server.WorkFreeDays.Models;

/// <summary>A work-free day as the web UI gets it: the date as text (<see cref="WorkFreeDaysService.WorkFreeDayDateFormat"/>) and the name.</summary>
public record WorkFreeDayDateStringDto(string Date, string Name);
